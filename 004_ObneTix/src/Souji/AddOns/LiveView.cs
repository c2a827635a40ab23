/*
 * Shows one card per account from LiveController.Snapshot, plus toolbar buttons that run the
 * stuck-order sweep and sim-session prep. Every action writes its result to _status and then calls
 * Refresh, which throws away all cards and rebuilds them from a fresh snapshot. The same
 * StuckSeconds value feeds the snapshot, the sweep and the warning label, so the stuck count on a
 * card matches what the sweep cancels. Cancel and Flatten buttons are built only for rows flagged
 * as SIM, and the controller checks the SIM flag again before acting.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;

namespace ObneTix.Souji.AddOns
{
    /// <summary>
    /// Live housekeeping: session prep, stuck-order sweep, clear-orders /
    /// flatten. All management actions are SIM-only.
    /// </summary>
    public sealed class LiveView : UserControl
    {
        /// <summary>
        /// Brushes are built once for the type by New and shared by every LiveView instance.
        /// </summary>
        private static readonly Brush Ground = New("#16181C");
        private static readonly Brush Panel = New("#1E2127");
        private static readonly Brush Line = New("#2C3038");
        private static readonly Brush Cream = New("#E8E4DA");
        private static readonly Brush Muted = New("#9A9284");
        private static readonly Brush Verm = New("#C73E2E");
        private static readonly Brush Gold = New("#C9A24B");
        private static readonly Brush Good = New("#4BBD8A");
        private static readonly Brush Warn = New("#D99A3F");

        /// <summary>
        /// Age is measured as DateTime.Now minus the order's Time and compared with a strict
        /// greater-than: an order 31 s old counts as stuck, one exactly 30 s old does not.
        /// </summary>
        private const int StuckSeconds = 30;

        /// <summary>
        /// LiveController keeps no fields, so every call reads Account.All again and nothing is
        /// cached between refreshes.
        /// </summary>
        private readonly LiveController _ctl = new LiveController();
        private readonly StackPanel _accounts = new StackPanel();
        /// <summary>
        /// Refresh never touches this text, so the last action's message stays visible after the
        /// cards are rebuilt.
        /// </summary>
        private readonly TextBlock _status = new TextBlock
        {
            Foreground = Muted,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        public LiveView()
        {
            Background = Ground;

            StackPanel root = new StackPanel { Margin = new Thickness(18) };

            root.Children.Add(new TextBlock
            {
                Text = "Souji - Live",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Verm
            });
            root.Children.Add(new TextBlock
            {
                Text = "Housekeeping for your live NinjaTrader session. Actions apply " +
                       "to SIM accounts only - real-account orders are never touched.",
                Foreground = Muted,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10)
            });

            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(Button("Refresh", Cream, (_, __) => Refresh()));
            // primary: true makes the button red with white text, so the Verm foreground passed
            // here is not used.
            bar.Children.Add(Button("Sweep stuck sim orders", Verm, (_, __) =>
            {
                // If two SIM accounts hold 3 and 1 orders older than 30 s, n is 4; orders on real
                // accounts are skipped and never counted.
                int n = _ctl.SweepStuckSim(StuckSeconds);
                _status.Text = n > 0 ? string.Format("Cancelled {0} stuck sim order(s).", n) : "No stuck sim orders found.";
                Refresh();
            }, primary: true));
            bar.Children.Add(Button("Prep sim session", Gold, (_, __) =>
            {
                // accounts counts every SIM account visited, even one with nothing to cancel.
                // flattened adds up the distinct instruments that Flatten reports for each
                // account.
                var prep = _ctl.PrepSimSession();
                _status.Text = string.Format(
                    "Prepared {0} sim account(s): cancelled {1} order(s), flattened {2} position(s).",
                    prep.accounts, prep.cancelled, prep.flattened);
                Refresh();
            }));
            root.Children.Add(bar);
            root.Children.Add(_status);

            root.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 10, 0, 10) });
            root.Children.Add(_accounts);

            // Scrolling is vertical only, so a long account list stays reachable in the fixed-size
            // window.
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The initial fill at construction means the window shows accounts without a click on
            // Refresh.
            Refresh();
        }

        private void Refresh()
        {
            // Clearing first is required; without it each refresh would append a second copy of
            // every card.
            _accounts.Children.Clear();

            List<LiveController.Row> rows = _ctl.Snapshot(StuckSeconds);
            // An empty list also comes back when reading Account.All throws, because the
            // controller then returns an empty list.
            if (rows.Count == 0)
            {
                _accounts.Children.Add(new TextBlock
                {
                    Text = "No accounts. Connect a data feed in NinjaTrader.",
                    Foreground = Muted
                });
                return;
            }
            // Snapshot returns SIM accounts first and sorts by name within each group, so cards
            // appear in that order.
            foreach (LiveController.Row r in rows)
                _accounts.Children.Add(AccountCard(r));
        }

        private Border AccountCard(LiveController.Row r)
        {
            Border border = new Border
            {
                Background = Panel,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 8)
            };

            Grid layout = new Grid();
            // The star column takes the remaining width for the text, and the auto column sizes to
            // the action buttons.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new StackPanel();

            TextBlock name = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold };
            name.Inlines.Add(new System.Windows.Documents.Run(r.Name) { Foreground = Cream });
            // Real accounts are labelled read-only and get no action buttons further down.
            name.Inlines.Add(new System.Windows.Documents.Run(r.IsSim ? "  (sim)" : "  (real - read-only)")
            {
                Foreground = r.IsSim ? Gold : Muted,
                FontWeight = FontWeights.Normal
            });
            info.Children.Add(name);

            TextBlock detail = new TextBlock { Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) };
            detail.Text = string.Format("{0}   -   {1} working order(s), {2} position(s)",
                r.Connection, r.WorkingOrders, r.Positions);
            info.Children.Add(detail);

            // The warning line is added only when at least one order is past the threshold.
            if (r.StuckOrders > 0)
            {
                info.Children.Add(new TextBlock
                {
                    Text = string.Format("{0} order(s) stuck > {1}s", r.StuckOrders, StuckSeconds),
                    Foreground = Warn,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }

            Grid.SetColumn(info, 0);
            layout.Children.Add(info);

            if (r.IsSim)
            {
                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The handler captures the row and finds the account again by name, ignoring case.
                // If the account is gone or no longer SIM, the call returns 0 and the message
                // reports 0.
                actions.Children.Add(Button("Clear orders", Cream, (_, __) =>
                {
                    int n = _ctl.CancelWorking(r.Name);
                    _status.Text = string.Format("Cancelled {0} order(s) on {1}.", n, r.Name);
                    Refresh();
                }));
                actions.Children.Add(Button("Flatten", Cream, (_, __) =>
                {
                    // n counts distinct instruments with a non-zero position, not orders, and is 0
                    // if reading positions or flattening throws.
                    int n = _ctl.Flatten(r.Name);
                    _status.Text = string.Format("Flattened {0} instrument(s) on {1}.", n, r.Name);
                    Refresh();
                }));
                Grid.SetColumn(actions, 1);
                layout.Children.Add(actions);
            }

            border.Child = layout;
            return border;
        }

        /// <summary>
        /// Non-primary buttons use the panel background and the given foreground. primary swaps in
        /// a red background and white text.
        /// </summary>
        private static Button Button(string text, Brush fg, RoutedEventHandler onClick, bool primary = false)
        {
            Button b = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(11, 6, 11, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Background = primary ? Verm : Panel;
            b.Foreground = primary ? New("#FFFFFF") : fg;
            b.BorderBrush = Line;
            b.BorderThickness = new Thickness(1);
            b.Click += onClick;
            return b;
        }

        private static SolidColorBrush New(string hex)
        {
            // Parses a "#RRGGBB" string into a solid brush and throws if the string is not a valid
            // colour.
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }
    }
}
