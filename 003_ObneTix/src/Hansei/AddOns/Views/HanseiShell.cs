using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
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
        private static readonly Brush Ground = New("#16181C");
        private static readonly Brush Panel = New("#1E2127");
        private static readonly Brush Line = New("#2C3038");
        private static readonly Brush Cream = New("#E8E4DA");
        private static readonly Brush Muted = New("#9A9284");
        private static readonly Brush Verm = New("#C73E2E");
        private static readonly Brush Gold = New("#C9A24B");
        private static readonly Brush Good = New("#4BBD8A");
        private static readonly BooleanToVisibilityConverter Visible = new BooleanToVisibilityConverter();

        private static HanseiService Service => HanseiService.Instance;

        public HanseiShell()
        {
            Background = Ground;
            Foreground = Cream;
            DataContextChanged += (_, e) => { if (e.NewValue is HanseiVm vm) Content = Build(vm); };
        }

        private UIElement Build(HanseiVm vm)
        {
            var root = new DockPanel { Margin = new Thickness(14) };

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var chips = Row();
            chips.Children.Add(Shown(Chip(vm, nameof(HanseiVm.CloudChip), Muted), vm, nameof(HanseiVm.ShowUpgrade)));
            var sync = Shown(Chip(vm, nameof(HanseiVm.SyncChip), Good), vm, nameof(HanseiVm.CloudEnabled));
            Bind(sync, ToolTipProperty, vm, nameof(HanseiVm.SyncTooltip));
            chips.Children.Add(sync);
            chips.Children.Add(Shown(Link("Add Hansei Cloud", () => Open(vm.UpgradeUrl)), vm, nameof(HanseiVm.ShowUpgrade)));
            DockPanel.SetDock(chips, Dock.Right);
            header.Children.Add(chips);
            header.Children.Add(Text(vm, nameof(HanseiVm.Header), 20, Verm));
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var badge = Shown(Text(vm, nameof(HanseiVm.ChannelBadge), 10, Muted), vm, nameof(HanseiVm.ShowChannelBadge));
            DockPanel.SetDock(badge, Dock.Bottom);
            root.Children.Add(badge);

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
            var page = new StackPanel { Margin = new Thickness(10) };
            var title = Row();
            title.Children.Add(Text(today, nameof(TodayVm.TemplateName), 16, Cream));
            title.Children.Add(Text(today, nameof(TodayVm.TradingDay), 12, Muted, new Thickness(10, 4, 0, 0)));
            page.Children.Add(title);
            page.Children.Add(Repeat(today.Items, ItemEditor));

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
            string prompt = item.Prompt + (item.Required ? "  *" : "");
            if (item.IsCheckLike)
            {
                box.Children.Add(Bind(new CheckBox { Content = prompt, Foreground = Cream }, ToggleButton.IsCheckedProperty, item, nameof(ItemVm.BoolValue), BindingMode.TwoWay));
                return box;
            }
            box.Children.Add(Label(prompt, Cream));
            if (item.IsYesNo)
            {
                var pair = Row();
                pair.Children.Add(Bind(new RadioButton { Content = "Yes", GroupName = item.Model.Id, Foreground = Cream, Margin = new Thickness(0, 0, 14, 0) },
                    ToggleButton.IsCheckedProperty, item, nameof(ItemVm.YesValue), BindingMode.TwoWay));
                pair.Children.Add(Bind(new RadioButton { Content = "No", GroupName = item.Model.Id, Foreground = Cream },
                    ToggleButton.IsCheckedProperty, item, nameof(ItemVm.NoValue), BindingMode.TwoWay));
                box.Children.Add(pair);
            }
            else if (item.IsScale)
            {
                var row = new DockPanel();
                var readout = Text(item, nameof(ItemVm.ScaleReadout), 14, Gold, new Thickness(10, 0, 0, 0));
                DockPanel.SetDock(readout, Dock.Right);
                row.Children.Add(readout);
                row.Children.Add(Bind(new Slider { Minimum = item.ScaleMin, Maximum = item.ScaleMaxV, TickFrequency = 1, TickPlacement = TickPlacement.BottomRight },
                    RangeBase.ValueProperty, item, nameof(ItemVm.ScaleValue), BindingMode.TwoWay));
                box.Children.Add(row);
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

        private UIElement JournalTab(JournalVm journal) => Label("Journal");
        private UIElement FineTuneTab(FineTuneVm fineTune) => Label("Fine-tune");

        // ------------------------------------------------------------------ Review

        private UIElement ReviewTab(ReviewVm review)
        {
            var page = new StackPanel { Margin = new Thickness(10) };
            var title = Row();
            title.Children.Add(Text(review, nameof(ReviewVm.TemplateName), 16, Cream));
            title.Children.Add(Text(review, nameof(ReviewVm.TradingDay), 12, Muted, new Thickness(10, 4, 0, 0)));
            page.Children.Add(title);
            page.Children.Add(Repeat(review.Items, ItemEditor));
            page.Children.Add(Label("Notes"));
            page.Children.Add(Bind(new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 },
                TextBox.TextProperty, review, nameof(ReviewVm.Notes), BindingMode.TwoWay));

            var filters = Row();
            filters.Children.Add(Shown(AccountPicker(review.AccountOptions, review, nameof(ReviewVm.SelectedAccount)), review, nameof(ReviewVm.HasAccounts)));
            filters.Children.Add(Bind(new CheckBox { Content = "Include sim accounts", Foreground = Cream, Margin = new Thickness(12, 4, 0, 0) },
                ToggleButton.IsCheckedProperty, review, nameof(ReviewVm.IncludeSim), BindingMode.TwoWay));
            page.Children.Add(filters);

            var totals = Row();
            totals.Children.Add(Tone(Text(review, nameof(ReviewVm.PnlText), 16), review, nameof(ReviewVm.PnlPositive)));
            totals.Children.Add(Text(review, nameof(ReviewVm.TradeSummary), 12, Muted, new Thickness(12, 4, 0, 0)));
            page.Children.Add(totals);
            page.Children.Add(Repeat(review.Trades, TradeRow));

            var save = Btn("", () => Service.SaveReview(), primary: true);
            Bind(save, ContentProperty, review, nameof(ReviewVm.SaveLabel));
            page.Children.Add(save);

            var coach = Card();
            var lines = new StackPanel();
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
            top.Children.Add(Label(row.TimeText + "   " + row.Instrument + "   " + row.Side + " " + row.Quantity
                                   + "   " + row.EntryText + " -> " + row.ExitText, Cream));
            top.Children.Add(new TextBlock { Text = row.PnlText, Foreground = row.PnlPositive ? Good : Verm, Margin = new Thickness(12, 0, 0, 0) });
            if (row.HasExcursion) top.Children.Add(Label("   MFE " + row.MfeText + "   MAE " + row.MaeText));
            if (row.HasAccount) top.Children.Add(Label("   " + row.AccountText, row.IsSim ? Gold : Muted));
            lines.Children.Add(top);
            var tags = new WrapPanel();
            foreach (var tag in row.Tags)
                tags.Children.Add(Bind(new CheckBox { Content = tag.Name, IsEnabled = tag.Editable, Foreground = Cream, Margin = new Thickness(0, 2, 12, 2) },
                    ToggleButton.IsCheckedProperty, tag, nameof(TradeTagVm.On), BindingMode.TwoWay));
            foreach (var auto in row.AutoTags)
                tags.Children.Add(new TextBlock { Text = auto, Foreground = Verm, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 12, 2) });
            lines.Children.Add(tags);
            card.Child = lines;
            return card;
        }

        private static ComboBox AccountPicker(ObservableCollection<string> options, object source, string selected)
            => Bind(new ComboBox { ItemsSource = options, MinWidth = 160 }, Selector.SelectedItemProperty, source, selected, BindingMode.TwoWay);

        // ------------------------------------------------------------------ building blocks

        /// <summary>Colours the text green while the source's flag is true, else red.</summary>
        private static TextBlock Tone(TextBlock text, object source, string flag)
        {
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

        private static TextBlock Text(object source, string path, double size = 12, Brush foreground = null, Thickness margin = default)
            => Bind(new TextBlock { FontSize = size, Foreground = foreground ?? Cream, Margin = margin, TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, source, path);

        private static TextBlock Label(string text, Brush foreground = null)
            => new TextBlock { Text = text, Foreground = foreground ?? Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        private static TextBlock Chip(object source, string path, Brush foreground)
            => Text(source, path, 11, foreground, new Thickness(8, 4, 0, 0));

        private static StackPanel Row() => new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

        private static Border Card() => new Border
        {
            Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8)
        };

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
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text)) { Foreground = Gold };
            link.Click += (_, _) => onClick();
            var block = new TextBlock { FontSize = 11, Margin = new Thickness(10, 4, 0, 0) };
            block.Inlines.Add(link);
            return block;
        }

        private static void Open(string url)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private static ScrollViewer Scroll(UIElement content)
            => new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        private static SolidColorBrush New(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
    }
}
