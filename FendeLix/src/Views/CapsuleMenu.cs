using Avalonia.Controls;

namespace FendeLix.Views;

/// <summary>The capsule's menu: modes, engines, panel position and the way to the window.</summary>
public static class CapsuleMenu
{
    /// <summary>One entry; with Items it opens a submenu. A null entry in a list is a separator.</summary>
    public sealed record Item(string Text, bool Checked, bool Enabled, Action Action, string Hint = "",
        bool Separator = false, List<Item>? Items = null);

    public static void Open(Control owner, List<Item?> items)
    {
        var menu = new ContextMenu { ItemsSource = Build(items) };
        menu.Open(owner);
    }

    private static List<Control> Build(IEnumerable<Item?> items)
    {
        var built = new List<Control>();
        foreach (var item in items)
        {
            if (item is null || item.Separator)
            {
                built.Add(new Separator());
                if (item is null) continue;
            }
            var entry = new MenuItem
            {
                Header = item.Text,
                IsEnabled = item.Enabled,
                ToggleType = item.Items is null ? MenuItemToggleType.CheckBox : MenuItemToggleType.None,
                IsChecked = item.Checked,
            };
            if (item.Hint.Length > 0) ToolTip.SetTip(entry, item.Hint);
            if (item.Items is { } inner) entry.ItemsSource = Build(inner);
            else entry.Click += (_, _) => item.Action();
            built.Add(entry);
        }
        return built;
    }
}
