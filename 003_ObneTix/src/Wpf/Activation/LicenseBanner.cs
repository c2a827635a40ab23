/*
 * Shows a product's license state in a strip and, while it is unlicensed, takes a key to activate
 * it. After construction, Init supplies the provider, product name and texts, draws the current
 * state and subscribes to the provider's changes. Each change is moved onto the banner's
 * dispatcher before the banner redraws. Show rebuilds the text from the status, then sets which of
 * the open button, key row and error line are visible. Clicking the open button swaps it for the
 * key row; Activate awaits the provider and redraws with the state it returns.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObneTix.Licensing;

namespace ObneTix.Wpf.Activation
{
    /// <summary>
    /// The strip on top of a product's window that states its license and, while the product is
    /// unlicensed, offers to activate it with a key.
    /// </summary>
    public sealed class LicenseBanner : Border
    {
        /// <summary>
        /// Ink is the normal text colour, Gold marks warning states and links, and Bad colours the
        /// activation error line.
        /// </summary>
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEC));
        private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xD9, 0xA5, 0x4B));
        private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x5C));

        /// <summary>
        /// Null until Init sets it, or when Init is given null; the Activate click then does
        /// nothing.
        /// </summary>
        private ILicenseProvider? _license;
        private string _productName = "";
        private string? _unlicensedMessage;
        private readonly TextBlock _text = new TextBlock { Foreground = Ink, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _error = new TextBlock { Foreground = Bad, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private readonly Button _open = new Button { Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(10, 0, 0, 0) };
        private readonly TextBox _key = new TextBox { MinWidth = 220, Margin = new Thickness(10, 0, 0, 0) };
        private readonly Button _activate = new Button { Content = "Activate", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        /// <summary>
        /// Holds the key box and the Activate button; it starts collapsed and appears only after
        /// the open button is clicked.
        /// </summary>
        private readonly StackPanel _keyRow = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };

        /// <summary>Raised when the license's state changes (on this banner's dispatcher) and after an activation.</summary>
        public event EventHandler? StateChanged;

        public LicenseBanner()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1C, 0x1F, 0x23));
            Padding = new Thickness(10, 6, 10, 6);
            var row = new DockPanel();
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            _keyRow.Children.Add(_key);
            _keyRow.Children.Add(_activate);
            right.Children.Add(_open);
            right.Children.Add(_keyRow);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            // The right-hand panel is added first and docked right, so _text, as the last child,
            // fills the remaining width.
            row.Children.Add(_text);
            var stack = new StackPanel();
            stack.Children.Add(row);
            stack.Children.Add(_error);
            Child = stack;
            _open.Click += (_, _) => { _keyRow.Visibility = Visibility.Visible; _open.Visibility = Visibility.Collapsed; _key.Focus(); };
            _activate.Click += async (_, _) =>
            {
                if (_license == null) return;
                // The button stays disabled while the activation is awaited, so a second click
                // cannot start another one.
                _activate.IsEnabled = false;
                var state = await _license.ActivateAsync(_key.Text);
                _activate.IsEnabled = true;
                Show(state);
                // Raised after every activation attempt, whether or not the key was accepted.
                StateChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public void Init(ILicenseProvider? license, string productName, string? unlicensedMessage, string? unlicensedButton)
        {
            _license = license;
            _productName = productName;
            _unlicensedMessage = unlicensedMessage;
            _open.Content = unlicensedButton ?? "Activate";
            // The provider may raise its event off the UI thread; BeginInvoke queues the redraw on
            // the banner's dispatcher, where it reads license.Current at that point rather than
            // the event's data.
            if (license != null)
                license.StateChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Show(license.Current);
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }));
            Show(license?.Current);
        }

        private void Show(LicenseState? state)
        {
            // A null state reads as Unlicensed, and every status without its own case falls to the
            // default branch.
            var status = state?.Status ?? LicenseStatus.Unlicensed;
            bool unlicensed = false;
            _text.Inlines.Clear();
            _text.Foreground = Ink;
            switch (status)
            {
                case LicenseStatus.Active:
                    // With no ExpiresAt the line ends after "licensed"; otherwise it adds the
                    // local expiry as abbreviated month, day and year.
                    var until = state!.ExpiresAt is { } t ? $" until {t.ToLocalTime():MMM d, yyyy}" : "";
                    _text.Inlines.Add(new Run($"{_productName} - licensed{until}."));
                    // A grace date means the license still works but an updated agreement must be
                    // accepted by then.
                    if (state.AgreementGraceUntil is { } grace)
                    {
                        _text.Inlines.Add(new Run($" Accept the updated license agreement by {grace.ToLocalTime():MMM d, yyyy}. "));
                        AddAcceptLink(state);
                    }
                    break;
                case LicenseStatus.Expired:
                    _text.Foreground = Gold;
                    _text.Inlines.Add(new Run($"Your {_productName} license has expired. "));
                    AddLink("Renew", LicenseExpiredNotice.RenewUrl);
                    _text.Inlines.Add(new Run(" to restore it."));
                    break;
                case LicenseStatus.ValidationRequired:
                    _text.Foreground = Gold;
                    _text.Inlines.Add(new Run($"{_productName} needs to validate its license - connect to the internet."));
                    break;
                case LicenseStatus.AcceptanceRequired:
                    _text.Foreground = Gold;
                    _text.Inlines.Add(new Run("Accept the updated license agreement to keep using " + _productName + ". "));
                    // This case needs a non-null state, because a null state always maps to
                    // Unlicensed.
                    AddAcceptLink(state!);
                    break;
                default:
                    unlicensed = true;
                    _text.Inlines.Add(new Run(_unlicensedMessage ?? $"{_productName} is not activated."));
                    break;
            }
            if (!unlicensed) _keyRow.Visibility = Visibility.Collapsed;
            // The open button shows only when unlicensed and the key row is closed; after a
            // refused key the row stays open for another try.
            _open.Visibility = unlicensed && _keyRow.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            var error = state?.ActivationError;
            _error.Text = error ?? "";
            // The error line appears only for a non-empty ActivationError, so a redraw without one
            // clears it.
            _error.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The "Review and accept" link to the updated agreement, when the state names one.</summary>
        private void AddAcceptLink(LicenseState state)
        {
            // Without an AcceptUrl only the sentence is shown, with no link.
            if (!string.IsNullOrEmpty(state.AcceptUrl)) AddLink("Review and accept", state.AcceptUrl!);
        }

        private void AddLink(string text, string url)
        {
            var link = new Hyperlink(new Run(text)) { Foreground = Gold };
            // Opens the address through the shell; any exception from the launch is swallowed, so
            // a click never throws out of the handler.
            link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
            _text.Inlines.Add(link);
        }
    }
}
