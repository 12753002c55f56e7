using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// The program's whole look, set once on a Theme rather than per-control,
/// so every screen shares one source of truth.
/// </summary>
public static class ThemeFactory {
    // One shared, never-mutated box per (color, border, radius, pad,
    // shadow) tuple, instead of one per control.
    private static readonly Dictionary<(Color bg, Color? border, int borderW, int radius, int padH, int padV, int shadow), StyleBoxFlat>
        BoxCache = new();

    /// <summary>Memoized <see cref="Box"/> -- the caller must not mutate
    /// the returned box (this is a program-wide shared instance).</summary>
    public static StyleBoxFlat BoxCached(
        Color bg,
        Color? border = null,
        int borderW = 0,
        int radius = 0,
        int padH = 8,
        int padV = 6,
        int shadow = 0) {
        // Nullable border is part of the key, so a null border and an explicit Palette.Ink border
        // cache as two separate boxes even though both draw ink.
        var key = (bg, border, borderW, radius, padH, padV, shadow);
        // The first request for a tuple builds the box; every later request returns that same
        // instance, so mutating it would restyle every user.
        if (!BoxCache.TryGetValue(key, out StyleBoxFlat? box)) {
            BoxCache[key] = box = Box(bg, border, borderW, radius, padH, padV, shadow);
        }
        return box;
    }

    /// <summary>
    /// A flat box: fill, hard border, small corner radius.
    /// `shadow` is a HARD offset-only shadow (blur 0) where `> 0`;
    /// never `ShadowSize` > 0.
    /// </summary>
    public static StyleBoxFlat Box(
        Color bg,
        Color? border = null,
        int borderW = 0,
        int radius = 0,
        int padH = 8,
        int padV = 6,
        int shadow = 0) {
        // Always a fresh box, unlike BoxCached, so callers such as the dialog chrome can adjust
        // margins without touching shared state.
        var box = new StyleBoxFlat {
            BgColor = bg,
            BorderColor = border ?? Palette.Ink,
            ContentMarginLeft = padH,
            ContentMarginRight = padH,
            ContentMarginTop = padV,
            ContentMarginBottom = padV,
        };
        // Border width and radius apply to all four sides and corners alike; a box with borderW 0
        // has no visible border.
        box.SetBorderWidthAll(borderW);
        box.SetCornerRadiusAll(radius);

        // Hard, offset-only shadow. ShadowSize = 0 keeps the edge crisp.
        if (shadow > 0) {
            // With ShadowSize 0 the shadow is a solid ink copy of the box shifted by the offset,
            // e.g. shadow 6 moves it 6px right and 6px down.
            box.ShadowColor = Palette.Ink;
            box.ShadowOffset = new Vector2(shadow, shadow);
            box.ShadowSize = 0;
        }

        return box;
    }

    /// <summary>
    /// Built on first read of Shared and kept for the program's life; calling Build directly gives
    /// a separate theme.
    /// </summary>
    private static Theme? _shared;

    /// <summary>The one theme to assign to a UI layer's Control roots, so
    /// every screen shares it. Lazy: Build allocates a theme's worth of
    /// boxes.</summary>
    public static Theme Shared => _shared ??= Build();

    /// <summary>Builds the program's one shared theme, so every control
    /// reads the same font + state styling without per-control code.
    /// Type names only -- Theme keys off Godot's own control class
    /// names.</summary>
    public static Theme Build() {
        // Body font as the default, at size 15.
        var theme = new Theme {
            DefaultFont = Fonts.Body,
            DefaultFontSize = 15,
        };

        // Labels only get a color here; font and size come from the theme defaults above.
        theme.SetColor("font_color", "Label", Palette.Ink);
        theme.SetStylebox("normal", "Button", Box(Palette.Card, Palette.Ink, borderW: 2, radius: 4, padH: 12, padV: 6));
        theme.SetStylebox("hover", "Button", Box(Palette.Highlight, Palette.Ink, borderW: 2, radius: 4, padH: 12, padV: 6));
        // Pressed fills red, so its font colors below switch to the card color to stay readable.
        theme.SetStylebox("pressed", "Button", Box(Palette.Red, Palette.Ink, borderW: 2, radius: 4, padH: 12, padV: 6));
        theme.SetStylebox("disabled", "Button", Box(Palette.PaperDark, Palette.Muted, borderW: 2, radius: 4, padH: 12, padV: 6));
        // An empty stylebox removes the focus ring rather than leaving Godot's default one.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty()); // no focus outline.
        theme.SetColor("font_color", "Button", Palette.Ink);
        theme.SetColor("font_hover_color", "Button", Palette.Ink);
        theme.SetColor("font_pressed_color", "Button", Palette.Card);
        theme.SetColor("font_hover_pressed_color", "Button", Palette.Card);
        theme.SetColor("font_disabled_color", "Button", Palette.Muted);
        theme.SetColor("font_focus_color", "Button", Palette.Ink);
        theme.SetFont("font", "Button", Fonts.DisplayBold);
        theme.SetFontSize("font_size", "Button", 17);

        // Same box language as a plain Button, slightly tighter, but
        // OptionButton reads its own state keys; its drop-down list is
        // themed through PopupMenu below.
        foreach (var type in new[] { "OptionButton" }) {
            // OptionButton does not reuse the Button entries here, so every state key it draws
            // needs its own entry.
            theme.SetStylebox("normal", type, Box(Palette.Card, Palette.Ink, borderW: 2, radius: 4, padH: 10, padV: 4));
            theme.SetStylebox("hover", type, Box(Palette.Highlight, Palette.Ink, borderW: 2, radius: 4, padH: 10, padV: 4));
            theme.SetStylebox("pressed", type, Box(Palette.Highlight, Palette.Ink, borderW: 2, radius: 4, padH: 10, padV: 4));
            theme.SetStylebox("focus", type, new StyleBoxEmpty());
            theme.SetColor("font_color", type, Palette.Ink);
            theme.SetColor("font_hover_color", type, Palette.Ink);
            theme.SetColor("font_pressed_color", type, Palette.Ink);
            theme.SetFont("font", type, Fonts.BodySemi);
            theme.SetFontSize("font_size", type, 14);
        }

        theme.SetStylebox("normal", "LineEdit", Box(Palette.Card, Palette.Ink, borderW: 2, radius: 4, padH: 10, padV: 6));
        theme.SetStylebox("focus", "LineEdit", Box(Palette.Card, Palette.Red, borderW: 2, radius: 4, padH: 10, padV: 6));
        theme.SetColor("font_color", "LineEdit", Palette.Ink);
        theme.SetColor("font_placeholder_color", "LineEdit", Palette.Muted);
        theme.SetColor("caret_color", "LineEdit", Palette.Red);

        // Drop-down menus -- card fill, hard ink border, 4px radius,
        // rows highlighted on hover.
        theme.SetStylebox("panel", "PopupMenu", Box(Palette.Card, Palette.Ink, borderW: 2, radius: 4, padH: 4, padV: 4));
        // No border color is given, and borderW is 0, so the hover row is a plain fill.
        theme.SetStylebox("hover", "PopupMenu", Box(Palette.Highlight, radius: 2, padH: 4, padV: 2));
        theme.SetColor("font_color", "PopupMenu", Palette.Ink);
        theme.SetColor("font_hover_color", "PopupMenu", Palette.Ink);
        theme.SetFont("font", "PopupMenu", Fonts.BodySemi);

        // Tables: a hard ink outline around the whole tree, no padding.
        theme.SetStylebox("panel", "Tree", Box(Palette.Card, Palette.Ink, borderW: 2, padH: 0, padV: 0));
        theme.SetStylebox("focus", "Tree", new StyleBoxEmpty());

        // The selected row's band is a plain highlight fill.
        theme.SetStylebox("selected", "Tree", Box(Palette.Highlight, padH: 0, padV: 0));
        theme.SetStylebox("selected_focus", "Tree", Box(Palette.Highlight, padH: 0, padV: 0));
        // Empty cursor boxes leave the selected band as the only row marker.
        theme.SetStylebox("cursor", "Tree", new StyleBoxEmpty());
        theme.SetStylebox("cursor_unfocused", "Tree", new StyleBoxEmpty());

        // Column headers are ink-filled; hover dims to ink-soft rather
        // than inverting.
        theme.SetStylebox("title_button_normal", "Tree", Box(Palette.Ink, padH: 6, padV: 5));
        theme.SetStylebox("title_button_hover", "Tree", Box(Palette.InkSoft, padH: 6, padV: 5));
        theme.SetStylebox("title_button_pressed", "Tree", Box(Palette.Red, padH: 6, padV: 5));
        theme.SetColor("title_button_color", "Tree", Palette.OnInk);
        theme.SetFont("title_button_font", "Tree", Fonts.DisplayBold);
        theme.SetFontSize("title_button_font_size", "Tree", 15);

        theme.SetColor("font_color", "Tree", Palette.Ink);
        theme.SetColor("font_selected_color", "Tree", Palette.Ink);
        theme.SetColor("font_hovered_color", "Tree", Palette.Ink);

        // Faint guide color; guides and relationship lines are off.
        theme.SetColor("guide_color", "Tree", new Color(Palette.Ink, 0.08f));
        // Guides are off, so guide_color only matters if these constants are turned back on.
        theme.SetConstant("draw_guides", "Tree", 0);
        theme.SetConstant("draw_relationship_lines", "Tree", 0);

        // Dense cells: native tree defaults widen every cell far beyond
        // a compact ledger. Tightened once per control type, no
        // per-instance override.
        theme.SetConstant("inner_item_margin_left", "Tree", 4);
        theme.SetConstant("inner_item_margin_right", "Tree", 6);
        theme.SetConstant("v_separation", "Tree", 3);
        theme.SetConstant("h_separation", "Tree", 6);
        theme.SetConstant("item_margin", "Tree", 0);
        theme.SetFontSize("font_size", "Tree", 14);

        // Tab strip: a paper tray behind the tabs, ink fill for the
        // selected tab. Tabs themselves are small-radius pills.
        theme.SetStylebox("panel", "TabContainer", Box(Palette.Paper, padH: 0, padV: 8));
        // Selected tab is ink on ink, so its text uses OnInk below.
        theme.SetStylebox("tab_selected", "TabContainer", Box(Palette.Ink, Palette.Ink, radius: 3, padH: 14, padV: 6));
        theme.SetStylebox("tab_unselected", "TabContainer", Box(Palette.PaperDark, Palette.Ink, radius: 3, padH: 14, padV: 6));
        theme.SetStylebox("tab_hovered", "TabContainer", Box(Palette.Highlight, Palette.Ink, radius: 3, padH: 14, padV: 6));
        theme.SetColor("font_selected_color", "TabContainer", Palette.OnInk);
        theme.SetColor("font_unselected_color", "TabContainer", Palette.Ink);
        theme.SetColor("font_hovered_color", "TabContainer", Palette.Ink);
        theme.SetFont("font", "TabContainer", Fonts.DisplayBold);
        theme.SetFontSize("font_size", "TabContainer", 16);

        // The one bordered/filled card surface; without this box
        // PanelContainer's own default panel stylebox draws nothing at
        // all (panels would be invisible).
        theme.SetStylebox("panel", "PanelContainer", Box(Palette.Card, Palette.Ink, borderW: 2, radius: 4, padH: 12, padV: 10));

        // Dialogs: a paper body, and an ink frame with a hard shadow
        // drawn by the embedded Window itself, its expanded top margin
        // forming the title bar.
        theme.SetStylebox("panel", "AcceptDialog", Box(Palette.Paper, padH: 14, padV: 12));
        // The one box in Build with a shadow: 6px offset ink.
        var dialogChrome = Box(Palette.Ink, Palette.Ink, borderW: 3, radius: 4, padH: 0, padV: 0, shadow: 6);
        // The 34px top expansion matches title_height below, so the title bar sits inside the ink
        // frame; change both together.
        dialogChrome.ExpandMarginTop = 34f;
        dialogChrome.ExpandMarginLeft = 3f;
        dialogChrome.ExpandMarginRight = 3f;
        dialogChrome.ExpandMarginBottom = 3f;
        theme.SetStylebox("embedded_border", "Window", dialogChrome);
        // Focused and unfocused dialogs share one chrome box, so the frame does not change on
        // focus loss.
        theme.SetStylebox("embedded_unfocused_border", "Window", dialogChrome);
        theme.SetColor("title_outline_modulate", "Window", Palette.Ink);
        theme.SetColor("close_color", "Window", Palette.OnInk);
        theme.SetColor("title_color", "Window", Palette.OnInk);
        theme.SetFont("title_font", "Window", Fonts.DisplayBold);
        theme.SetFontSize("title_font_size", "Window", 18);
        theme.SetConstant("title_height", "Window", 34);

        // Scrollbars: a faint rounded track with an ink-soft grabber.
        theme.SetStylebox("scroll", "VScrollBar", Box(new Color(Palette.Ink, 0.06f), radius: 3, padH: 3, padV: 3));
        theme.SetStylebox("grabber", "VScrollBar", Box(Palette.InkSoft, radius: 3, padH: 3, padV: 3));
        theme.SetStylebox("grabber_highlight", "VScrollBar", Box(Palette.Ink, radius: 3, padH: 3, padV: 3));
        theme.SetStylebox("grabber_pressed", "VScrollBar", Box(Palette.Red, radius: 3, padH: 3, padV: 3));
        // The horizontal bar gets only track and grabber; its hover and pressed grabbers fall back
        // to other theme values.
        theme.SetStylebox("scroll", "HScrollBar", Box(new Color(Palette.Ink, 0.06f), radius: 3, padH: 3, padV: 3));
        theme.SetStylebox("grabber", "HScrollBar", Box(Palette.InkSoft, radius: 3, padH: 3, padV: 3));

        // Tooltips: a card-filled, ink-bordered bubble with ink text,
        // instead of Godot's own native tooltip box.
        theme.SetColor("font_color", "TooltipLabel", Palette.Ink);
        theme.SetStylebox("panel", "TooltipPanel", Box(Palette.Card, Palette.Ink, borderW: 2, radius: 3, padH: 8, padV: 6));

        return theme;
    }
}
