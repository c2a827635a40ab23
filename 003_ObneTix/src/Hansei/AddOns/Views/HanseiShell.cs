/*
 * Builds the whole Hansei window in code once a HanseiVm becomes the DataContext. Each tab method
 * turns one child view model into a tree of panels, cards and controls, and the helpers at the end
 * create the texts, buttons and bindings. Values reach the screen through property-path bindings
 * whose paths come from nameof, and edits flow back through two-way bindings. Button clicks call
 * HanseiService.Instance or, in fine-tune item rows, the item's own methods. Lists built with
 * Repeat are cleared and rebuilt whenever their ObservableCollection raises CollectionChanged, so
 * parts copied from item values change only through that rebuild.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace ObneTix.Hansei.AddOns.Views
{
    /// <summary>
    /// The Hansei window's content, bound to <see cref="HanseiVm"/>: a header and the Today,
    /// Review, Journal and Fine-tune tabs. Built in code, like Souji's LiveView.
    /// </summary>
    public sealed partial class HanseiShell : UserControl
    {
        /// <summary>
        /// Shared palette parsed once through New and used by every instance. The helpers below
        /// pick from these fields, apart from the two cell backgrounds in CalendarCell and the
        /// white text of primary buttons in Btn.
        /// </summary>
        private static readonly Brush Ground = New("#16181C");
        private static readonly Brush Panel = New("#1E2127");
        private static readonly Brush Line = New("#2C3038");
        private static readonly Brush Cream = New("#E8E4DA");
        private static readonly Brush Muted = New("#9A9284");
        private static readonly Brush Verm = New("#C73E2E");
        private static readonly Brush Gold = New("#C9A24B");
        private static readonly Brush Good = New("#4BBD8A");
        /// <summary>
        /// Used by Shown: true maps to Visible and false to Collapsed, so a hidden element also
        /// gives up its layout space.
        /// </summary>
        private static readonly BooleanToVisibilityConverter Visible = new BooleanToVisibilityConverter();

        /// <summary>
        /// Read on every access, so each click handler reaches whatever instance
        /// HanseiService.Instance returns at the moment of the click.
        /// </summary>
        private static HanseiService Service => HanseiService.Instance;

        public HanseiShell()
        {
            Background = Ground;
            Foreground = Cream;
            // Content is built only when the new DataContext is a HanseiVm. Any other value,
            // including null, leaves the previous tree in place, and each new HanseiVm gets a
            // freshly built tree rather than a rebinding of the old one.
            DataContextChanged += (_, e) => { if (e.NewValue is HanseiVm vm) Content = Build(vm); };
        }

        private UIElement Build(HanseiVm vm)
        {
            // A DockPanel gives its last child whatever space is left, so the header and badge are
            // docked first and the tab control must stay the last child added.
            var root = new DockPanel { Margin = new Thickness(14) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The chips are docked right before the header text is added, which lets the text take
            // the rest of the header row. The cloud chip and the upgrade link share the
            // ShowUpgrade flag, while the sync chip shows only while CloudEnabled is true.
            var chips = Row();
            chips.Children.Add(Shown(Chip(vm, nameof(HanseiVm.CloudChip), Muted), vm, nameof(HanseiVm.ShowUpgrade)));
            var sync = Shown(Chip(vm, nameof(HanseiVm.SyncChip), Good), vm, nameof(HanseiVm.CloudEnabled));
            Bind(sync, ToolTipProperty, vm, nameof(HanseiVm.SyncTooltip));
            chips.Children.Add(sync);
            // UpgradeUrl is read from the view model at click time, not when the link is built.
            chips.Children.Add(Shown(Link("Add Hansei Cloud", () => Open(vm.UpgradeUrl)), vm, nameof(HanseiVm.ShowUpgrade)));
            DockPanel.SetDock(chips, Dock.Right);
            header.Children.Add(chips);
            header.Children.Add(Text(vm, nameof(HanseiVm.Header), 20, Verm));
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var badge = Shown(Text(vm, nameof(HanseiVm.ChannelBadge), 10, Muted), vm, nameof(HanseiVm.ShowChannelBadge));
            DockPanel.SetDock(badge, Dock.Bottom);
            root.Children.Add(badge);

            // Every tab's content goes through Scroll, so a long page scrolls vertically inside
            // its tab instead of being clipped.
            var tabs = new TabControl { Background = Ground, BorderBrush = Line };
            tabs.Items.Add(new TabItem { Header = "Today", Content = Scroll(TodayTab(vm.Today)) });
            tabs.Items.Add(new TabItem { Header = "Review", Content = Scroll(ReviewTab(vm.Review)) });
            tabs.Items.Add(new TabItem { Header = "Journal", Content = Scroll(JournalTab(vm.Journal)) });
            tabs.Items.Add(new TabItem { Header = "Fine-tune", Content = Scroll(FineTuneTab(vm.FineTune)) });
            root.Children.Add(tabs);
            return root;
        }

        // ------------------------------------------------------------------ Today

        private UIElement TodayTab(TodayVm today)
        {
            // Passing CanSubmit as the editable flag disables all item editors together whenever
            // submitting is not allowed. The same flag also enables the submit button further
            // down.
            var page = ChecklistPage(today, today.Items, nameof(TodayVm.CanSubmit));

            // Fixed labels and two bound values make up one line. With ReadinessText 72 and
            // Threshold 60 it reads "Readiness 72/100 - threshold 60". The whole line collapses
            // while ReadinessVisible is false.
            var readiness = Row();
            readiness.Children.Add(Label("Readiness "));
            readiness.Children.Add(Text(today, nameof(TodayVm.ReadinessText), 14, Gold));
            readiness.Children.Add(Label("/100 - threshold "));
            readiness.Children.Add(Text(today, nameof(TodayVm.Threshold), 14, Cream));
            page.Children.Add(Shown(readiness, today, nameof(TodayVm.ReadinessVisible)));

            var status = Card();
            var lines = new StackPanel();
            lines.Children.Add(Text(today, nameof(TodayVm.StatusTitle), 14, Cream));
            lines.Children.Add(Text(today, nameof(TodayVm.StatusDetail), 12, Muted));
            lines.Children.Add(Text(today, nameof(TodayVm.EnforceChip), 11, Gold, new Thickness(0, 4, 0, 0)));
            status.Child = lines;
            page.Children.Add(status);

            // The empty text is only a starting value; the binding to SubmitLabel below replaces
            // the button's content.
            var submit = Btn("", () => Service.SubmitToday(), primary: true);
            Bind(submit, ContentProperty, today, nameof(TodayVm.SubmitLabel));
            Bind(submit, IsEnabledProperty, today, nameof(TodayVm.CanSubmit));
            page.Children.Add(submit);
            return page;
        }

        /// <summary>One checklist item, shown by its type.</summary>
        private static UIElement ItemEditor(ItemVm item)
        {
            var box = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            // A required item gets two spaces and an asterisk appended, so a required prompt
            // "Slept well" shows as "Slept well  *".
            string prompt = item.Prompt + (item.Required ? "  *" : "");
            // Check-like items return early with one bound CheckBox that carries the prompt as its
            // content, so they never get the separate prompt label added below.
            if (item.IsCheckLike)
            {
                box.Children.Add(Check(prompt, item, nameof(ItemVm.BoolValue)));
                return box;
            }
            box.Children.Add(Label(prompt, Cream));
            // The remaining kinds are tested in the order yes/no, scale, choice, text. An item
            // that matches none of them shows only its prompt label.
            if (item.IsYesNo)
            {
                var pair = Row();
                // Both buttons use the item's model id as group name, so one item's Yes and No
                // exclude each other without touching other items. YesValue and NoValue are each
                // bound two-way to their own button.
                pair.Children.Add(Bind(new RadioButton { Content = "Yes", GroupName = item.Model.Id, Foreground = Cream, Margin = new Thickness(0, 0, 14, 0) },
                    ToggleButton.IsCheckedProperty, item, nameof(ItemVm.YesValue), BindingMode.TwoWay));
                pair.Children.Add(Bind(new RadioButton { Content = "No", GroupName = item.Model.Id, Foreground = Cream },
                    ToggleButton.IsCheckedProperty, item, nameof(ItemVm.NoValue), BindingMode.TwoWay));
                box.Children.Add(pair);
            }
            else if (item.IsScale)
            {
                // The readout is docked right before the slider is added, so the slider stretches
                // across the rest of the row. The range comes from ScaleMin and ScaleMax, read
                // once at build time, while the value itself is bound two-way.
                var row = new DockPanel();
                var readout = Text(item, nameof(ItemVm.ScaleReadout), 14, Gold, new Thickness(10, 0, 0, 0));
                DockPanel.SetDock(readout, Dock.Right);
                row.Children.Add(readout);
                row.Children.Add(Bind(new Slider { Minimum = item.ScaleMin, Maximum = item.ScaleMax, TickFrequency = 1, TickPlacement = TickPlacement.BottomRight },
                    RangeBase.ValueProperty, item, nameof(ItemVm.ScaleValue), BindingMode.TwoWay));
                box.Children.Add(row);
                // The max label is docked right and the min label fills the rest, which places
                // them under the slider's two ends. The pair is hidden unless HasScaleLabels is
                // true.
                var labels = new DockPanel();
                var max = Label(item.ScaleMaxLabel);
                DockPanel.SetDock(max, Dock.Right);
                labels.Children.Add(max);
                labels.Children.Add(Label(item.ScaleMinLabel));
                box.Children.Add(Shown(labels, item, nameof(ItemVm.HasScaleLabels)));
            }
            else if (item.IsChoice)
                box.Children.Add(Bind(new ComboBox { ItemsSource = item.Options, MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Left },
                    Selector.SelectedItemProperty, item, nameof(ItemVm.ChoiceValue), BindingMode.TwoWay));
            else if (item.IsText)
                box.Children.Add(Bind(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 26 },
                    TextBox.TextProperty, item, nameof(ItemVm.TextValue), BindingMode.TwoWay));
            return box;
        }

        /// <summary>A page that opens with a checklist's name, its trading day and its items; given
        /// a flag, the items take answers only while the page's flag is true.</summary>
        private static StackPanel ChecklistPage(object vm, ObservableCollection<ItemVm> items, string editableFlag = null)
        {
            // The title paths are taken from TodayVm by nameof, but a binding resolves paths by
            // name on whatever object vm is. A ReviewVm therefore works as long as it exposes
            // TemplateName and TradingDay.
            var page = new StackPanel { Margin = new Thickness(10) };
            var title = Row();
            title.Children.Add(Text(vm, nameof(TodayVm.TemplateName), 16, Cream));
            title.Children.Add(Text(vm, nameof(TodayVm.TradingDay), 12, Muted, new Thickness(10, 4, 0, 0)));
            page.Children.Add(title);
            var editors = Repeat(items, ItemEditor);
            // With no flag, as when called from ReviewTab, the editors stay enabled at all times.
            if (editableFlag != null) Bind(editors, IsEnabledProperty, vm, editableFlag);
            page.Children.Add(editors);
            return page;
        }

        // ------------------------------------------------------------------ Review

        private UIElement ReviewTab(ReviewVm review)
        {
            // No editable flag is passed here, so review items can be answered whatever the
            // review's state.
            var page = ChecklistPage(review, review.Items);
            page.Children.Add(Label("Notes"));
            page.Children.Add(Bind(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 },
                TextBox.TextProperty, review, nameof(ReviewVm.Notes), BindingMode.TwoWay));

            // The account picker appears only while HasAccounts is true; the sim checkbox is
            // always shown.
            var filters = Row();
            filters.Children.Add(Shown(AccountPicker(review.AccountOptions, review, nameof(ReviewVm.SelectedAccount)), review, nameof(ReviewVm.HasAccounts)));
            filters.Children.Add(Bind(new CheckBox { Content = "Include sim accounts", Foreground = Cream, Margin = new Thickness(12, 4, 0, 0) },
                ToggleButton.IsCheckedProperty, review, nameof(ReviewVm.IncludeSim), BindingMode.TwoWay));
            page.Children.Add(filters);

            var totals = Row();
            // Tone clears the fixed foreground that Text assigns, so the P&L total changes colour
            // whenever PnlPositive changes.
            totals.Children.Add(Tone(Text(review, nameof(ReviewVm.PnlText), 16), review, nameof(ReviewVm.PnlPositive)));
            totals.Children.Add(Text(review, nameof(ReviewVm.TradeSummary), 12, Muted, new Thickness(12, 4, 0, 0)));
            page.Children.Add(totals);
            // Each trade becomes a TradeRow card, and the whole list is rebuilt whenever Trades
            // raises a change.
            page.Children.Add(Repeat(review.Trades, TradeRow));

            var save = Btn("", () => Service.SaveReview(), primary: true);
            Bind(save, ContentProperty, review, nameof(ReviewVm.SaveLabel));
            page.Children.Add(save);

            var coach = Card();
            var lines = new StackPanel();
            // The click lambda awaits AskCoachAsync. The button's enabled state comes only from
            // CanCoach, and the coach text appears once HasCoach is true.
            var ask = Btn("Ask Sensei about today", async () => await Service.AskCoachAsync());
            Bind(ask, IsEnabledProperty, review, nameof(ReviewVm.CanCoach));
            lines.Children.Add(ask);
            lines.Children.Add(Shown(Text(review, nameof(ReviewVm.CoachText)), review, nameof(ReviewVm.HasCoach)));
            coach.Child = lines;
            page.Children.Add(coach);
            return page;
        }

        /// <summary>One trade: what, when, P&amp;L, excursion, account and its tags.</summary>
        private static UIElement TradeRow(TradeRowVm row)
        {
            var card = Card();
            var lines = new StackPanel();
            var top = Row();
            // TimeText, Instrument, Side and Quantity, then EntryText -> ExitText, are joined into
            // a single label with runs of spaces between them.
            top.Children.Add(Label(row.TimeText + "   " + row.Instrument + "   " + row.Side + " " + row.Quantity
                                   + "   " + row.EntryText + " -> " + row.ExitText, Cream));
            // The colour is chosen once from PnlPositive: Good when it is true, Verm otherwise.
            top.Children.Add(new TextBlock { Text = row.PnlText, Foreground = row.PnlPositive ? Good : Verm, Margin = new Thickness(12, 0, 0, 0) });
            // Excursion and account pieces are appended only when the row has them. Sim accounts
            // are drawn in Gold, others in Muted.
            if (row.HasExcursion) top.Children.Add(Label("   MFE " + row.MfeText + "   MAE " + row.MaeText));
            if (row.HasAccount) top.Children.Add(Label("   " + row.AccountText, row.IsSim ? Gold : Muted));
            lines.Children.Add(top);
            var tags = new WrapPanel();
            // Each tag checkbox takes its enabled state from Editable at build time, while On is
            // bound two-way, so ticking a tag writes straight back to its TradeTagVm.
            foreach (var tag in row.Tags)
                tags.Children.Add(Bind(new CheckBox { Content = tag.Name, IsEnabled = tag.Editable, Foreground = Cream, Margin = new Thickness(0, 2, 12, 2) },
                    ToggleButton.IsCheckedProperty, tag, nameof(TradeTagVm.On), BindingMode.TwoWay));
            // Auto tags are plain text with no checkbox, so they cannot be switched from here.
            foreach (var auto in row.AutoTags)
                tags.Children.Add(new TextBlock { Text = auto, Foreground = Verm, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 12, 2) });
            lines.Children.Add(tags);
            card.Child = lines;
            return card;
        }

        /// <summary>
        /// The selected account is written back two-way. The option list is the view model's own
        /// collection, so additions to it show in the drop-down.
        /// </summary>
        private static ComboBox AccountPicker(ObservableCollection<string> options, object source, string selected)
            => Bind(new ComboBox { ItemsSource = options, MinWidth = 160 }, Selector.SelectedItemProperty, source, selected, BindingMode.TwoWay);

        // ------------------------------------------------------------------ Journal

        private UIElement JournalTab(JournalVm journal)
        {
            var page = new StackPanel { Margin = new Thickness(10) };
            var nav = Row();
            // The month buttons only call the service. The month label and cells change through
            // MonthLabel and the Calendar collection.
            nav.Children.Add(Btn("<", () => Service.PreviousMonth()));
            nav.Children.Add(Text(journal, nameof(JournalVm.MonthLabel), 16, Cream, new Thickness(6, 6, 6, 0)));
            nav.Children.Add(Btn(">", () => Service.NextMonth()));
            // Both radios share the "calendar" group, so checking one unchecks the other, and each
            // writes its own bool back two-way.
            nav.Children.Add(Radio("P&L", "calendar", journal, nameof(JournalVm.CalPnl)));
            nav.Children.Add(Radio("Month", "calendar", journal, nameof(JournalVm.CalMonth)));
            nav.Children.Add(Shown(AccountPicker(journal.AccountOptions, journal, nameof(JournalVm.SelectedAccount)), journal, nameof(JournalVm.HasAccounts)));
            page.Children.Add(nav);

            // The header grid and the calendar grid both have seven columns, so a cell lands under
            // the weekday at its index modulo 7. For example, index 8 goes to column 1, under
            // "Mon". The headers match the dates only if the Calendar collection starts on a
            // Sunday.
            var weekdays = new UniformGrid { Columns = 7 };
            foreach (var d in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
                weekdays.Children.Add(Label(d));
            page.Children.Add(weekdays);
            page.Children.Add(Repeat(journal.Calendar, CalendarCell, new UniformGrid { Columns = 7 }));

            // Tiles and metrics both go through Figure, which colours each one by its tone string.
            page.Children.Add(Repeat(journal.Tiles, t => Figure(t.Num, t.Label, t.Tone), new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }));
            page.Children.Add(Text(journal, nameof(JournalVm.MetricsScope), 12, Muted));
            // HasMetrics and NoMetrics choose between the metric figures and the empty-state
            // message.
            page.Children.Add(Shown(Repeat(journal.Metrics, m => Figure(m.Value, m.Label, m.Tone), new WrapPanel()), journal, nameof(JournalVm.HasMetrics)));
            page.Children.Add(Shown(Text(journal, nameof(JournalVm.MetricsEmpty), 12, Muted), journal, nameof(JournalVm.NoMetrics)));
            page.Children.Add(Shown(Repeat(journal.Analytics, AnalyticsBar), journal, nameof(JournalVm.ShowAnalytics)));
            page.Children.Add(Shown(Label("P&L by instrument and by tag comes with Hansei Cloud."), journal, nameof(JournalVm.ShowAnalyticsLocked)));

            var day = new StackPanel();
            day.Children.Add(Text(journal, nameof(JournalVm.SelectedTitle), 16, Cream));
            day.Children.Add(Shown(Tone(Text(journal, nameof(JournalVm.DayMeta)), journal, nameof(JournalVm.DayMetaPositive)), journal, nameof(JournalVm.HasDayMeta)));
            day.Children.Add(Shown(Text(journal, nameof(JournalVm.NoTradeReason), 12, Gold), journal, nameof(JournalVm.HasNoTrade)));
            day.Children.Add(Shown(Label("Nothing was recorded on this day."), journal, nameof(JournalVm.DayEmpty)));
            // Each tuple holds a heading, the text path and the visibility flag path. Every panel
            // is built the same way and collapses while its flag is false.
            foreach (var (title, text, flag) in new[]
            {
                ("Pre-market", nameof(JournalVm.PrePanel), nameof(JournalVm.HasPrePanel)),
                ("Post-market", nameof(JournalVm.PostPanel), nameof(JournalVm.HasPostPanel)),
                ("My review", nameof(JournalVm.OwnReview), nameof(JournalVm.HasOwnReview)),
            })
            {
                var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                panel.Children.Add(Label(title, Gold));
                panel.Children.Add(Text(journal, text));
                day.Children.Add(Shown(panel, journal, flag));
            }
            var tradesHead = Row();
            tradesHead.Children.Add(Text(journal, nameof(JournalVm.TradesHeader), 12, Cream, new Thickness(0, 4, 10, 0)));
            // Picking a sort option writes TradeSort back at once. The trade cards below are
            // rebuilt only when SelectedTrades raises a collection change.
            tradesHead.Children.Add(Bind(new ComboBox { ItemsSource = journal.TradeSortOptions, MinWidth = 150 },
                Selector.SelectedItemProperty, journal, nameof(JournalVm.TradeSort), BindingMode.TwoWay));
            day.Children.Add(tradesHead);
            // HasTrades, HasTradesEmpty and HasMore each control one line on their own.
            day.Children.Add(Shown(Repeat(journal.SelectedTrades, TradeRow), journal, nameof(JournalVm.HasTrades)));
            day.Children.Add(Shown(Text(journal, nameof(JournalVm.TradesEmpty), 12, Muted), journal, nameof(JournalVm.HasTradesEmpty)));
            day.Children.Add(Shown(Text(journal, nameof(JournalVm.MoreText), 12, Muted), journal, nameof(JournalVm.HasMore)));

            var sensei = Btn("", async () => await Service.AskSenseiDayAsync());
            Bind(sensei, ContentProperty, journal, nameof(JournalVm.SenseiBtnText));
            // Not inverts SenseiBusy, so SenseiBusy true gives IsEnabled false and the button is
            // disabled.
            Bind(sensei, IsEnabledProperty, journal, nameof(JournalVm.SenseiBusy), converter: new Not());
            day.Children.Add(sensei);
            day.Children.Add(Text(journal, nameof(JournalVm.SenseiHint), 11, Muted));
            day.Children.Add(Shown(Text(journal, nameof(JournalVm.SenseiText)), journal, nameof(JournalVm.HasSenseiReview)));
            var card = Card();
            card.Child = day;
            // The whole day card stays collapsed until HasSelection is true.
            page.Children.Add(Shown(card, journal, nameof(JournalVm.HasSelection)));
            return page;
        }

        /// <summary>
        /// Built only from the cell's values at build time, with no bindings. A new selection or
        /// P&amp;L shows only after the Calendar collection changes and Repeat rebuilds every cell.
        /// </summary>
        private static UIElement CalendarCell(JrCalCellVm c)
        {
            // Up is tested before Down for the background, and a cell with neither flag uses
            // Panel. Selected cells get a 2-pixel Gold border, and cells outside the month are
            // drawn at 0.4 opacity.
            var cell = new Border
            {
                Margin = new Thickness(2), Padding = new Thickness(6), MinHeight = 54, CornerRadius = new CornerRadius(6),
                Background = c.Up ? New("#1E3A2E") : c.Down ? New("#3A1E1E") : Panel,
                BorderBrush = c.IsSelected ? Gold : Line, BorderThickness = new Thickness(c.IsSelected ? 2 : 1),
                Opacity = c.InMonth ? 1 : 0.4,
                Cursor = c.Clickable ? System.Windows.Input.Cursors.Hand : null
            };
            var lines = new StackPanel();
            lines.Children.Add(Label(c.DayNumber, Cream));
            if (c.ShowPnl) lines.Children.Add(Label(c.PnlText, c.Up ? Good : c.Down ? Verm : Cream));
            if (c.ShowFlat) lines.Children.Add(Label(c.FlatText));
            var dots = Row();
            // The flags are tested in the fixed order journal, review, break, so dots always
            // appear in that order when present.
            foreach (var (on, brush) in new[] { (c.JournalDot, Gold), (c.ReviewDot, Good), (c.BreakDot, Verm) })
                if (on) dots.Children.Add(new TextBlock { Text = "\u25CF ", Foreground = brush, FontSize = 10 });
            lines.Children.Add(dots);
            cell.Child = lines;
            // Only clickable cells get the hand cursor and the handler. A click passes the cell's
            // TradingDay to the service; IsSelected is not changed here.
            if (c.Clickable) cell.MouseLeftButtonUp += (_, _) => Service.SelectDay(c.TradingDay);
            return cell;
        }

        /// <summary>A month figure: its number over its label, coloured by tone.</summary>
        private static UIElement Figure(string value, string label, string tone)
        {
            var card = Card();
            // Card's default margin is replaced so figures sit side by side in a WrapPanel with a
            // gap on the right.
            card.Margin = new Thickness(0, 4, 8, 4);
            var lines = new StackPanel();
            // Tone is matched on exact strings: "up" gives Good, "down" gives Verm, and anything
            // else, null included, gives Cream.
            lines.Children.Add(new TextBlock { Text = value, FontSize = 16, Foreground = tone == "up" ? Good : tone == "down" ? Verm : Cream });
            lines.Children.Add(Label(label));
            card.Child = lines;
            return card;
        }

        private static UIElement AnalyticsBar(JrBarVm bar)
        {
            // Three columns: a fixed 140 for the label, a star column for the track, and a fixed
            // 90 for the value.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.Children.Add(Label(bar.Label, Cream));
            // The fill border sits in the track's first column, so its width is Fill's share
            // against Rest. If Fill were 3* and Rest 7*, the bar would cover 30% of the track.
            var track = new Grid();
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = bar.Fill });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = bar.Rest });
            track.Children.Add(new Border { Background = bar.Good ? Good : Verm, Height = 10, CornerRadius = new CornerRadius(3) });
            Grid.SetColumn(track, 1);
            row.Children.Add(track);
            // Bar and value both use Good or Verm according to the bar's Good flag.
            var value = Label(bar.ValueText, bar.Good ? Good : Verm);
            value.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(value, 2);
            row.Children.Add(value);
            return row;
        }

        /// <summary>
        /// Each radio is bound two-way to its own bool path. Radios sharing a group name exclude
        /// one another, so the "calendar", "phase", "block", "source" and "scope" sets stay
        /// independent.
        /// </summary>
        private static RadioButton Radio(string text, string group, object source, string path)
            => Bind(new RadioButton { Content = text, GroupName = group, Foreground = Cream, Margin = new Thickness(12, 6, 0, 0) },
                ToggleButton.IsCheckedProperty, source, path, BindingMode.TwoWay);

        /// <summary>
        /// Anything that is not exactly a boxed true, null and non-bool values included, converts
        /// to true. ConvertBack applies the same rule.
        /// </summary>
        private sealed class Not : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is true);
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => !(value is true);
        }

        // ------------------------------------------------------------------ Fine-tune

        private UIElement FineTuneTab(FineTuneVm ft)
        {
            // Controls bound to this flag are disabled together when ControlsEnabled is false. The
            // phase radios, items, library, new-item form, tag editors, save button and several
            // settings checkboxes are not tied to it.
            const string gate = nameof(FineTuneVm.ControlsEnabled);
            var page = new StackPanel { Margin = new Thickness(10) };
            var phases = Row();
            // EditingPre also decides whether the readiness row further down is shown.
            phases.Children.Add(Radio("Pre-market", "phase", ft, nameof(FineTuneVm.EditingPre)));
            phases.Children.Add(Radio("Post-market", "phase", ft, nameof(FineTuneVm.EditingPost)));
            page.Children.Add(phases);
            page.Children.Add(Text(ft, nameof(FineTuneVm.EditingPhaseLabel), 16, Cream, new Thickness(0, 6, 0, 0)));
            page.Children.Add(Repeat(ft.Items, EditRow));

            var readiness = Row();
            // Bind returns the element it was given, so the checkbox keeps its two-way value
            // binding from Check and gains a second binding for IsEnabled.
            readiness.Children.Add(Bind(Check("Score my readiness", ft, nameof(FineTuneVm.ReadinessEnabled)), IsEnabledProperty, ft, gate));
            readiness.Children.Add(Label("   threshold "));
            // Snapping every 5 keeps the threshold on multiples of 5 from 0 to 100; dragging to 62
            // settles on 60.
            var threshold = Bind(new Slider { Minimum = 0, Maximum = 100, Width = 160, IsSnapToTickEnabled = true, TickFrequency = 5 },
                RangeBase.ValueProperty, ft, nameof(FineTuneVm.Threshold), BindingMode.TwoWay);
            readiness.Children.Add(Bind(threshold, IsEnabledProperty, ft, gate));
            readiness.Children.Add(Text(ft, nameof(FineTuneVm.Threshold), 12, Gold, new Thickness(6, 0, 0, 0)));
            page.Children.Add(Shown(readiness, ft, nameof(FineTuneVm.EditingPre)));

            var library = Card();
            var lib = new StackPanel();
            lib.Children.Add(Label("Item library", Gold));
            lib.Children.Add(Bind(new TextBox { MinWidth = 200 }, TextBox.TextProperty, ft, nameof(FineTuneVm.LibrarySearch), BindingMode.TwoWay));
            // Each library group becomes a category heading plus a wrap of add buttons, and all
            // groups are rebuilt when the Library collection changes.
            lib.Children.Add(Repeat(ft.Library, group =>
            {
                var g = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                g.Children.Add(Label(group.Category, Cream));
                var cards = new WrapPanel();
                foreach (var card in group.Items)
                    cards.Children.Add(Btn("+ " + card.Prompt + "  (" + card.TypeLabel + ")", () => Service.AddFromLibrary(card)));
                g.Children.Add(cards);
                return g;
            }));
            lib.Children.Add(Shown(Label("No library items match."), ft, nameof(FineTuneVm.LibraryEmpty)));
            library.Child = lib;
            page.Children.Add(library);

            var form = Card();
            var add = new StackPanel();
            add.Children.Add(Label("New item", Gold));
            // The new-item fields write back two-way on each keystroke. The scale labels and
            // cutoff show only while NewIsScale is true, the scoring pair only while NewCanScore
            // is true, and the block choice only while NewIsYesNo is true.
            add.Children.Add(Bind(new TextBox(), TextBox.TextProperty, ft, nameof(FineTuneVm.NewPrompt), BindingMode.TwoWay));
            add.Children.Add(Bind(new ComboBox { ItemsSource = ft.NewTypeChoices, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left },
                Selector.SelectedItemProperty, ft, nameof(FineTuneVm.NewType), BindingMode.TwoWay));
            var labels = Row();
            labels.Children.Add(Bind(new TextBox { MinWidth = 120 }, TextBox.TextProperty, ft, nameof(FineTuneVm.NewScaleMinLabel), BindingMode.TwoWay));
            labels.Children.Add(Bind(new TextBox { MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) }, TextBox.TextProperty, ft, nameof(FineTuneVm.NewScaleMaxLabel), BindingMode.TwoWay));
            add.Children.Add(Shown(labels, ft, nameof(FineTuneVm.NewIsScale)));
            var scoring = Row();
            scoring.Children.Add(Check("Scored", ft, nameof(FineTuneVm.NewScored)));
            scoring.Children.Add(Check("Can block the day", ft, nameof(FineTuneVm.NewCanBlock)));
            add.Children.Add(Shown(scoring, ft, nameof(FineTuneVm.NewCanScore)));
            var cutoff = Row();
            cutoff.Children.Add(Label("Blocks at or below "));
            cutoff.Children.Add(Bind(new TextBox { MinWidth = 40 }, TextBox.TextProperty, ft, nameof(FineTuneVm.NewBlockCutoff), BindingMode.TwoWay));
            add.Children.Add(Shown(cutoff, ft, nameof(FineTuneVm.NewIsScale)));
            var blockOn = Row();
            blockOn.Children.Add(Radio("Blocks on Yes", "block", ft, nameof(FineTuneVm.NewBlockOnYes)));
            blockOn.Children.Add(Radio("Blocks on No", "block", ft, nameof(FineTuneVm.NewBlockOnNo)));
            add.Children.Add(Shown(blockOn, ft, nameof(FineTuneVm.NewIsYesNo)));
            add.Children.Add(Check("Save to my library", ft, nameof(FineTuneVm.NewSaveToLibrary)));
            // The button passes no values; the form's contents reach the view model only through
            // the two-way bindings above.
            add.Children.Add(Btn("Add item", () => Service.AddNewItem()));
            form.Child = add;
            page.Children.Add(form);

            var settings = Card();
            var set = new StackPanel();
            set.Children.Add(Label("Enforcement", Gold));
            set.Children.Add(Bind(Check("Block my entries until I'm cleared", ft, nameof(FineTuneVm.EnforceEnabled)), IsEnabledProperty, ft, gate));
            set.Children.Add(Text(ft, nameof(FineTuneVm.EnforceHint), 11, Muted));
            var source = Row();
            // The source and scope rows each use their own group. Each row is enabled as a whole
            // through the gate, and IsEnabled on a panel carries down to the radios inside it.
            source.Children.Add(Radio("Hansei", "source", ft, nameof(FineTuneVm.SourceHansei)));
            source.Children.Add(Radio("Fudoshin", "source", ft, nameof(FineTuneVm.SourceFudoshin)));
            set.Children.Add(Bind(source, IsEnabledProperty, ft, gate));
            var scope = Row();
            scope.Children.Add(Radio("Per day", "scope", ft, nameof(FineTuneVm.PerDayScope)));
            scope.Children.Add(Radio("Per trading session", "scope", ft, nameof(FineTuneVm.PerSessionScope)));
            set.Children.Add(Bind(scope, IsEnabledProperty, ft, gate));
            set.Children.Add(Check("Include sim accounts", ft, nameof(FineTuneVm.IncludeSimAccounts)));
            set.Children.Add(Check("Copy a trade's tags to the next trade", ft, nameof(FineTuneVm.CopyTagPropagation)));
            set.Children.Add(Label("Account e-mail"));
            set.Children.Add(Bind(new TextBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left },
                TextBox.TextProperty, ft, nameof(FineTuneVm.AccountEmail), BindingMode.TwoWay));
            set.Children.Add(Check("Tilt-proof", ft, nameof(FineTuneVm.TiltProofOn)));
            set.Children.Add(Shown(Text(ft, nameof(FineTuneVm.TiltProofStatus), 11, Gold), ft, nameof(FineTuneVm.HasTiltProofStatus)));
            settings.Child = set;
            page.Children.Add(settings);

            // Both tag editors share TagEditor and differ only in the collection, the new-tag path
            // and the service call behind Add.
            page.Children.Add(TagEditor("Trade tags", ft.CustomTags, ft, nameof(FineTuneVm.NewTradeTag), () => Service.AddTradeTag()));
            page.Children.Add(TagEditor("Positive tags", ft.PositiveTags, ft, nameof(FineTuneVm.NewPositiveTag), () => Service.AddPositiveTag()));

            page.Children.Add(Text(ft, nameof(FineTuneVm.PlainSummary), 12, Cream, new Thickness(0, 8, 0, 0)));
            // The save label comes from SaveLabel through the binding that follows.
            var save = Btn("", () => Service.SaveFineTune(), primary: true);
            Bind(save, ContentProperty, ft, nameof(FineTuneVm.SaveLabel));
            page.Children.Add(save);
            return page;
        }

        /// <summary>
        /// Actions are docked right and added first, so the prompt editor takes the remaining
        /// width. The buttons call the item's own SaveToLibrary and Remove, not the service.
        /// TypeLabel and Badges are read once at build time; only the badges' visibility is bound.
        /// </summary>
        private static UIElement EditRow(EditItemVm item)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var actions = Row();
            actions.Children.Add(Btn("Save to library", item.SaveToLibrary));
            actions.Children.Add(Btn("Remove", item.Remove));
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            var info = new StackPanel();
            info.Children.Add(Bind(new TextBox(), TextBox.TextProperty, item, nameof(EditItemVm.Prompt), BindingMode.TwoWay));
            var meta = Row();
            meta.Children.Add(Check("Required", item, nameof(EditItemVm.Required)));
            meta.Children.Add(Label("   " + item.TypeLabel));
            meta.Children.Add(Shown(Label("   " + item.Badges, Gold), item, nameof(EditItemVm.HasBadges)));
            info.Children.Add(meta);
            row.Children.Add(info);
            return row;
        }

        /// <summary>
        /// Each chip's remove button passes the collection and the tag text to RemoveTag. Because
        /// chips are rebuilt from the collection, a removed tag disappears once the collection
        /// raises its change.
        /// </summary>
        private static UIElement TagEditor(string title, ObservableCollection<string> tags, FineTuneVm ft, string newTag, Action add)
        {
            var card = Card();
            var lines = new StackPanel();
            lines.Children.Add(Label(title, Gold));
            lines.Children.Add(Repeat(tags, tag =>
            {
                var chip = Row();
                chip.Children.Add(Label(tag, Cream));
                chip.Children.Add(Btn("x", () => Service.RemoveTag(tags, tag)));
                return chip;
            }, new WrapPanel()));
            var entry = Row();
            entry.Children.Add(Bind(new TextBox { MinWidth = 160 }, TextBox.TextProperty, ft, newTag, BindingMode.TwoWay));
            entry.Children.Add(Btn("Add", add));
            lines.Children.Add(entry);
            card.Child = lines;
            return card;
        }

        /// <summary>
        /// Two-way IsChecked binding with a right margin, so several checkboxes can sit side by
        /// side in a Row.
        /// </summary>
        private static CheckBox Check(string text, object source, string path)
            => Bind(new CheckBox { Content = text, Foreground = Cream, Margin = new Thickness(0, 4, 12, 4) },
                ToggleButton.IsCheckedProperty, source, path, BindingMode.TwoWay);

        // ------------------------------------------------------------------ building blocks

        /// <summary>Colours the text green while the source's flag is true, else red.</summary>
        private static TextBlock Tone(TextBlock text, object source, string flag)
        {
            // A locally set Foreground outranks style setters and triggers in WPF's value
            // precedence. The colour that Text assigned is therefore cleared first; without that
            // the text would keep its original colour and never change.
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Verm));
            var up = new DataTrigger { Binding = new Binding(flag) { Source = source }, Value = true };
            up.Setters.Add(new Setter(TextBlock.ForegroundProperty, Good));
            style.Triggers.Add(up);
            text.ClearValue(TextBlock.ForegroundProperty);
            text.Style = style;
            return text;
        }

        /// <summary>Binds a property of the element to a path on the source.</summary>
        private static T Bind<T>(T element, DependencyProperty property, object source, string path,
                                 BindingMode mode = BindingMode.OneWay, IValueConverter converter = null) where T : FrameworkElement
        {
            // PropertyChanged makes TextBox edits reach the source on each keystroke instead of on
            // losing focus, which is the TextBox default. Returning the same element lets calls
            // nest inline and lets a later Bind add another property's binding to it.
            element.SetBinding(property, new Binding(path)
            {
                Source = source, Mode = mode, Converter = converter,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            return element;
        }

        /// <summary>Shows the element only while the source's flag is true.</summary>
        private static T Shown<T>(T element, object source, string flag) where T : FrameworkElement
            => Bind(element, VisibilityProperty, source, flag, converter: Visible);

        /// <summary>A panel holding one element per item, rebuilt whenever the collection changes.</summary>
        private static Panel Repeat<T>(ObservableCollection<T> items, Func<T, UIElement> build, Panel panel = null)
        {
            // Any collection change, even a single add, clears the panel and rebuilds one element
            // per item, so elements inside lose state such as focus or scroll position. Fill also
            // runs once straight away so the panel starts populated. Without a panel argument a
            // vertical StackPanel is used.
            panel ??= new StackPanel();
            void Fill()
            {
                panel.Children.Clear();
                foreach (var item in items) panel.Children.Add(build(item));
            }
            items.CollectionChanged += (_, _) => Fill();
            Fill();
            return panel;
        }

        /// <summary>
        /// One-way bound text that falls back to Cream and wraps. Label differs: its text is fixed,
        /// and its default colour is Muted.
        /// </summary>
        private static TextBlock Text(object source, string path, double size = 12, Brush foreground = null, Thickness margin = default)
            => Bind(new TextBlock { FontSize = size, Foreground = foreground ?? Cream, Margin = margin, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, source, path);

        private static TextBlock Label(string text, Brush foreground = null)
            => new TextBlock { Text = text, Foreground = foreground ?? Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Chip(object source, string path, Brush foreground)
            => Text(source, path, 11, foreground, new Thickness(8, 4, 0, 0));

        private static StackPanel Row() => new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

        /// <summary>
        /// Default margin for all cards; Figure overrides it.
        /// </summary>
        private static Border Card() => new Border
        {
            Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8)
        };

        /// <summary>
        /// Primary buttons use Verm with white text, others Panel with Cream. Left alignment keeps
        /// a button from stretching across a vertical StackPanel. An async lambda passed as onClick
        /// starts on click, and the handler returns at its first await.
        /// </summary>
        private static Button Btn(string text, Action onClick, bool primary = false)
        {
            var b = new Button
            {
                Content = text, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(11, 5, 11, 5),
                Background = primary ? Verm : Panel, Foreground = primary ? Brushes.White : Cream,
                BorderBrush = Line, HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Click += (_, _) => onClick();
            return b;
        }

        private static TextBlock Link(string text, Action onClick)
        {
            // Hyperlink is an inline element, so its text goes in a Run and the link is hosted in
            // a TextBlock's Inlines to be placed in a panel.
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { Foreground = Gold };
            link.Click += (_, _) => onClick();
            var block = new TextBlock { FontSize = 11, Margin = new Thickness(10, 4, 0, 0) };
            block.Inlines.Add(link);
            return block;
        }

        private static void Open(string url)
        {
            // UseShellExecute lets the shell open the URL with its default handler. Any exception
            // from starting it is caught and dropped, so a failed open leaves the window as it
            // was.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private static ScrollViewer Scroll(UIElement content)
            => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// BrushConverter parses the hex colour string, and for a colour string the result is a
        /// SolidColorBrush, which makes the cast hold.
        /// </summary>
        private static SolidColorBrush New(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
