using System;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>One half of the match screen — club colour on that half, the club's own mark
/// on top of it.
///
/// When the club has a crest on disk it IS the mark, fitted into the panel and anchored at
/// its outer side. With no mark at all the club's abbreviation is set as an oversized
/// wordmark, half off the outer edge.</summary>
/// <remarks>Panels no taller than <see cref="SmallPanel"/> try the club's logo before the
/// crest.</remarks>
public partial class BleedPanel : Control {
    public const float SmallPanel = 150f;

    readonly Team _team;
    readonly bool _anchorRight;
    readonly float _pad;

    public BleedPanel(Team team, bool anchorRight, float pad = .08f) {
        _team = team; _anchorRight = anchorRight; _pad = pad;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
    }

    public override void _Draw() {
        Vector2 size = Size;
        DrawRect(new Rect2(Vector2.Zero, size), Art.Bleed(_team));

        // Small panels prefer the logo and fall back to the crest; taller panels use only the
        // crest.
        Texture2D? mark = size.Y <= SmallPanel
            ? Art.Logo(_team.Abbr) ?? Emblems.For(_team.Abbr)
            : Emblems.For(_team.Abbr);

        if (mark is not null) {
            // Padding scales with height, e.g. a 300 px panel with the default 0.08 gets 24 px.
            float pad = MathF.Round(size.Y * _pad);
            // Horizontal anchor 1 or 0 pushes the mark to the outer side, with vertical centring
            // at 0.5.
            Rect2 r = Art.FitRect(mark, new Rect2(Vector2.Zero, size), pad, _anchorRight ? 1f : 0f, .5f);
            Art.DrawLogo(this, mark, r);
            // A mark replaces the wordmark entirely, so nothing below is drawn.
            return;
        }

        Font f = Fonts.Display;
        // The font is 125% of panel height, so the text is deliberately taller than the panel and
        // clipped by ClipContents.
        int fontSize = (int)(size.Y * 1.25f);
        string text = _team.Abbr;
        Vector2 sz = f.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
        // Half off the outer edge, peeking from behind the canvas.
        float x = _anchorRight ? size.X - sz.X * .82f : -sz.X * .18f;
        // Baseline is 0.36 of font size below the middle, e.g. a 200 px panel at 250 px font puts
        // it at y = 190.
        float y = size.Y / 2 + fontSize * .36f;       // baseline that visually centres caps
        // Secondary, not primary: a club's colours can be the same hue twice and the
        // wordmark would vanish into the panel.
        Color wordmark = Emblems.Secondary(_team) with { A = .92f };
        // Drop shadow offset 5 px and drawn first so the wordmark paints over it.
        DrawString(f, new Vector2(x + 5, y + 5), text, HorizontalAlignment.Left, -1, fontSize,
            new Color(0, 0, 0, .25f));
        DrawString(f, new Vector2(x, y), text, HorizontalAlignment.Left, -1, fontSize, wordmark);
    }
}
