/*
 * A native menu item record. Children form submenus, and a label of "-" makes a separator.
 */
namespace Solrevik;

/// <summary>Natív menüelem.</summary>
internal sealed record MenuEntry(string Label, bool Enabled = true, Action? Click = null,
    IReadOnlyList<MenuEntry>? Children = null, bool? Checked = null, bool KeepOpen = false)
{
    public static readonly MenuEntry Line = new("-");
    public bool Separator => Label == "-";
}
