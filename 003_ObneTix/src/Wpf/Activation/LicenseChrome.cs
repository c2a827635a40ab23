using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ObneTix.Licensing;
using ObneTix.Wpf.Support;

namespace ObneTix.Wpf.Activation
{
    /// <summary>
    /// Puts the shared license banner on a product's top-level content, and gates
    /// the content until a license is active. The content is lifted out of the
    /// window WITHOUT disposing it - a tool's window can be closed and reopened,
    /// which would otherwise leave its UI blank.
    /// </summary>
    public static class LicenseChrome
    {
        /// <param name="gateContent">
        /// false = advisory banner only (the content stays live). Use for apps whose
        /// teaching happens inside their own window and whose templates must NOT be
        /// gated at install time.
        /// </param>
        /// <param name="unlicensedMessage">banner line when no license is stored</param>
        /// <param name="unlicensedButton">banner button label when no license is stored</param>
        public static FrameworkElement Wrap(FrameworkElement content, ILicenseProvider? license,
            string productName, bool gateContent = true,
            string? unlicensedMessage = null, string? unlicensedButton = null)
        {
            // The content must be freed from its old parent first, because adding an element that
            // already has a parent to the DockPanel throws.
            Detach(content);
            var banner = new LicenseBanner();
            banner.Init(license, productName, unlicensedMessage, unlicensedButton);
            if (gateContent)
            {
                // Enabled only when the status is exactly Active. A null provider keeps the
                // content disabled permanently.
                void Gate() => content.IsEnabled = license?.Current.Status == LicenseStatus.Active;
                Gate();
                banner.StateChanged += (_, _) => Gate();
            }

            // Once-per-session renewal reminder - a nag and a support deflector,
            // never a lock. Deferred until the banner's window is loaded (Window.GetWindow
            // returns null while detached) and to a background dispatcher priority,
            // so it cannot collide with the activation window's own ShowDialog during startup.
            void MaybeExpiredNotice()
            {
                banner.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => LicenseExpiredNotice.MaybeShow(license, productName,
                        Window.GetWindow(banner))));
            }
            // StateChanged covers every refresh path, including one that completes
            // AFTER this Wrap call (NinjaTrader's drop-cache revalidation).
            banner.StateChanged += (_, _) => MaybeExpiredNotice();
            // Loaded covers the case where the state was already resolved before the banner was
            // shown. MaybeShow's own session flag stops a second notice.
            banner.Loaded += (_, _) => MaybeExpiredNotice();

            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(banner, Dock.Top);
            dock.Children.Add(banner);

            // Bottom row: Support deflector (left), and the build number (right) -
            // the same installed.json the installer wrote, so no assembly rev.
            var muted = new SolidColorBrush(Color.FromRgb(0x8A, 0x90, 0x99));
            var footer = new Grid { Margin = new Thickness(10, 1, 10, 3) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The self-serve step: zip the logs and send them to support.
            var sendLink = new Hyperlink(new Run("Send logs to support"))
            {
                Foreground = muted,
                TextDecorations = System.Windows.TextDecorations.Underline,
            };
            // There is no provider to send with, so without a license the link does nothing.
            sendLink.Click += async (_, _) =>
            {
                if (license != null) await SupportBundle.SendAsync(license, productName, Window.GetWindow(dock));
            };
            var support = new TextBlock
            {
                FontSize = 10,
                Opacity = 0.8,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Zip this machine's ObneTix logs and send them to support",
            };
            support.Inlines.Add(sendLink);
            Grid.SetColumn(support, 0);
            footer.Children.Add(support);

            // Build number out of the way - a support aid ("which build is this?"),
            // not something the user needs on top of every window.
            var build = BuildInfo.VersionLabel;
            if (build.Length > 0)
            {
                var badge = new TextBlock
                {
                    Text = build,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10,
                    Foreground = muted,
                    Opacity = 0.75,
                    IsHitTestVisible = false,
                    ToolTip = "Installed ObneTix build",
                };
                Grid.SetColumn(badge, 2);
                footer.Children.Add(badge);
            }

            DockPanel.SetDock(footer, Dock.Bottom);
            dock.Children.Add(footer);

            // The content must be added last: LastChildFill gives the remaining space only to the
            // final child, after the top banner and bottom footer.
            dock.Children.Add(content);
            return dock;
        }

        /// <summary>
        /// The installed build as "v" plus the version the installer wrote to
        /// installed.json. Empty when the file or its version is missing.
        /// </summary>
        internal static class BuildInfo
        {
            private static string? _label;
            /// <summary>
            /// The label is read once and cached, including an empty result, so an install that
            /// changes while running is not picked up until restart.
            /// </summary>
            public static string VersionLabel => _label ??= Load();

            private static string Load()
            {
                try
                {
                    var path = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ObneTix", "installed.json");
                    if (System.IO.File.Exists(path))
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
                        // Both key casings are accepted because property lookup in JsonDocument is
                        // case-sensitive.
                        foreach (var key in new[] { "version", "Version" })
                            if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                            { var s = v.GetString() ?? ""; if (s.Length > 0) return "v" + s; }
                    }
                }
                catch { }
                return "";
            }
        }

        /// <summary>Lift the element out of wherever content lives now.</summary>
        private static void Detach(FrameworkElement element)
        {
            switch (element.Parent)
            {
                // The when clauses only clear a slot that actually holds this element, so a
                // different child is never dropped.
                case ContentControl c when c.Content == element:
                    c.Content = null;
                    break;
                case Panel p:
                    p.Children.Remove(element);
                    break;
                case Decorator d when d.Child == element:
                    d.Child = null;
                    break;
                case ItemsControl i:
                    i.Items.Remove(element);
                    break;
            }
        }
    }
}
