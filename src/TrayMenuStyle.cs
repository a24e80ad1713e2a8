using System.Drawing;
using System.Windows.Forms;

namespace DorlaVel;

/// <summary>The tray menu in the window's dark colours.</summary>
public static class TrayMenuStyle
{
    private static readonly Color Surface = ColorTranslator.FromHtml("#131518");
    private static readonly Color Ink = ColorTranslator.FromHtml("#E6E2DA");
    private static readonly Color Line = ColorTranslator.FromHtml("#2A2E33");
    private static readonly Color Accent = ColorTranslator.FromHtml("#E0772E");
    // The accent at about a quarter over the surface, worked out as one opaque colour.
    private static readonly Color Selected = Color.FromArgb(70, 45, 29);

    /// <summary>Dark background, border and highlight for the menu itself.</summary>
    public static void Apply(ContextMenuStrip menu)
    {
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
        menu.ShowImageMargin = false;
        menu.BackColor = Surface;
        menu.ForeColor = Ink;
    }

    /// <summary>The items are rebuilt on every opening; each one takes the dark colours.</summary>
    public static void StyleItems(ContextMenuStrip menu)
    {
        foreach (ToolStripItem item in menu.Items)
        {
            item.BackColor = Surface;
            item.ForeColor = Ink;
        }
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Surface;
        public override Color MenuBorder => Line;
        public override Color MenuItemBorder => Accent;
        public override Color MenuItemSelected => Selected;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Surface;
        public override Color ImageMarginGradientBegin => Surface;
        public override Color ImageMarginGradientMiddle => Surface;
        public override Color ImageMarginGradientEnd => Surface;
    }
}
