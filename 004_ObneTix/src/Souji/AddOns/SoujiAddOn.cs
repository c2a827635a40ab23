/*
 * Adds a "Souji - Maintenance" entry under the shared ObneTix menu when the Control Center window
 * is created, and the entry opens the single Live window. When that window is destroyed, the
 * stored item is removed again, and the root goes too once it is empty.
 */
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using ObneTix.NtShared;

namespace ObneTix.Souji.AddOns
{
    /// <summary>
    /// The NinjaTrader maintenance add-on. Lives in the shared
    /// "ObneTix" root menu.
    /// </summary>
    public class SoujiAddOn : AddOnBase
    {
        private NTMenuItem _menuItem;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
                Name = "ObneTix Souji - NT Maintenance";
        }

        protected override void OnWindowCreated(Window window)
        {
            // Windows other than the Control Center are ignored, because only it has the New menu
            // this entry attaches to.
            if (!(window is ControlCenter))
                return;

            NTMenuItem newMenu = window.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu == null)
                return;

            // The returned item is kept so the destroy handler can remove this exact entry.
            _menuItem = ObneTixMenu.Add(newMenu, "Souji - Maintenance", (_, __) =>
                LiveWindow.ShowSingleton());
        }

        protected override void OnWindowDestroyed(Window window)
        {
            ControlCenter cc = window as ControlCenter;
            if (cc == null)
                return;
            NTMenuItem newMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu != null)
            {
                // Remove does nothing to the items when the root is not found. _menuItem is
                // cleared so a later window gets a new entry.
                ObneTixMenu.Remove(newMenu, _menuItem);
                _menuItem = null;
            }
        }
    }
}
