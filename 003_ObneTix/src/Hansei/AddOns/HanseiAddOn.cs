using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using ObneTix.Licensing;
using ObneTix.Wpf.Activation;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// Automatic entry point. NinjaTrader discovers any AddOnBase subclass in an
    /// imported .zip and runs it at startup, so this both starts the product's
    /// service and wires the Control Center menu entry - no manual setup step.
    /// </summary>
    public class HanseiAddOn : AddOnBase
    {
        // One process-wide provider for Hansei's License-tab activation and the
        // window's gating - shared by the instance below and the window.
        private static readonly ILicenseProvider License = LicenseFactory.Create();

        private NTMenuItem? _menuItem;

        public HanseiAddOn()
        {
            // A key moved in since last run must not leave a stale Active cached.
            License.BeginRevalidate();
        }

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
                Name = "ObneTix Hansei - Trading Journal";
        }

        // Fires for each window NinjaTrader creates; only the Control Center is used.
        // Its "New" menu is named "ControlCenterMenuItemNew".
        protected override void OnWindowCreated(Window window)
        {
            if (window is not ControlCenter cc) return;

            // Called for every Control Center that is created. Whether repeat Start calls are safe
            // depends on HanseiService.
            HanseiService.Instance.Start(cc.Dispatcher, License);

            // A lapsed license is announced at startup, not discovered mid-session.
            LicenseExpiredNotice.WatchAtStartup(License, "Hansei", cc);

            // OnWindowDestroyed clears the reference, so the entry is not wired
            // twice without a teardown in between.
            if (cc.FindFirst("ControlCenterMenuItemNew") is not NTMenuItem newMenu) return;
            // The window is opened through a singleton, so clicking the menu entry again does not
            // open a second journal.
            _menuItem = ObneTix.NtShared.ObneTixMenu.Add(newMenu, "Hansei - Trading Journal", (_, _) => HanseiWindow.ShowSingleton(License));
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (window is not ControlCenter cc) return;
            if (cc.FindFirst("ControlCenterMenuItemNew") is NTMenuItem newMenu)
            {
                // Remove only our own entry - another add-on's button may still be in the shared entry.
                ObneTix.NtShared.ObneTixMenu.Remove(newMenu, _menuItem);
                // The reference is cleared even if the entry was already gone, so the next Control
                // Center adds a fresh entry.
                _menuItem = null;
            }
        }
    }
}
