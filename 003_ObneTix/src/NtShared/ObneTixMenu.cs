using System.Windows;
using NinjaTrader.Gui.Tools;

// Several add-ons, one Control Center "New" menu. Each add-on's entry goes under
// one shared "ObneTix" entry, found by its header, so the shared entry exists
// once no matter which add-ons run.
namespace ObneTix.NtShared;

internal static class ObneTixMenu
{
    private const string RootHeader = "ObneTix";

    /// <summary>Adds an entry under the shared ObneTix entry (created on first use).
    /// Returns the entry for later Remove.</summary>
    public static NTMenuItem Add(NTMenuItem newMenu, string header, RoutedEventHandler onClick)
    {
        // The root is found by its header text, so any top-level "ObneTix" entry from another
        // add-on is reused, not duplicated.
        var root = FindRoot(newMenu) ?? CreateRoot(newMenu);
        var item = new NTMenuItem { Header = header, Style = MenuStyle() };
        item.Click += onClick;
        root.Items.Add(item);
        return item;
    }

    /// <summary>Removes an entry; drops the shared entry once it is empty.</summary>
    public static void Remove(NTMenuItem newMenu, NTMenuItem? item)
    {
        var root = FindRoot(newMenu);
        if (root == null) return;
        if (item != null && root.Items.Contains(item)) root.Items.Remove(item);
        // The shared root is removed only when empty, so entries added by other add-ons stay in
        // place.
        if (root.Items.Count == 0 && newMenu.Items.Contains(root)) newMenu.Items.Remove(root);
    }

    private static NTMenuItem? FindRoot(NTMenuItem newMenu)
    {
        foreach (var o in newMenu.Items)
            if (o is NTMenuItem m && m.Header as string == RootHeader) return m;
        return null;
    }

    private static NTMenuItem CreateRoot(NTMenuItem newMenu)
    {
        var root = new NTMenuItem { Header = RootHeader, Style = MenuStyle() };
        newMenu.Items.Add(root);
        return root;
    }

    /// <summary>
    /// The host's menu style is used when it exists. A null style falls back to the default
    /// MenuItem look.
    /// </summary>
    private static Style? MenuStyle() =>
        Application.Current?.TryFindResource("MainMenuItem") as Style;
}
