/*
 * Builds the pieces of a player card as ready Godot controls, styled with cached boxes, palette
 * colours and the shared fonts. Header returns the card and hands its inner row back through an
 * out parameter. PortraitBox and InfoColumn are then meant to sit in that row. InfoColumn adds
 * itself to the row and returns its column, so callers keep appending identity lines. Card puts
 * any content under an uppercased red title, Grid and Kv lay out key/value rows, and the InkBox
 * overloads can hand back the big value label for later updates.
 */
using System;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>The player card shell — header row (dark slab + portrait + identity
/// column), section cards, key/value grid, chips, info boxes.
///
/// All public widget builders return typed Godot controls so the scene composes them without
/// re-implementing the shell.</summary>
public static class FichaParts {
    /// <summary>
    /// The caller fills the row received through out, and places the returned card in the scene.
    /// Clipping keeps oversized children, such as a tall portrait, inside the card.
    /// </summary>
    public static PanelContainer Header(out HBoxContainer row) {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 0, 0, 0, 4));
        card.ClipContents = true;
        row = UiKit.HBox(0);
        card.AddChild(row);
        return card;
    }

    public static MarginContainer PortraitBox(Control portrait) {
        var box = new MarginContainer();
        box.AddThemeConstantOverride("margin_left", 24);
        box.AddThemeConstantOverride("margin_right", 16);
        box.AddThemeConstantOverride("margin_top", 8);
        box.AddChild(portrait);
        return box;
    }

    /// <summary>
    /// Unlike PortraitBox, this attaches itself to the given row, wrapped in top and bottom margins
    /// and passed through UiKit.Expand. Callers add lines to the returned column, not to the row.
    /// </summary>
    public static VBoxContainer InfoColumn(HBoxContainer row) {
        var col = UiKit.VBox(6);
        var pad = new MarginContainer();
        pad.AddThemeConstantOverride("margin_top", 16);
        pad.AddThemeConstantOverride("margin_bottom", 14);
        pad.AddChild(col);
        row.AddChild(UiKit.Expand(pad, true, false));
        return col;
    }

    public static Label Title(string text) {
        // Titles longer than 30 characters drop from size 36 to 30, so a 31-character name renders
        // at 30. With the 320 px minimum width, text that still does not fit is trimmed with an
        // ellipsis rather than wrapped.
        var l = UiKit.Label(text.ToUpperInvariant(), size: text.Length > 30 ? 30 : 36, color: Palette.Ink,
            font: Fonts.Display);
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        l.CustomMinimumSize = new Vector2(320, 0);
        return l;
    }

    public static PanelContainer Tag(string text, Color? bg = null, Color? fg = null) {
        var card = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg ?? Palette.Red, null, 0, 3, 10, 2, 0));
        card.AddChild(UiKit.Label(text, size: 14, color: fg ?? Palette.Card, font: Fonts.DisplayBold));
        return card;
    }

    public static PanelContainer Chip(string label, string value, Color valueColor) {
        var card = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkEnd };
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Paper, Palette.Ink, 2, radius: 0, padH: 12, padV: 5));
        var col = UiKit.VBox(0);
        var lab = UiKit.Label(label.ToUpperInvariant(), size: 11, color: Palette.InkSoft, font: Fonts.DisplayBold);
        var val = UiKit.Label(value.ToUpperInvariant(), size: 21, color: valueColor, font: Fonts.Display);
        col.AddChild(lab);
        col.AddChild(val);
        card.AddChild(col);
        return card;
    }

    /// <summary>
    /// Discards the value label, for callers that never update it.
    /// </summary>
    public static MarginContainer InkBox(string kick, string value, string? help = null) =>
        InkBox(kick, value, out _, help);

    public static MarginContainer InkBox(string kick, string value, out Label valueLabel, string? help = null) {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(138, 0) };
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, radius: 0, padH: 10, padV: 8));
        var kickLabel = UiKit.Label(kick, size: 13, color: Palette.OnInk, font: Fonts.DisplayBold,
            align: HorizontalAlignment.Center);
        if (help is not null) { panel.WithHelp(help, false); kickLabel.WithHelp(help, true); }
        // One- or two-character values such as "7" or "12" get size 84. Longer ones such as "100"
        // drop to 56.
        valueLabel = UiKit.Label(value, size: value.Length > 2 ? 56 : 84, color: Palette.OnInk, font: Fonts.Display,
            align: HorizontalAlignment.Center);
        var col = UiKit.VBox(-4, new Control[] { kickLabel, valueLabel });
        col.Alignment = BoxContainer.AlignmentMode.Center;
        panel.AddChild(col);
        // Margins go on top, bottom and right only, so boxes placed side by side get a 12 px gap
        // after each and none before the first.
        var pad = new MarginContainer();
        pad.AddThemeConstantOverride("margin_top", 12);
        pad.AddThemeConstantOverride("margin_bottom", 12);
        pad.AddThemeConstantOverride("margin_right", 12);
        pad.AddChild(panel);
        return pad;
    }

    public static PanelContainer Card(string title, Control content, string? help = null,
            Control? right = null) {
        var label = UiKit.Label(title.ToUpperInvariant(), size: 13, color: Palette.Red,
            font: Fonts.Spaced(Fonts.DisplayBold, 2));
        if (help is not null) {
            label.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;  // tight around the title
            label.WithHelp(help, true);
        }
        Control heading = label;
        // With a right-hand control, an expanding spacer sits between it and the title, pushing it
        // to the far end of the heading row.
        if (right is not null) {
            heading = UiKit.HBox(8, new Control[] { label, UiKit.Spacer(expandH: true), right });
        }
        var col = UiKit.VBox(6, new Control[] { heading, content });
        return UiKit.Card(col, 12);
    }

    public static Label Wrap(string text, int size, Color color, Font font) {
        var l = UiKit.Label(text, size, color, font);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(200, 0);
        return l;
    }

    public static GridContainer Grid() {
        // Two columns: each Kv call adds exactly two children, key then value. Rows stay paired
        // only if nothing else is added to the grid.
        var g = new GridContainer { Columns = 2 };
        g.AddThemeConstantOverride("h_separation", 12);
        g.AddThemeConstantOverride("v_separation", 4);
        return g;
    }

    /// <summary>Adds a labelled row; the value is any control so callers can attach
    /// tooltips, tabular colouring, etc.</summary>
    public static void Kv(GridContainer grid, string k, Control value, string? help = null) {
        var key = UiKit.Label(k.ToUpperInvariant(), size: 12, color: Palette.InkSoft, font: Fonts.DisplayBold);
        key.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        if (help is not null) key.WithHelp(help, true);
        grid.AddChild(key);
        value.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        grid.AddChild(value);
    }

    /// <summary>
    /// String values go through Wrap, so long text wraps at word boundaries within a 200 px minimum
    /// width instead of widening the grid.
    /// </summary>
    public static void Kv(GridContainer grid, string k, string v, string? help = null) =>
        Kv(grid, k, Wrap(v, 14, Palette.Ink, Fonts.BodySemi), help);

    public static Label Keys(string text) =>
        UiKit.Label(text, size: 12, color: Palette.InkSoft, font: Fonts.Mono);
}
