using System;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using ObneTix.Hansei.AddOns;
using ObneTix.Souji.AddOns;

namespace NtHost
{
    /// <summary>
    /// Does NinjaTrader's part for the ObneTix add-ons and no more: makes the (stand-in) Control
    /// Center, gives each add-on its defaults and the window, and shows it, so its New menu holds
    /// the shared "ObneTix" entry with Hansei and Souji. Needs WPF, so it runs on Windows.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new Application();
            var controlCenter = new ControlCenter();
            var addOns = new AddOnBase[] { new HanseiAddOn(), new SoujiAddOn() };
            foreach (var addOn in addOns)
            {
                addOn.SetState(State.SetDefaults);
                addOn.WindowCreated(controlCenter);
            }
            controlCenter.Closed += (_, _) =>
            {
                foreach (var addOn in addOns)
                    addOn.WindowDestroyed(controlCenter);
            };
            app.Run(controlCenter);
        }
    }
}
