/*
 * Draws the lobby's chrome and the two-team banner. Chrome paints a dark header with faint
 * diagonal stripes, a red rule under it and a footer bar. Faces splits its area into away and home
 * halves, each filled with the team's colour, tilted stripes and its logo, and can wash out the
 * loser's half. Set repaints only when a value changes. A click on the backdrop calls Escape, and
 * TapKey injects a key press followed by its release.
 */
using System;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Sala de partidos normales: se definen los partidos — equipos y parques — y se arranca
/// cuando está la gente para jugarlos. Si es la final, ofrece la revancha.
/// </summary>
public partial class FriendlyLobbyScreen : Control
{
    private static readonly Vector2 StageSize = new(1440, 900);
    /// <summary>
    /// The combined list has every Occ entry first, then every Ori entry.
    /// </summary>
    private static readonly string[] Teams16 = AccountArt.Occ.Concat(AccountArt.Ori).ToArray();
    /// <summary>
    /// HourKeys and HourNames are parallel by index, so index 1 pairs "tarde" with "TARDE".
    /// </summary>
    private static readonly string[] HourKeys = { "dia", "tarde", "noche" };
    private static readonly string[] HourNames = { "DÍA", "TARDE", "NOCHE" };
    private static readonly Rect2 FacesR = new(76, 140, 1288, 240);

    private void OnBackdropInput(InputEvent e)
    {
        if (IsClick(e)) Escape();
    }

    internal static void TapKey(Key k)
    {
        // It sends a press and then a release so listeners see a whole tap. Both keycode fields
        // are set so a handler that checks either one matches.
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }

    private sealed partial class Chrome : Control
    {
        /// <summary>
        /// Ignore lets clicks pass through to the controls underneath.
        /// </summary>
        public Chrome() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Notification(int what)
        {
            // The drawing depends on Size, so a resize has to queue a redraw or the bands keep
            // their old width.
            if (what == NotificationResized) QueueRedraw();
        }

        public override void _Draw()
        {
            DrawRect(new Rect2(0, 0, Size.X, 108), Palette.Ink);
            Color stripes = new(1, 1, 1, 0.035f);
            // Each line slants 108 px to the left across the 108 px header, so the loop runs to
            // Size.X + 108 to fill the right corner.
            for (float x = 0; x < Size.X + 108; x += 28.3f) DrawLine(new Vector2(x, 0), new Vector2(x - 108, 108), stripes, 2);
            DrawRect(new Rect2(0, 108, Size.X, 5), Palette.Red);
            DrawRect(new Rect2(0, Size.Y - 64, Size.X, 64), Palette.PaperDark);
            DrawRect(new Rect2(0, Size.Y - 64, Size.X, 3), Palette.Ink);
        }
    }

    /// <summary>Las dos caras dentro del marco: color del equipo con rayas tenues en cada mitad,
    /// logo a cada lado de la línea central gruesa y la mitad del perdedor lavada.</summary>
    private sealed partial class Faces : Control
    {
        private string? _away, _home;
        private int? _loser;

        public Faces() => MouseFilter = MouseFilterEnum.Ignore;

        public void Set(string? away, string? home, int? loser = null)
        {
            // Unchanged input returns early and skips a needless redraw.
            if (away == _away && home == _home && loser == _loser) return;
            (_away, _home, _loser) = (away, home, loser);
            QueueRedraw();
        }

        public override void _Draw()
        {
            float w = Size.X / 2;
            DrawStyleBox(Shadow, new Rect2(new Vector2(5, 5), Size));
            // The logo box ends 150 px left of the centre line. With w = 644 it spans x 284 to
            // 494. A loser of 0 washes the away half and 1 washes the home half.
            Half(new Rect2(0, 0, w, Size.Y), _away, new Rect2(w - 150 - 210, 20, 210, Size.Y - 40), _loser == 0);
            Half(new Rect2(w, 0, w, Size.Y), _home, new Rect2(w + 150, 20, 210, Size.Y - 40), _loser == 1);
            DrawRect(new Rect2(w - 1.5f, 0, 3, Size.Y), Palette.Ink);
            DrawStyleBox(Frame, new Rect2(Vector2.Zero, Size));
        }

        private void Half(Rect2 r, string? team, Rect2 logoBox, bool washed)
        {
            if (team is null || !Art.Teams.TryGetValue(team, out TeamArt? art))
            {
                DrawRect(r, Palette.PaperDark);
                Color dash = new(Palette.Ink, 0.4f);
                // With no team or no art, the half gets a dashed placeholder rectangle inset 30 px
                // inside the logo box.
                Rect2 dz = logoBox.Grow(-30);
                DrawDashedLine(dz.Position, new Vector2(dz.End.X, dz.Position.Y), dash, 2, 6);
                DrawDashedLine(new Vector2(dz.End.X, dz.Position.Y), dz.End, dash, 2, 6);
                DrawDashedLine(dz.End, new Vector2(dz.Position.X, dz.End.Y), dash, 2, 6);
                DrawDashedLine(new Vector2(dz.Position.X, dz.End.Y), dz.Position, dash, 2, 6);
                return;
            }
            DrawRect(r, Color.FromHtml(art.Bleed));
            Color rayon = new(1, 1, 1, 0.07f);
            // tan(25°) is about 0.466, so with h = 240 each band leans about 112 px. The loop
            // starts that far left so the first band still reaches the top-left corner.
            float tilt = Mathf.Tan(Mathf.DegToRad(25));
            float step = 26;
            float h = r.Size.Y;
            for (float x = r.Position.X - h * tilt; x < r.End.X; x += step)
            {
                Vector2[] band =
                {
                    new(Math.Clamp(x, r.Position.X, r.End.X), r.End.Y),
                    new(Math.Clamp(x + 11, r.Position.X, r.End.X), r.End.Y),
                    new(Math.Clamp(x + h * tilt + 11, r.Position.X, r.End.X), r.Position.Y),
                    new(Math.Clamp(x + h * tilt, r.Position.X, r.End.X), r.Position.Y),
                };
                // Bands whose clamped edges collapse to almost nothing are skipped.
                if (band[1].X - band[0].X < 0.5f && band[2].X - band[3].X < 0.5f) continue;
                DrawColoredPolygon(band, rayon);
            }
            if (Art.IsLoaded(Art.LogoPath(team)) && Art.Logo(team) is { } lg)
            {
                Rect2 b = Art.FitRect(lg, logoBox, 0, 0.5f, 0.5f, 200);
                // A tinted copy offset by 4 px is drawn first as the logo's shadow.
                DrawTextureRect(lg, new Rect2(b.Position + new Vector2(4, 4), b.Size), false,
                    new Color(0.11f, 0.14f, 0.25f, 0.30f));
                Art.DrawLogo(this, lg, b);
            }
            // The wash goes on last so it dims the stripes and the logo too.
            if (washed) DrawRect(r, new Color(Palette.Paper, 0.45f));
        }
    }
}
