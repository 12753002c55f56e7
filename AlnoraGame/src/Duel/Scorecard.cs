using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;
using Pos = QualeNix.Models.Position;

namespace Alnora.Game.Duel;

/// <summary>La tarjeta del duelo: bate y lanzador con su retrato, sus tres diales y su línea de
/// hoy, y entre ambos el partido. Fiel a la maqueta "Alnora Game.html", ámbar.</summary>
public partial class Scorecard : Control
{
    public const float W = 410, H = 432;
    public const float CW = 340, CH = 194;   // compacta, anclada sobre el campo
    private const float RowB = 34, RowP = 262, Pad = 12, PicH = 84;
    private static readonly string[] BatL = { "CON", "POD", "VEL" }, PitL = { "CTL", "VEL", "MOV" };
    private static readonly string[] BatH = { "contacto", "poder", "velocidad" },
                                    PitH = { "control", "velocidad_lanz", "resistencia" };
    private static readonly Vector2[] Dia = new Vector2[5], Path = new Vector2[5];
    const float CBatY = 30, CPitY = 104, CFatY = 146;
    private readonly Portrait _batPic, _pitPic;
    private readonly bool _compact;
    private readonly float[] _dialCy = new float[2];   // y actual de cada fila de diales
    private float _dialStep = 54f;                      // separación que ha acabado usando
    private Team _batT, _pitT;
    private string _batNum = "", _batName = "", _batRole = "", _batSeason = "";
    private string _pitNum = "", _pitName = "", _pitRole = "", _pitSeason = "", _pitCount = "";
    private string _head = "ANOTACIÓN · EL DUELO", _headR = "", _h2h = "", _turn = "";
    private readonly int[] _batDials = new int[3], _pitDials = new int[3];
    private readonly List<(string Label, int Bases)> _today = new();
    private float _fatigue;
    private readonly float[] _dialX = new float[2];   // origen del primer dial de cada fila
    private string _pitLine = "", _h2hC = "";         // el duelo al fondo de la compacta

    private static int D(double v) => RatingMath.Display(v);

    public Scorecard(Team batT, Player bat, Team pitT, Player pit, bool compact = false)
    {
        // Pass lets the control show dial tooltips while still handing mouse events on to the
        // controls underneath.
        MouseFilter = MouseFilterEnum.Pass;
        _compact = compact;
        CustomMinimumSize = compact ? new Vector2(CW, CH) : new Vector2(W, H);
        // The compact card returns before creating portraits, so _batPic and _pitPic stay null and
        // the setters must check for null before using them.
        if (compact) { _head = "ANOTACIÓN"; return; }   // sin cabecera "el duelo": estamos dentro
        _batPic = new Portrait(batT, bat.Id, true, 79f);
        _pitPic = new Portrait(pitT, pit.Id, true, 79f);
        AddChild(_batPic);
        AddChild(_pitPic);
    }

    public void SetHeader(Team off, Team def)
        { _headR = (off.Nickname + " vs " + def.Nickname).ToUpperInvariant(); QueueRedraw(); }

    /// <summary>vsHand es la mano del lanzador: contacto y poder se leen contra ella.</summary>
    public void SetBatter(Player p, Team t, IReadOnlyList<(string, int)> today, string season,
                          Hand vsHand = Hand.R)
    {
        // This compares against the previous _batName, before it is overwritten below. The
        // portrait is reloaded only when the team or the displayed name changes, not on every
        // update.
        bool changed = _batT != t || _batName != p.ShortName.ToUpperInvariant();
        _batT = t;
        if (changed && _batPic != null)
        { _batPic.Apply(t, p.Id); PlacePic(_batPic, RowB); }
        _batNum  = p.JerseyNumber > 0 ? p.JerseyNumber.ToString() : "—";
        _batName = p.ShortName.ToUpperInvariant();
        _batRole = ("AL BATE · " + PosName(p.Position)).ToUpperInvariant();
        _batDials[0] = D(p.Bat.ContactVs(vsHand));
        _batDials[1] = D(p.Bat.PowerVs(vsHand));
        _batDials[2] = D(p.Bat.Speed);
        _today.Clear();
        _today.AddRange(today);
        _batSeason = season;
        // The turn shown is the next plate appearance: with 2 entries for today, it reads "3.º".
        _turn = (today.Count + 1) + ".º";
        QueueRedraw();
    }

    public void SetPitcher(Player p, Team t, double ctl, double vel,
                           double fatigue, int pitches, string season)
    {
        // Same rule as the batter: this compares the old name, so the portrait is reloaded only
        // when the pitcher or team actually changes.
        bool changed = _pitT != t || _pitName != p.ShortName.ToUpperInvariant();
        _pitT = t;
        if (changed && _pitPic != null)
        { _pitPic.Apply(t, p.Id); PlacePic(_pitPic, RowP); }
        _pitNum  = p.JerseyNumber > 0 ? p.JerseyNumber.ToString() : "—";
        _pitName = p.ShortName.ToUpperInvariant();
        _pitRole = "LANZA · " + (p.Throws == Hand.L ? "ZURDO" : "DERECHO");
        _pitLine = _pitName + " #" + _pitNum;
        // A player without pitching ratings falls back to default ratings, so the MOV dial still
        // gets a value.
        var pr = p.Pitch ?? new PitchingRatings();
        _pitDials[0] = D(ctl);
        _pitDials[1] = D(vel);
        _pitDials[2] = D(pr.Movement);   // MOV: el movimiento del lanzador
        // Fatigue arrives on a 0–100 scale and is clamped to 0–1. For example, 65 becomes 0.65,
        // which fills 104 of the 160 px bar in gold. Values above 100 fill the whole bar.
        _fatigue = (float)Math.Clamp(fatigue / 100.0, 0, 1);
        _pitCount = "LANZ. " + pitches;
        _pitSeason = season;
        QueueRedraw();
    }

    public void SetMatchup(string h2h) { _h2h = h2h; _h2hC = "HOY VS ÉL " + h2h; QueueRedraw(); }

    public static string PosName(Position p) => p switch
    {
        Pos.P => "Lanzador", Pos.C => "Receptor",
        Pos.B1 => "Primera base", Pos.B2 => "Segunda base", Pos.B3 => "Tercera base",
        Pos.SS => "Campo corto",
        Pos.LF => "Jardín izquierdo", Pos.CF => "Jardín central", Pos.RF => "Jardín derecho",
        _ => "Designado",
    };

    /// <summary>Centra el retrato en su columna, apoyado en el pie de la fila.</summary>
    private static void PlacePic(Portrait pic, float y)
    {
        var ps = pic.CustomMinimumSize;
        // The column is at least 60 px wide. For a 54×79 portrait, x = 12 + (60 − 54)/2 = 15, and
        // y = row + 84 − 79 − 2.5, so the portrait sits on the row's bottom edge.
        var colW = Math.Max(60f, ps.X + 6f);
        pic.Size = ps;
        pic.Position = new Vector2(Pad + (colW - ps.X) / 2f, y + PicH - ps.Y - 2.5f);
    }

    // ---- dibujo ----------------------------------------------------------------------------------

    public override void _Draw()
    {
        // The compact card draws its own, smaller layout, and the full layout below never runs for
        // it.
        if (_compact) { DrawCompact(); return; }   // la maqueta de CUT-19: una tarjeta, no todas

        var mono = Fonts.Mono; var semi = Fonts.MonoSemi; var display = Fonts.Display;
        // Papel recortado: sombra dura, marco y papel rayado.
        DrawRect(new Rect2(4, 4, W, H), DuelArt.Ink);
        DrawRect(new Rect2(0, 0, W, H), DuelArt.Ink);
        DrawRect(new Rect2(3, 3, W - 6, H - 6), DuelArt.Cream);
        for (float y = 48; y < H - 4; y += 24)
            DrawLine(new Vector2(3, y), new Vector2(W - 3, y), new Color(DuelArt.Soft, 0.12f), 1f);
        // Pestaña oscura con el rótulo en crema.
        DrawRect(new Rect2(3, 3, W - 6, 22), DuelArt.Ink);
        DrawString(mono, new Vector2(Pad, 19), _head, fontSize: 11, modulate: DuelArt.Cream);
        // Right-aligned in a 193 px box starting at x 205, so the text ends at 398, which is W −
        // Pad.
        DrawString(mono, new Vector2(205, 19), _headR, HorizontalAlignment.Right, 193, 11, DuelArt.Cream);

        Row(RowB, _batT, _batPic, _batNum, _batRole, _batName, _batDials, BatL);

        // Fila del día: los turnos de hoy y, al final, el que se está jugando.
        float y2 = 170, bx = 44;
        DrawString(semi, new Vector2(Pad, y2 + 25), "HOY", fontSize: 10, modulate: DuelArt.Soft);
        // At most 5 past appearances fit. The boxes step by 44 from x 44, so the box for the
        // current turn lands at x 264 at the latest.
        for (int i = 0; i < _today.Count && i < 5; i++)
        {
            AbBox(new Rect2(bx, y2 + 2, 38, 38), _today[i].Label, _today[i].Bases, false);
            bx += 44;
        }
        // The current plate appearance is always drawn last, even when today is empty.
        AbBox(new Rect2(bx, y2 + 2, 38, 38), "", 0, true);
        DrawString(mono, new Vector2(205, y2 + 25), _batSeason, HorizontalAlignment.Right, 193, 11, DuelArt.Soft);

        float rule = y2 + 50f;
        DrawLine(new Vector2(Pad, rule), new Vector2(W - Pad, rule), DuelArt.Ink, 2f);
        DrawLine(new Vector2(Pad, rule + 32), new Vector2(W - Pad, rule + 32), DuelArt.Ink, 2f);
        DrawString(mono, new Vector2(Pad, rule + 21), "Hoy vs él", fontSize: 11, modulate: DuelArt.Soft);
        DrawString(semi, new Vector2(90, rule + 21), _h2h, fontSize: 11, modulate: DuelArt.Ink);
        DrawString(display, new Vector2(165f, rule + 24), "VS", HorizontalAlignment.Center, 80, 20, DuelArt.Red);
        DrawString(mono, new Vector2(205, rule + 21), "Turno", HorizontalAlignment.Right, 155, 11, DuelArt.Soft);
        // Right-aligned in a box 34 px wide, so the turn number ends at the inner margin, W − Pad.
        DrawString(semi, new Vector2(W - Pad - 34, rule + 21), _turn, HorizontalAlignment.Right, 34, 11, DuelArt.Ink);

        Row(RowP, _pitT, _pitPic, _pitNum, _pitRole, _pitName, _pitDials, PitL);

        // Fatiga: bajo los diales del lanzador, la tira con su cuenta de lanzamientos.
        float fy = H - 30f;
        DrawString(semi, new Vector2(Pad, fy + 12), _pitCount, fontSize: 11, modulate: DuelArt.Soft);
        var fbar = new Rect2(Pad + 76, fy + 3, 160, 10);
        DrawRect(fbar, DuelArt.Paper);
        float fw = fbar.Size.X * _fatigue;
        // Colour bands: green below 0.5, gold below 0.8, red from 0.8 up. Nothing is filled at
        // zero fatigue.
        if (fw > 0) DrawRect(new Rect2(fbar.Position, new Vector2(fw, fbar.Size.Y)),
            _fatigue < .5f ? Palette.Green : _fatigue < .8f ? DuelArt.Gold : DuelArt.Red);
        // The outline is drawn after the fill so the fill never covers the border.
        DrawRect(fbar, DuelArt.Ink, false, 1.5f);
        DrawString(mono, new Vector2(fbar.End.X + 5, fy + 12), _pitSeason, HorizontalAlignment.Right, 145, 11, DuelArt.Soft);
    }

    /// <summary>Los diales enseñan su regla al pasar el cursor. Se resuelve por posición dentro
    /// de la horquilla de cada fila, con la geometría del último dibujo.</summary>
    public override string _GetTooltip(Vector2 at)
    {
        for (int row = 0; row < 2; row++)
        {
            // Dial rows are hit-tested with the geometry recorded by the last draw. Before the
            // first draw, every centre is 0.
            var cy = _dialCy[row];
            // A dial responds within 20 px above or below its row centre, and within half a step
            // on either side of its own centre.
            if (Math.Abs(at.Y - cy) > 20f) continue;
            for (int i = 0; i < 3; i++)
                if (Math.Abs(at.X - (_dialX[row] + i * _dialStep)) <= _dialStep / 2f)
                    return Help.Tip(row == 0 ? BatH[i] : PitH[i]);
        }
        if (_compact)   // la barra de cansancio de la compacta (su geometría)
        {
            // This band (y 142–159, x from 218) surrounds the compact bar drawn at CFatY = 146, 9
            // px tall. Any change to that bar must be mirrored here.
            if (at.Y >= 142 && at.Y <= 159 && at.X >= 218) return Help.Tip("cansancio");
            return "";
        }
        float fy = H - 30f;
        // This matches the full card's bar: from Pad to Pad + 76 + 160, and 16 px down from fy.
        return (at.Y >= fy && at.Y <= fy + 16 && at.X >= Pad && at.X <= Pad + 76 + 160)
            ? Help.Tip("cansancio") : "";
    }

    /// <summary>
    /// La maqueta de CUT-19: UNA tarjeta compacta anclada en la cabecera del campo — cabecera,
    /// AL BATE con sus diales y hoy a la derecha, regla y LANZA con los suyos y su cansancio. 340×194.
    /// </summary>
    private void DrawCompact()
    {
        var mono = Fonts.Mono; var semi = Fonts.MonoSemi; var display = Fonts.Display;
        DrawRect(new Rect2(4, 4, CW, CH), DuelArt.Ink);
        DrawRect(new Rect2(0, 0, CW, CH), DuelArt.Ink);
        DrawRect(new Rect2(3, 3, CW - 6, CH - 6), DuelArt.Cream);
        DrawRect(new Rect2(3, 3, CW - 6, 22), DuelArt.Ink);
        // The red block covers the left 112 px of the dark tab, behind the title.
        DrawRect(new Rect2(3, 3, 112, 22), DuelArt.Red);   // cabecera rota por roja: la maqueta
        DrawString(Fonts.DisplayBold, new Vector2(Pad, 20), _head, fontSize: 14, modulate: DuelArt.Cream);
        DrawString(mono, new Vector2(170, 19), _h2hC, HorizontalAlignment.Right, 158, 11, DuelArt.Cream);

        if (_batT != null)
        {
            var bc = DuelArt.Readable(DuelArt.TeamColor(_batT));
            DrawString(semi, new Vector2(Pad, 42), "AL BATE", fontSize: 9, modulate: DuelArt.Soft);
            CDials(0, 64, _batDials, BatL, bc);
            float bx = 150;
            DrawString(semi, new Vector2(bx, 42), "HOY", fontSize: 9, modulate: DuelArt.Soft);
            // Only 4 past appearances fit here. With 34 px steps from x 150, the current box
            // starts at 286 at the latest and ends at 320, inside the 328 px inner edge.
            for (int i = 0; i < _today.Count && i < 4; i++)
            {
                AbBox(new Rect2(bx, 48, 30, 30), _today[i].Label, _today[i].Bases, false);
                bx += 34;
            }
            AbBox(new Rect2(bx, 48, 30, 30), "", 0, true);   // el ahora, en rojo: aquí se definirá
            DrawString(mono, new Vector2(150, 94), _batSeason, HorizontalAlignment.Left, 178, 10, DuelArt.Soft);
        }
        DrawLine(new Vector2(Pad, 98), new Vector2(CW - Pad, 98), DuelArt.Ink, 2f);
        if (_pitT != null)
        {
            var pc = DuelArt.Readable(DuelArt.TeamColor(_pitT));
            DrawString(semi, new Vector2(Pad, 112), _pitRole, fontSize: 9, modulate: DuelArt.Soft);
            DrawString(display, new Vector2(Pad, 132), _pitLine, HorizontalAlignment.Left, 316, 18, DuelArt.Ink);
            CDials(1, 160, _pitDials, PitL, pc);
            DrawString(semi, new Vector2(150, 154), _pitCount, fontSize: 10, modulate: DuelArt.Soft);
            var fbar = new Rect2(218, CFatY, 110, 9);
            DrawRect(fbar, DuelArt.Paper);
            float fw = fbar.Size.X * _fatigue;
            if (fw > 0) DrawRect(new Rect2(fbar.Position, new Vector2(fw, 9)),
                _fatigue < .5f ? Palette.Green : _fatigue < .8f ? DuelArt.Gold : DuelArt.Red);
            DrawRect(fbar, DuelArt.Ink, false, 1.5f);
            DrawString(mono, new Vector2(150, 174), _pitSeason, HorizontalAlignment.Left, 178, 10, DuelArt.Soft);
        }
    }

    /// <summary>Tres aros de radio 13: la cifra dentro, su sigla debajo.</summary>
    private void CDials(int row, float cy, int[] dials, string[] labels, Color tc)
    {
        const float x0 = 28;     // los tres juntos, a la izquierda
        // Records the positions the tooltip reads later. The step here must stay equal to the 40
        // px spacing used in the loop.
        _dialX[row] = x0; _dialCy[row] = cy; _dialStep = 40;
        for (int i = 0; i < 3; i++)
        {
            var c = new Vector2(x0 + i * 40, cy);
            DrawArc(c, 13f, 0, Mathf.Tau, 32, DuelArt.PaperDark, 4f);
            // Ratings are shown on a 0–20 scale. For example, 15 gives 0.75, an arc of three
            // quarters of a turn starting at the top. Values outside the range are clamped for the
            // arc but printed as they are.
            var f = Math.Clamp(dials[i], 0, 20) / 20f;
            // Starting at −π/2 puts the start of the arc at twelve o'clock. A zero rating draws no
            // arc.
            if (f > 0) DrawArc(c, 13f, -Mathf.Pi / 2f, -Mathf.Pi / 2f + Mathf.Tau * f, 32, tc, 4f);
            DrawString(Fonts.Display, new Vector2(c.X - 16, c.Y + 5), dials[i].ToString(),
                       HorizontalAlignment.Center, 32, 13, DuelArt.Ink);
            DrawString(Fonts.MonoSemi, new Vector2(c.X - 18, c.Y + 26), labels[i],
                       HorizontalAlignment.Center, 36, 8, DuelArt.Soft);
        }
    }

    /// <summary>Una casilla de turno: el rombo, el recorrido hasta las bases alcanzadas y su
    /// anotación; la del turno en juego, discontinua en rojo.</summary>
    private void AbBox(Rect2 r, string label, int bases, bool now)
    {
        DrawRect(r, now ? new Color(DuelArt.Red, 0.06f) : DuelArt.Cream);
        // The current turn gets only the tinted fill and the dashed border: no diamond and no
        // label.
        if (now) { DashedRect(r, DuelArt.Red); return; }
        DrawRect(r, DuelArt.Ink, false, 2f);
        var c = r.GetCenter(); float s = r.Size.X * 0.35f;
        // The corners run bottom (home), right (first), top (second), left (third), and then back
        // to home, so the first bases + 1 points trace the runner's path.
        Dia[0] = c + new Vector2(0, s); Dia[1] = c + new Vector2(s, 0);
        Dia[2] = c + new Vector2(0, -s); Dia[3] = c + new Vector2(-s, 0);
        Dia[4] = Dia[0];
        // Only a four-base result shades the whole diamond.
        if (bases == 4) DrawColoredPolygon(new[] { Dia[0], Dia[1], Dia[2], Dia[3] }, new Color(DuelArt.Red, 0.25f));
        DrawPolyline(Dia, new Color(DuelArt.Ink, 0.3f), 1.2f, true);
        if (bases > 0)
        {
            // Copies home plus one point per base reached, for bases 1 to 4. For example, bases =
            // 2 draws home → first → second.
            for (int i = 0; i <= bases; i++) Path[i] = Dia[i];
            DrawPolyline(Path[..(bases + 1)], DuelArt.Red, 2.5f, true);
            // Once a path is drawn, the label moves to the lower-right corner so it doesn't cover
            // the path. Without a path, it is centred larger in the middle.
            DrawString(Fonts.Display, new Vector2(r.End.X - 14, r.End.Y - 3), label,
                       HorizontalAlignment.Center, Pad, 11, DuelArt.Ink);
        }
        else DrawString(Fonts.Display, new Vector2(r.Position.X, c.Y + 6), label,
                        HorizontalAlignment.Center, r.Size.X, 15, DuelArt.Ink);
    }

    /// <summary>Contorno discontinuo.</summary>
    private void DashedRect(Rect2 r, Color c)
    {
        const float d = 7f;
        // Draws 4 px dashes every 7 px, leaving 3 px gaps. Each dash is cut off at the rectangle's
        // edge so none goes past the corner.
        for (float x = r.Position.X; x < r.End.X; x += d)
        { float e = Math.Min(x + 4f, r.End.X);
          DrawLine(new Vector2(x, r.Position.Y), new Vector2(e, r.Position.Y), c, 2f);
          DrawLine(new Vector2(x, r.End.Y), new Vector2(e, r.End.Y), c, 2f); }
        for (float y = r.Position.Y; y < r.End.Y; y += d)
        { float e = Math.Min(y + 4f, r.End.Y);
          DrawLine(new Vector2(r.Position.X, y), new Vector2(r.Position.X, e), c, 2f);
          DrawLine(new Vector2(r.End.X, y), new Vector2(r.End.X, e), c, 2f); }
    }
}
