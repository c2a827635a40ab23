// Stand-in for the parts of the NinjaTrader 8 host program that load and show add-ons: general
// options, the add-on base class, the Control Center window and NinjaTrader's window and menu
// types. It is not NinjaTrader; it holds only the members ObneTix calls.
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Core
{
    public class GeneralOptions
    {
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }

    public static class Globals
    {
        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults }

    public abstract class AddOnBase
    {
        public string Name { get; set; } = "";
        public State State { get; protected set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }

        // What the host calls: a state change, and each window it creates and destroys.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        public void WindowCreated(Window window) => OnWindowCreated(window);
        public void WindowDestroyed(Window window) => OnWindowDestroyed(window);
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption { get => Title; set => Title = value; }
    }

    public class NTMenuItem : MenuItem { }

    public static class WindowExtensions
    {
        /// <summary>The element of that name inside the window's logical tree.</summary>
        public static DependencyObject FindFirst(this Window window, string name)
        {
            return LogicalTreeHelper.FindLogicalNode(window, name);
        }
    }
}

namespace NinjaTrader.Gui
{
    /// <summary>The Control Center with its "New" menu, named "ControlCenterMenuItemNew".</summary>
    public class ControlCenter : NTWindow
    {
        public ControlCenter()
        {
            Caption = "Control Center";
            var menu = new Menu();
            menu.Items.Add(new NTMenuItem { Name = "ControlCenterMenuItemNew", Header = "New" });
            Content = menu;
        }
    }
}
