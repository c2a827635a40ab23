using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using ObneTix.Hansei.AddOns.Views;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>The Hansei journal window (New → ObneTix → Hansei). Hosts the shell, bound to the
    /// shared <see cref="HanseiService.Vm"/>. Opened via <see cref="ShowSingleton"/> so it
    /// doesn't spawn duplicate windows.</summary>
    public class HanseiWindow : NTWindow
    {
        /// <summary>
        /// The one open window; it is cleared on Closed so the next call builds a fresh one.
        /// </summary>
        private static HanseiWindow _singleton;

        /// <param name="license">The shared platform license; the license chrome wraps the
        /// whole window content.</param>
        public static void ShowSingleton(ObneTix.Licensing.ILicenseProvider license)
        {
            // Wrap runs only when the window is built, so the license given on later calls is
            // ignored while the window stays open.
            if (_singleton == null)
            {
                _singleton = new HanseiWindow();
                // Wrap gets the shell that the constructor set as Content and puts the license
                // chrome around it.
                _singleton.Content = ObneTix.Wpf.Activation.LicenseChrome.Wrap(
                    (System.Windows.FrameworkElement)_singleton.Content, license,
                    "Hansei - Trading Journal", false,
                    "Your journal is kept on this PC and is free to use. Activate a license to " +
                    "add Hansei Cloud - cross-device sync and Sensei's AI review of your trading day.",
                    "Add Hansei Cloud");
                // Without this reset, later calls would try to Show a window that has been closed.
                _singleton.Closed += (_, __) => _singleton = null;
            }
            _singleton.Show();
            // Activate brings a window that is already open to the front.
            _singleton.Activate();
        }

        private HanseiWindow()
        {
            Caption = "ObneTix Hansei - Trading Journal";
            Width = 1120;
            Height = 620;
            // Every window shares one service view-model, so state lasts after the window is
            // closed.
            Content = new HanseiShell { DataContext = HanseiService.Instance.Vm };
        }
    }
}
