/*
 * Builds a bronze hall-of-fame plaque widget for one inducted player. The constructor lays out a
 * fixed tree of labels, six crest slots, a face and four text lines, all sized by one scale
 * factor; Set later fills them from a Career, the entry and an optional best stat rank. The public
 * static helpers turn plaque data into the text for the career span, numbers, awards and rank
 * lines, and need no widget instance. _Draw paints the horizontal rules and the scarlet stroke
 * using the same 36- and 32-unit sizes as the constructor, so both must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Screens;

namespace Alnora.Game.Ui;

/// <summary>
/// Placa de bronce del Salón de la Fama: franja arriba, nombre en mayúsculas
/// (nombre y apellidos por separado), posición + años, escudos de sus equipos,
/// la cara del jugador, cuatro líneas de ficha y un trazo escarlata a la izquierda.
/// Las líneas de renglón y el trazo se dibujan en _Draw.
/// </summary>
public partial class Plaque : PanelContainer
{
    /// <summary>
    /// Kept so _Draw can recompute the band and cell heights in pixels after construction.
    /// </summary>
    readonly float _s;
    readonly Label _band, _first, _last, _pos;
    readonly LedgerFace _face;
    readonly HBoxContainer _teams;
    readonly TextureRect[] _logos;
    readonly Label[] _lines = new Label[4];

    public int PlayerId { get; private set; }

    /// <summary>
    /// Builds the empty plaque at <paramref name="scale"/> (1 = 360 wide); Set fills it. The band is
    /// 36 units tall and each of the four lines one 32-unit cell, so the text sits on the rules
    /// _Draw paints.
    /// </summary>
    public Plaque(float scale = 1f)
    {
        _s = scale;
        // Rounds a design size times the scale to whole pixels; at scale 0.75 a size of 13 gives
        // 9.75, rounded to 10.
        int S(float v) => (int)MathF.Round(v * _s);
        CustomMinimumSize = new Vector2(S(360), 0);
        AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 0, 0, 3));
        var v = UiKit.VBox(0);
        v.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(v);

        var band = new PanelContainer { CustomMinimumSize = new Vector2(0, S(36)), MouseFilter = MouseFilterEnum.Ignore };
        band.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, S(14), 0));
        _band = UiKit.Label("", S(13), Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2));
        band.AddChild(_band);
        v.AddChild(band);

        // Name, position and crests to the right of the scarlet stroke; the face beside them.
        var head = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The 44-unit left margin keeps the text clear of the stroke that _Draw paints at 30
        // units.
        head.AddThemeConstantOverride("margin_left", S(44));
        head.AddThemeConstantOverride("margin_right", S(12));
        head.AddThemeConstantOverride("margin_top", S(10));
        // Negative spacing pulls the first and last name labels closer together.
        var who = UiKit.VBox(-S(4));
        _first = UiKit.Label("", S(20), Palette.InkSoft, Fonts.DisplayBold);
        _last = UiKit.Label("", S(34), Palette.Ink, Fonts.Display);
        _last.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _last.CustomMinimumSize = new Vector2(S(20), 0);
        _pos = UiKit.Label("", S(13), Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1));
        _teams = UiKit.HBox(S(4));
        // The six crest slots are fixed here; Set hides the unused ones, so only a player's first
        // six teams can show.
        _logos = new TextureRect[6];
        for (int k = 0; k < _logos.Length; k++)
        {
            _logos[k] = Art.Picture(null, S(26), S(26));
            _teams.AddChild(Ledger.Link(_logos[k]));
        }
        who.AddChild(_first);
        who.AddChild(_last);
        who.AddChild(_pos);
        who.AddChild(UiKit.Spacer(false, false, S(6)));
        who.AddChild(_teams);
        _face = new LedgerFace(S(120)) { SizeFlagsVertical = SizeFlags.ShrinkEnd };
        head.AddChild(UiKit.HBox(S(10), UiKit.Expand(who), _face));
        v.AddChild(head);

        var lines = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        lines.AddThemeConstantOverride("margin_left", S(44));
        lines.AddThemeConstantOverride("margin_right", S(12));
        lines.AddThemeConstantOverride("margin_bottom", S(6));
        var col = UiKit.VBox(0);
        for (int i = 0; i < _lines.Length; i++)
        {
            _lines[i] = UiKit.Label("", S(14), Palette.Ink, i == 0 ? Fonts.BodyBold : Fonts.Body);
            // The 32-unit minimum height equals the cell step in _Draw, which places one rule
            // under each line.
            _lines[i].CustomMinimumSize = new Vector2(S(20), S(32));
            _lines[i].TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            col.AddChild(_lines[i]);
        }
        lines.AddChild(col);
        v.AddChild(lines);
        // The rule positions depend on Size, so any resize must repaint them.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        float ch = 32 * _s, top = 36 * _s;
        // The first rule sits one cell below the band, minus one pixel; at scale 1 rules fall at
        // 67, 99, 131 and so on, stopping before the 3-pixel bottom edge.
        for (float by = top + ch - 1; by < Size.Y - 3; by += ch)
            DrawRect(new Rect2(3, by, Size.X - 6, 1), Ledger.RuleInk);
        // The width never drops below 1.5 pixels, so the stroke stays visible at small scales.
        DrawRect(new Rect2(30 * _s, top, Math.Max(1.5f, 2 * _s), Size.Y - top - 3), Palette.Red);
    }

    public void Set(Career c, HallOfFameEntry e, StatRank best)
    {
        PlayerId = e.PlayerId;
        var pl = e.Plaque;
        // pe stays null when the player is no longer in the league's Players; the names then come
        // from the plaque's stored name.
        c.League.Players.TryGetValue(e.PlayerId, out var pe); // cobertura editable; el vivo si lo hay
        _band.Text = $"SALÓN DE LA FAMA · CLASE {e.ClassSeason} SN";
        // Without a live player, the first name is the text before the first space and the last
        // name is everything after it; "Ana María Ruiz" gives "Ana" and "María Ruiz". A one-word
        // name leaves the last name empty.
        string first = pe?.FirstName ?? pl.Name.Split(' ')[0];
        string last = pe?.LastName ?? (pl.Name.Contains(' ') ? pl.Name[(pl.Name.IndexOf(' ') + 1)..] : "");
        _first.Text = first.ToUpperInvariant();
        _last.Text = last.ToUpperInvariant();
        _pos.Text = $"{PositionInfo.Abbr(pl.Position)} · {SpanOf(pl)}";
        for (int k = 0; k < _logos.Length; k++)
        {
            bool has = k < pl.Teams.Count;
            _logos[k].Visible = has;
            if (has) Ledger.SetLogo(_logos[k], c.League.Team(pl.Teams[k].TeamId).Abbr);
        }
        // The uniform comes from the plaque first, then the live player, then the first listed
        // team, and the user's team only when the plaque lists no teams.
        int uImg = pl.UniformTeamId ?? pe?.UniformTeamId ?? (pl.Teams.Count > 0 ? pl.Teams[0].TeamId : c.State.UserTeamId);
        _face.Set(c.League.Team(uImg), e.PlayerId);
        _lines[0].Text = NumbersLine(pl);
        _lines[1].Text = AwardsLine(pl);
        // With no best rank, this line shows the season count instead.
        _lines[2].Text = best is null ? $"{pl.Seasons} temporadas en la Serie Nacional" : RankLine(best);
        _lines[3].Text = $"Valor de carrera: {Signed(pl.CareerValue)} carreras sobre el promedio";
    }

    /// <summary>
    /// The "0" format rounds to a whole number, so 12.4 gives "+12" and -3.6 gives "-4".
    /// </summary>
    public static string Signed(double v) => v < 0 ? $"{v:0}" : $"+{v:0}";

    public static string SpanOf(HallOfFamePlaque pl)
    {
        // Starts from the stored debut and retirement seasons, then widens the range to cover
        // every team stint's first and last season.
        int? a = pl.DebutSeason, b = pl.RetiredSeason;
        foreach (var t in pl.Teams)
        {
            if (a == null || t.FirstSeason < a) a = t.FirstSeason;
            if (b == null || t.LastSeason > b) b = t.LastSeason;
        }
        return a is null ? "" : a == b ? $"{a} SN" : $"{a}–{b} SN";
    }

    public static string NumbersLine(HallOfFamePlaque pl)
    {
        // Returns the value of the first entry with that label, or an empty string, so missing
        // stats are left out rather than shown blank.
        string N(string label) => pl.Numbers.FirstOrDefault(l => l.Label == label)?.Value ?? "";
        var parts = new List<string>();
        if (pl.Position == QualeNix.Models.Position.P)
        {
            string w = N("G-P"); if (w.Length > 0) parts.Add(w);
            string era = N("PCL"); if (era.Length > 0) parts.Add($"{era} PCL");
            string k = N("K"); if (k.Length > 0) parts.Add($"{k} K");
            // Saves appear only when the value parses as an integer of at least 50.
            string sv = N("SV"); if (sv.Length > 0 && sv != "0" && int.TryParse(sv, out var n) && n >= 50) parts.Add($"{sv} JS");
        }
        else
        {
            string avg = N("AVG"); if (avg.Length > 0) parts.Add(avg);
            string hr = N("HR"); if (hr.Length > 0) parts.Add($"{hr} HR");
            string h = N("H"); if (h.Length > 0) parts.Add($"{h} H");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>Premios del plaque: "3× JMV · 5 Bates de Plata · Novato del Año".</summary>
    public static string AwardsLine(HallOfFamePlaque pl)
    {
        // Drops the count for a single award: X(1, "JMV") gives "JMV" and X(3, "JMV") gives "3×
        // JMV".
        string X(int q, string one) => q <= 1 ? one : $"{q}× {one}";
        int Get(string v) => pl.Awards.TryGetValue(v, out var n) ? n : 0;
        var list = new List<string>();
        int jmv = Get("Jugador Más Valioso");
        if (jmv > 0) list.Add(X(jmv, "JMV"));
        int mv = Get("Mejor Lanzador");
        if (mv > 0) list.Add(X(mv, "Mejor Lanzador"));
        int rel = Get("Relevista del Año");
        if (rel > 0) list.Add(X(rel, "Relevista del Año"));
        if (pl.Titles > 0) list.Add($"{pl.Titles} título{(pl.Titles == 1 ? "" : "s")}");
        int silver = 0, leaders = 0;
        // A second pass over every award: keys starting with "Bate de Plata" add to silver, and
        // any key other than the four named awards counts as a league-leader title.
        foreach (var (raw, note) in pl.Awards)
        {
            string a = raw;
            int q = note;
            if (a.StartsWith("Bate de Plata", StringComparison.Ordinal)) silver += q;
            else if (a != "Jugador Más Valioso" && a != "Mejor Lanzador" && a != "Relevista del Año" && a != "Novato del Año")
                leaders += q;
        }
        if (silver > 0) list.Add(silver == 1 ? "1 Bate de Plata" : $"{silver} Bates de Plata");
        if (Get("Novato del Año") > 0) list.Add("Novato del Año");
        // Leader titles are added only while fewer than three entries exist.
        if (leaders > 0 && list.Count < 3) list.Add(leaders == 1 ? "1 título de líder" : $"{leaders} títulos de líder");
        // Only the first three entries show, in build order. For example, 2 MVPs, 1 title, 4
        // silver bats and rookie of the year give "2× JMV · 1 título · 4 Bates de Plata", and the
        // rookie award is dropped.
        return list.Count == 0 ? "Sin premios mayores" : string.Join(" · ", list.Take(3));
    }

    public static string RankLine(StatRank r) => $"{Fmt.Ordinal(r.Rank)} de siempre en {HistoryScreen.StatName(r.Stat, r.Pitching)}";
}
