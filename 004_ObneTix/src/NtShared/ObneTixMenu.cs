using System.Windows;
using NinjaTrader.Gui.Tools;

namespace ObneTix.NtShared
{
    /// <summary>
    /// Shared "ObneTix" root menu under the Control Center's New menu.
    /// Add-ons get-or-create the root and append their entries to it.
    /// </summary>
    internal static class ObneTixMenu
    {
        private const string RootHeader = "ObneTix";

        /// <summary>Add a menu item under the shared root; returns the
        /// item so the caller can detach its handler on window destroy.</summary>
        public static NTMenuItem Add(NTMenuItem newMenu, string header, RoutedEventHandler onClick)
        {
            // The root is looked up by header text, so several add-ons share one "ObneTix" entry
            // instead of each adding its own; creation happens only when none is found.
            NTMenuItem root = FindRoot(newMenu) ?? CreateRoot(newMenu);
            NTMenuItem item = new NTMenuItem { Header = header, Style = MenuStyle() };
            item.Click += onClick;
            root.Items.Add(item);
            return item;
        }

        /// <summary>Detach one menu item; drop the root if it empties.</summary>
        public static void Remove(NTMenuItem newMenu, NTMenuItem item)
        {
            NTMenuItem root = FindRoot(newMenu);
            if (root == null)
                return;
            if (item != null && root.Items.Contains(item))
                root.Items.Remove(item);
            // The root is dropped only once no add-on has entries left under it, so removing one
            // add-on keeps the others' items visible.
            if (root.Items.Count == 0 && newMenu.Items.Contains(root))
                newMenu.Items.Remove(root);
        }

        private static NTMenuItem FindRoot(NTMenuItem newMenu)
        {
            foreach (object entry in newMenu.Items)
            {
                NTMenuItem item = entry as NTMenuItem;
                // Matching is exact and case-sensitive on a string header; a root whose header is
                // not a plain string is not recognised and a second root would be created.
                if (item != null && item.Header as string == RootHeader)
                    return item;
            }
            return null;
        }

        private static NTMenuItem CreateRoot(NTMenuItem newMenu)
        {
            NTMenuItem root = new NTMenuItem { Header = RootHeader, Style = MenuStyle() };
            newMenu.Items.Add(root);
            return root;
        }

        private static Style MenuStyle()
        {
            // Returns null when no application or no "MainMenuItem" resource exists, which leaves
            // the item with the default menu style rather than failing.
            return Application.Current?.TryFindResource("MainMenuItem") as Style;
        }
    }
}
