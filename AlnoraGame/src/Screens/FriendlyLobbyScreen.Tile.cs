/*
 * A square lobby tile shows a team logo, a park view with its abbreviation, or, when the
 * abbreviation is null, the home-park wildcard. Set stores the selection, cursor, washed, home and
 * lock state, and it asks for a redraw only when one of them changes. _Draw then paints the
 * shadow, face, logo, labels, home dot, lock chip and cursor ring from those fields, in that
 * order, so later layers cover earlier ones.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class FriendlyLobbyScreen : Control
{
    private sealed partial class Faces : Control
    {
        private static readonly StyleBoxFlat Frame = ThemeFactory.Box(new Color(0, 0, 0, 0), Palette.Ink, 3, 6);
        private static readonly StyleBoxFlat Shadow = ThemeFactory.Box(Palette.Ink, Palette.Ink, 0, 6);
    }

    // Una pastilla cuadrada: el logo del equipo (o el parque) que se elige en la sala.
    private sealed partial class Tile : Control
    {
        private readonly string _abbr;
        private readonly bool _park;
        private bool _sel;
        private bool _cursor;
        private bool _washed;
        private bool _home;
        private string _locked; // "DE …": el equipo que otro jugador ya se llevó

        /// <summary>
        /// The turf flag becomes _park. Stop makes the tile take mouse events itself instead of
        /// letting them pass through.
        /// </summary>
        public Tile(string abbr, bool turf = false)
        {
            _abbr = abbr;
            _park = turf;
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        /// <summary>
        /// The early return skips QueueRedraw when the values are unchanged. The string comparison
        /// is by value, so calling Set every frame with the same state redraws nothing.
        /// </summary>
        public void Set(bool sel, bool cursor, bool washed, bool home, string lockedBy = null)
        {
            if (sel == _sel && cursor == _cursor && washed == _washed && home == _home && lockedBy == _locked) return;
            _sel = sel; _cursor = cursor; _washed = washed; _home = home; _locked = lockedBy;
            QueueRedraw();
        }

        private static readonly StyleBoxFlat Face = ThemeFactory.Box(Palette.Card, new Color(Palette.Ink, 0.35f), 2, 4);
        private static readonly StyleBoxFlat SelFace = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 4);
        private static readonly StyleBoxFlat Shadow = ThemeFactory.Box(Palette.Ink, Palette.Ink, 0, 4);
        private static readonly StyleBoxFlat Ring = ThemeFactory.Box(new Color(0, 0, 0, 0), Palette.Red, 3, 6);

        public override void _Draw()
        {
            var full = new Rect2(Vector2.Zero, Size);
            // A selected face moves up 3 px, and its shadow is placed at +4,+4 from the moved
            // face. That leaves the shadow showing 4 px right and 1 px below the tile's resting
            // spot.
            Vector2 lift = _sel ? new Vector2(0, -3) : Vector2.Zero;
            var face = new Rect2(full.Position + lift, full.Size);
            if (_sel) DrawStyleBox(Shadow, new Rect2(face.Position + new Vector2(4, 4), face.Size));
            // The team's Bleed colour fills a selected team tile only if the abbreviation is in
            // Art.Teams. Grow(-1) insets the fill so the ink border drawn next covers its edge.
            if (_sel && !_park && _abbr != null && Art.Teams.ContainsKey(_abbr))
            {
                DrawRect(face.Grow(-1), Color.FromHtml(Art.Teams[_abbr].Bleed));
                DrawStyleBox(ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Ink, 3, 4), face);
            }
            else
                DrawStyleBox(_sel ? SelFace : Face, face);
            // Washed or locked wins over everything: a locked tile under the cursor still draws at
            // 0.35. Otherwise a selected or cursor tile is 1, an idle park tile is 0.75 and an
            // idle team tile is 0.9.
            float alpha = _washed || _locked != null ? 0.35f : _sel || _cursor ? 1f : (_park ? 0.75f : 0.9f);
            Font mono = Fonts.MonoSemi;
            if (_abbr == null)
            {
                // La casa: sin logo, la palabra entera — es la wildcard, no un equipo.
                DrawString(Fonts.Spaced(Fonts.DisplayBold, 1), new Vector2(face.Position.X + 14, face.Position.Y + face.Size.Y / 2 + 6),
                    "CASA DEL LOCAL · el parque del equipo local", HorizontalAlignment.Left, face.Size.X - 28, 16, modulate: new Color(Palette.Ink, alpha));
            }
            else
            {
                // A park logo box leaves 22 px of height (4 above, 18 below) so the abbreviation
                // can fit near the bottom. A team logo box is inset 8 px on every side.
                var logoBox = _park ? new Rect2(face.Position + new Vector2(6, 4), new Vector2(face.Size.X - 12, face.Size.Y - 22)) : face.Grow(-8);
                // The logo is drawn only if its texture is already loaded; otherwise this pass
                // shows no logo.
                if (Art.IsLoaded(Art.LogoPath(_abbr)))
                {
                    var tex = Art.Logo(_abbr);
                    if (tex != null) Art.DrawLogo(this, tex, Art.FitRect(tex, logoBox, 0, 0.5f, 0.5f, _park ? 34 : 56), new Color(1, 1, 1, alpha));
                }
                if (_park)
                {
                    // The measured width centres the label. For example, a 30 px label on a 100 px
                    // face starts 35 px in.
                    Vector2 ext = mono.GetStringSize(_abbr, HorizontalAlignment.Left, -1, 11);
                    DrawString(mono, new Vector2(face.Position.X + (face.Size.X - ext.X) / 2, face.End.Y - 6),
                        _abbr, HorizontalAlignment.Left, -1, 11, modulate: new Color(Palette.Ink, alpha));
                }
                if (_home) DrawCircle(face.Position + new Vector2(face.Size.X - 9, 9), 4.5f, Palette.Red);
                if (_locked != null)
                {
                    string txt = "DE " + _locked.ToUpperInvariant();
                    Font chipFont = Fonts.Spaced(Fonts.DisplayBold, 1);
                    // The chip is as wide as the text plus 5 px on each side, and the text width
                    // is capped at the face width minus 12. It is 16 px tall, with its top 20 px
                    // above the face's bottom edge.
                    Vector2 ts = chipFont.GetStringSize(txt, HorizontalAlignment.Left, face.Size.X - 12, 11);
                    var chip = new Rect2(face.Position.X + (face.Size.X - ts.X) / 2 - 5, face.End.Y - 20, ts.X + 10, 16);
                    DrawRect(chip, Palette.Ink);
                    DrawString(chipFont, new Vector2(chip.Position.X + 5, chip.End.Y - 4), txt,
                        HorizontalAlignment.Left, face.Size.X - 12, 11, Palette.Paper);
                }
            }
            // The cursor ring is drawn last and 3 px outside the face, so it lies over the shadow,
            // the fill and the chip.
            if (_cursor) DrawStyleBox(Ring, face.Grow(3));
        }
    }
}
