using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneTix.Licensing;

namespace ObneTix.Wpf.Activation
{
    /// <summary>
    /// A once-per-session, modeless reminder that the license has expired.
    /// A nag and a support deflector, never a lock.
    /// </summary>
    public static class LicenseExpiredNotice
    {
        /// <summary>Where "Renew / Buy" sends the customer.</summary>
        public const string RenewUrl = "https://app.obnetix.example";

        private static bool _shownThisSession;

        /// <param name="owner">a top-level window to sit over; null (before the
        /// app's own window exists) centers the notice on screen instead</param>
        public static void MaybeShow(ILicenseProvider? license, string productName, Window? owner)
        {
            // The flag is static, so it covers every product and window in the process. At most
            // one notice is shown per session.
            if (license == null || _shownThisSession) return;
            if (license.Current.Status != LicenseStatus.Expired) return;
            // The flag is set before Show, so a failed Show is not retried during this session.
            _shownThisSession = true;
            try { Show(license.Current, productName, owner); }
            catch { /* a reminder must never take the host down */ }
        }

        /// <summary>
        /// Watch for the lapse until it is shown, for apps whose only host window
        /// spends its first seconds behind the licensing layer's activation window.
        /// </summary>
        public static void WatchAtStartup(ILicenseProvider? license, string productName, Window owner)
        {
            if (license == null || owner == null) return;
            void Try() => owner.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => MaybeShow(license, productName, owner)));
            license.StateChanged += (_, _) => Try();
            Try(); // the state may already be resolved if this was wired late
        }

        private static void Show(LicenseState state, string productName, Window? owner)
        {
            // Assigning an Owner that has not been shown yet throws in WPF, so the notice centers
            // on the screen instead.
            if (owner is { IsLoaded: false }) owner = null; // a window not shown yet is no owner
            var ink = new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEC));
            var muted = new SolidColorBrush(Color.FromRgb(0xA8, 0xAE, 0xB8));
            var ground = new SolidColorBrush(Color.FromRgb(0x14, 0x16, 0x19));
            var card = new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x23));
            var line = new SolidColorBrush(Color.FromRgb(0x2C, 0x30, 0x36));
            var gold = new SolidColorBrush(Color.FromRgb(0xD9, 0xA5, 0x4B));
            Button Btn(string text, bool primary) => new Button
            {
                Content = text, MinWidth = 96, Height = 30,
                Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                Foreground = primary ? ground : ink,
                Background = primary ? gold : card,
                BorderBrush = primary ? gold : line,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
                Padding = new Thickness(12, 0, 12, 0),
            };

            var win = new Window
            {
                Title = "ObneTix - license expired",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = ground, ShowInTaskbar = owner == null, Owner = owner,
            };

            var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 18), MaxWidth = 420 };
            panel.Children.Add(new TextBlock
            {
                Text = "Your license has expired",
                Foreground = ink, FontSize = 17, FontWeight = FontWeights.Bold,
            });
            // The date is formatted in the local culture and time zone, and the clause is left out
            // when there is no expiry date.
            var when = state.ExpiresAt is { } t ? $" on {t.ToLocalTime():MMM d, yyyy}" : "";
            panel.Children.Add(new TextBlock
            {
                Text = $"Your {productName} license lapsed{when}. While it's expired, ObneTix " +
                       "stops taking automated action on your accounts - only Command Center's " +
                       "manual Flatten All keeps working. Renew to restore full protection.",
                Foreground = muted, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0), LineHeight = 20,
            });

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0),
            };
            var later = Btn("Remind me later", false);
            later.Click += (_, _) => win.Close();
            var uninstall = Btn("Uninstall...", false);
            uninstall.Click += (_, _) =>
            {
                // Send them to Windows' apps list to uninstall from there.
                if (System.Windows.MessageBox.Show(win,
                        "To remove ObneTix:\n\n" +
                        "1. Close NinjaTrader.\n" +
                        "2. Open Windows Settings > Apps > Installed apps.\n" +
                        "3. Find \"ObneTix\" and choose Uninstall.\n\n" +
                        "Open Windows Apps settings now? (Close NinjaTrader first to finish the uninstall.)",
                        "ObneTix - uninstall", MessageBoxButton.YesNo, MessageBoxImage.Information)
                    == MessageBoxResult.Yes)
                    try { Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); } catch { }
                win.Close();
            };
            var renew = Btn("Renew / Buy", true);
            renew.Click += (_, _) =>
            {
                try { Process.Start(new System.Diagnostics.ProcessStartInfo(RenewUrl) { UseShellExecute = true }); }
                catch { }
                win.Close();
            };
            row.Children.Add(later);
            row.Children.Add(uninstall);
            row.Children.Add(renew);
            panel.Children.Add(row);

            win.Content = panel;
            // Show is used instead of ShowDialog so the notice never blocks a dispatcher that
            // trading code is waiting on.
            win.Show(); // modeless - trading and app startup must not wait on it
        }
    }
}
