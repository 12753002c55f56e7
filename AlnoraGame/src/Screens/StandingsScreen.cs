/*
 * Builds either a regular-season view or a playoff bracket, choosing once at construction by
 * whether the career state holds any playoff series. The regular view reads each zone's standings,
 * draws one table per zone and keeps the top four rows of each so that Projection can pair seeds 1
 * vs 4 and 2 vs 3. The postseason view pulls series by round and zone, lays them out through
 * Column and SeriesCard, and then adds the playoff stat leaders. Once a champion is set, it also
 * adds a champion card. Series cards that have games open the newest box score through the Shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class StandingsScreen : VBoxContainer
{
    /// <summary>
    /// The layout depends only on whether State.Series is non-empty, so the bracket appears as soon
    /// as any series exists, even before a playoff game is played.
    /// </summary>
    public StandingsScreen(Shell shell)
    {
        var career = shell.Career;
        AddThemeConstantOverride("separation", 10);
        // The early return keeps the regular tables from being appended under the bracket.
        if (career.State.Series.Count > 0) { Postseason(shell); return; }
        Regular(shell);
    }

    /// <summary>Regular season: one standings table per zone, plus the zone semifinals as they
    /// would be if the season ended today.</summary>
    private void Regular(Shell shell)
    {
        var career = shell.Career;
        AddChild(UiKit.HBox(18, Help.WithHelp(UiKit.Title("Tabla de posiciones", 32), "tabla"), UiKit.Mono($"{Fmt.JornadaLong(career.State.Jornada, career.State.Phase)} de 90 · desempate: serie particular, luego diferencia")));
        var row = UiKit.HBox(22); AddChild(row);
        // Top-four rows are saved while the tables are built, so the projection section below
        // reuses them instead of asking for the standings again.
        var topFour = new Dictionary<Zone, List<StandingRow>>();
        foreach (Zone zone in new[] { Zone.Occidental, Zone.Oriental })
        {
            var standings = career.ZoneStandings(zone);
            // Take(4) yields fewer than four rows for a zone with fewer teams; the projection loop
            // skips such zones.
            topFour[zone] = standings.Take(4).ToList();
            var block = UiKit.Expand(UiKit.VBox());
            block.AddChild(RedTag(zone == Zone.Occidental ? "ZONA OCCIDENTAL" : "ZONA ORIENTAL"));
            var table = new RowTable(new RowTable.Col("#", 26, HorizontalAlignment.Left), new RowTable.Col("Equipo", 112, HorizontalAlignment.Center), new RowTable.Col("G", 34), new RowTable.Col("P", 34), new RowTable.Col("AVE", 52, tip: "tabla"), new RowTable.Col("DIF", 42, tip: "tabla"), new RowTable.Col("Racha", 50, tip: "tabla"), new RowTable.Col("U10", 44, tip: "tabla"), new RowTable.Col("Casa", 50, expand: true));
            foreach (var r in standings)
            {
                // The final argument flags the row of the user's own team.
                var card = table.AddRow(54, new Control[] {
                    RowTable.Big(r.Rank.ToString()),
                    CardLink.Wrap(new LogoCell(r.Team.Abbr, 54, 112), CardRef.Team(r.Team.Id)),
                    RowTable.Mono(r.W.ToString()), RowTable.Mono(r.L.ToString()),
                    RowTable.Mono(Fmt.Pct(r.Pct), bold: true), RowTable.Mono(Fmt.GB(r.GB)),
                    RowTable.Mono(r.Streak, 14, r.Streak.StartsWith("G") ? Palette.Green : Palette.Red, bold: true),
                    RowTable.Mono(r.Last10), RowTable.Mono($"{r.HomeW}-{r.HomeL}") },
                    r.Team.Id == career.State.UserTeamId);
                // Only the row ranked 4 gets the bottom border, marking where the playoff cut
                // falls.
                if (r.Rank == 4)
                {   // the last playoff spot: a red rule under the row
                    // The cast throws if the row's panel stylebox is not a StyleBoxFlat.
                    var s = (StyleBoxFlat)card.GetThemeStylebox("panel");
                    s.BorderColor = Palette.Red; s.BorderWidthBottom = 3;
                }
            }
            block.AddChild(table); row.AddChild(block);
        }
        AddChild(UiKit.Heading("Si terminara hoy · semifinales de zona", 20));
        var proj = UiKit.HBox(14);
        foreach (Zone zone in new[] { Zone.Occidental, Zone.Oriental })
        {
            var top = topFour[zone];
            // A zone without four ranked teams gets no projected matchups at all.
            if (top.Count < 4) continue;
            string tag = zone == Zone.Occidental ? "Occidente" : "Oriente";
            // Seeds pair outside-in: with top = [A, B, C, D], the cards read A(1) vs D(4), then
            // B(2) vs C(3).
            proj.AddChild(UiKit.Expand(Projection(top[0].Team, 1, top[3].Team, 4, $"{tag} · ventaja de local del 1ro")));
            proj.AddChild(UiKit.Expand(Projection(top[1].Team, 2, top[2].Team, 3, $"{tag} · al mejor de 7")));
        }
        AddChild(proj);
    }

    /// Two bleed rectangles with the seed numbers between them — each card card-links to its team.
    private static Control Projection(Team high, int hs, Team low, int ls, string caption)
    {
        var box = UiKit.VBox(2); box.AddChild(UiKit.Rule(3));
        // ClipContents keeps the two bleed panels inside the fixed 72-pixel-high frame.
        var frame = new Control { CustomMinimumSize = new Vector2(0, 72), ClipContents = true };
        // Anchors split the frame at its midpoint, giving the high seed the left half and the low
        // seed the right half.
        var bleedA = new BleedPanel(high, false); bleedA.SetAnchorsPreset(Control.LayoutPreset.LeftWide); bleedA.AnchorRight = 0.5f;
        var bleedB = new BleedPanel(low, true); bleedB.SetAnchorsPreset(Control.LayoutPreset.RightWide); bleedB.AnchorLeft = 0.5f;
        frame.AddChild(bleedA); frame.AddChild(bleedB);
        CardLink.WrapInPlace(bleedA, CardRef.Team(high.Id)); CardLink.WrapInPlace(bleedB, CardRef.Team(low.Id));
        // Ignoring the mouse lets clicks on the centred seed plate fall through to the card links
        // on the team panels beneath it.
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var plate = new PanelContainer();
        plate.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 5, 10, 1, 3));
        plate.AddChild(UiKit.Label($"{hs}  vs  {ls}", 20, Palette.Ink, Fonts.Display));
        center.AddChild(plate); frame.AddChild(center);
        box.AddChild(frame); box.AddChild(UiKit.Rule(3)); box.AddChild(UiKit.Mono(caption, 12));
        return box;
    }

    /// <summary>Playoff bracket: semifinals | final | national final
    /// | final | semifinals, west / east, the postseason leaders and the champion below.</summary>
    private void Postseason(Shell shell)
    {
        var career = shell.Career;
        AddChild(UiKit.HBox(18, Help.WithHelp(UiKit.Title("Postemporada", 32), "postemporada"), UiKit.Mono("Todas las series al mejor de 7 · ventaja de local para el mejor sembrado (2-3-2)")));
        // Ser filters by round and zone (null zone for round 3, the national final), orders by
        // HighSeed and skips idx. For example, western semis with high seeds 1 and 2 give the
        // 1-vs-4 series at idx 0 and the 2-vs-3 series at idx 1. A missing series returns null,
        // which draws placeholders.
        PlayoffSeries? Ser(int round, Zone? z, int idx = 0) => career.State.Series.Where(x => x.Round == round && x.Zone == z).OrderBy(x => x.HighSeed).Skip(idx).FirstOrDefault();
        var bracket = UiKit.HBox(16); bracket.CustomMinimumSize = new Vector2(0, 340);
        bracket.AddChild(Column(shell, "Semifinal occidental", Ser(1, Zone.Occidental, 0), Ser(1, Zone.Occidental, 1)));
        // Passing null for the second series together with a placeholder makes Column draw a
        // single card, labelled with the zone name until the final is set.
        bracket.AddChild(Column(shell, "Final occidental", Ser(2, Zone.Occidental, 0), null, "OCCIDENTE"));
        // A stretch ratio of 1.12 makes the centre column slightly wider than the four flanking
        // columns.
        var national = UiKit.Expand(UiKit.VBox(0)); national.SizeFlagsStretchRatio = 1.12f;
        national.AddChild(ColTitle("Gran final"));
        var trophy = new Control { CustomMinimumSize = new Vector2(0, 168), ClipContents = true };
        // The art is 214 pixels tall inside a 168-pixel clipped control, so its bottom is cropped.
        // Anchoring both sides at 0.5 with GrowDirection.Both centres it horizontally.
        var trophyArt = Art.Picture(Art.Trophy, 214); trophyArt.AnchorLeft = .5f; trophyArt.AnchorRight = .5f;
        trophyArt.GrowHorizontal = Control.GrowDirection.Both; trophyArt.OffsetTop = 0; trophyArt.OffsetBottom = 214;
        trophy.AddChild(trophyArt);
        national.AddChild(trophy);
        national.AddChild(SeriesCard(shell, Ser(3, null), "OCCIDENTE", "ORIENTE"));
        bracket.AddChild(national);
        bracket.AddChild(Column(shell, "Final oriental", Ser(2, Zone.Oriental, 0), null, "ORIENTE"));
        bracket.AddChild(Column(shell, "Semifinal oriental", Ser(1, Zone.Oriental, 0), Ser(1, Zone.Oriental, 1)));
        AddChild(bracket);
        AddChild(PlayoffLeaders(career));
        // RunnerUpId is forced with !.Value, so this throws if a champion is recorded without a
        // runner-up.
        if (career.State.ChampionId is { } ch)
        {
            var champ = career.League.Team(ch);
            AddChild(new MatchupCard(career.League.Team(career.State.RunnerUpId!.Value), champ,
                "CAMPEÓN NACIONAL", champ.Abbr, $"{career.State.SeasonNumber} SERIE NACIONAL", height: 130,
                tabColor: Palette.Gold).LinkTeams());
        }
    }

    private static Control PlayoffLeaders(Career c)
    {
        // Each player's playoff lines are summed across all keys. The team shown is the TeamId of
        // the group's last entry in enumeration order.
        var batters = c.Stats.Batting.Where(kv => kv.Key.Phase == GamePhase.Playoff)
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => { var sum = new BattingLine(); foreach (var kv in g) sum.Add(kv.Value); return (player: g.Key, team: g.Last().Key.TeamId, line: sum); }).ToList();
        var pitchers = c.Stats.Pitching.Where(kv => kv.Key.Phase == GamePhase.Playoff)
            .GroupBy(kv => kv.Key.PlayerId)
            .Select(g => { var sum = new PitchingLine(); foreach (var kv in g) sum.Add(kv.Value); return (player: g.Key, team: g.Last().Key.TeamId, line: sum); }).ToList();
        var root = UiKit.VBox();
        // With no playoff batting at all, an empty box is returned with no heading, and pitching
        // is not shown either.
        if (batters.Count == 0) return root;
        root.AddChild(UiKit.Heading("Líderes de postemporada"));
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 14); grid.AddThemeConstantOverride("v_separation", 10);
        void Bat(string cat, (int player, int team, BattingLine line) b, string val)
        {
            var table = new RowTable(new RowTable.Col(cat, 260, align: HorizontalAlignment.Left, expand: true), new RowTable.Col("", 70));
            var team = c.League.Team(b.team);
            table.AddRow(56, new Control[] { RowTable.Player(team, b.player, c.League.Player(b.player).ShortName, team.Province, 52),
                RowTable.Big(val) }, b.team == c.State.UserTeamId);
            grid.AddChild(UiKit.Expand(table));
        }
        // Average needs at least 10 plate appearances; if nobody qualifies, that category is left
        // out.
        var withPa = batters.Where(b => b.line.PA >= 10).ToList();
        if (withPa.Count > 0)
        {
            var a = withPa.OrderByDescending(x => x.line.Avg).First();
            Bat("Average", a, Fmt.Avg(a.line.Avg));
        }
        // Home runs and RBI have no minimum. OrderByDescending is stable, so ties go to whichever
        // player comes first in group order.
        var h = batters.OrderByDescending(x => x.line.HR).First(); Bat("Jonrones", h, h.line.HR.ToString());
        var i = batters.OrderByDescending(x => x.line.RBI).First(); Bat("Impulsadas", i, i.line.RBI.ToString());
        if (pitchers.Count > 0)
        {
            void Pit(string cat, (int player, int team, PitchingLine p) m, string val)
            {
                var table = new RowTable(new RowTable.Col(cat, 260, align: HorizontalAlignment.Left, expand: true), new RowTable.Col("", 70));
                var team = c.League.Team(m.team);
                table.AddRow(56, new Control[] { RowTable.Player(team, m.player, c.League.Player(m.player).ShortName, team.Province, 52),
                    RowTable.Big(val) }, m.team == c.State.UserTeamId);
                grid.AddChild(UiKit.Expand(table));
            }
            var w = pitchers.OrderByDescending(x => x.line.W).First(); Pit("Victorias", w, w.line.W.ToString());
            var k = pitchers.OrderByDescending(x => x.line.SO).First(); Pit("Ponches", k, k.line.SO.ToString());
            // ERA needs at least 15 outs and sorts ascending, so the lowest wins. If nobody
            // qualifies, FirstOrDefault returns a default tuple whose line is null, which the next
            // line checks.
            var era = pitchers.Where(x => x.line.Outs >= 15).OrderBy(x => x.line.Era).FirstOrDefault();
            if (era.line is { }) Pit("PCL", era, Fmt.Era(era.line.Era));
        }
        root.AddChild(grid);
        return root;
    }

    private static Label ColTitle(string t) => UiKit.Label(t.ToUpperInvariant(), 14, Palette.Red, Fonts.DisplayBold, HorizontalAlignment.Center);

    /// <summary>
    /// With no placeholder, the column stacks two cards for the semifinals. With a placeholder, it
    /// shows only the first card unless b is given, and that card uses the placeholder for both
    /// slots.
    /// </summary>
    private static Control Column(Shell shell, string title, PlayoffSeries? a, PlayoffSeries? b, string? placeholder = null)
    {
        var col = UiKit.Expand(UiKit.VBox());
        col.AddChild(ColTitle(title));
        var stack = UiKit.Expand(UiKit.VBox(14), true, true); stack.Alignment = BoxContainer.AlignmentMode.Center;
        stack.AddChild(SeriesCard(shell, a, placeholder ?? "POR DEFINIR", placeholder ?? "POR DEFINIR"));
        // Semifinal columns always get the second card, even when its series is null.
        if (b is not null || placeholder is null) stack.AddChild(SeriesCard(shell, b, "POR DEFINIR", "POR DEFINIR"));
        col.AddChild(stack);
        return col;
    }

    /// <summary>Two stacked seed bands in a card: logo, seed and wins per team (dimmed for the
    /// loser); undecided slots show a placeholder until their feeder series ends.</summary>
    private static Control SeriesCard(Shell shell, PlayoffSeries? s, string phA, string phB)
    {
        var c = shell.Career;
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 2, 2, 3));
        card.ClipContents = true;
        var v = UiKit.VBox(0);
        card.AddChild(v);
        // The live tag shows only for a series that has started but is not finished. The game
        // number is GamesPlayed + 1, and the venue is the province of the first team returned by
        // NextGameTeams.
        if (s is { Done: false, GamesPlayed: > 0 })
        {
            (int hs, int as_) = s.NextGameTeams();
            var liveTag = new PanelContainer();
            liveTag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 0, 10, 2, 0));
            liveTag.AddChild(UiKit.Label($"EN JUEGO · J{s.GamesPlayed + 1} EN {c.League.Team(hs).Province.ToUpperInvariant()}", 12, Palette.Card, Fonts.DisplayBold));
            v.AddChild(liveTag);
        }
        // Each call appends one band to the card's stack, high seed first and low seed second.
        void Band(int? teamId, int seed, int wins, string ph)
        {
            var band = UiKit.HBox(8);
            band.CustomMinimumSize = new Vector2(0, 56);
            // A team counts as beaten only once the series is Done and its id matches LoserId.
            // This dims the logo to 0.38 and mutes the seed and win labels.
            bool lost = s?.Done == true && s.LoserId == teamId;
            var wash = new PanelContainer();
            // The user's team gets the highlight colour; every other band gets a fully transparent
            // background.
            wash.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(teamId == c.State.UserTeamId ? Palette.Highlight : new Color(0, 0, 0, 0)));
            if (teamId is int tid)
            {
                var logo = new LogoCell(c.League.Team(tid).Abbr, 56, 108) { Dim = lost ? .38f : 1f };
                band.AddChild(CardLink.Wrap(logo, CardRef.Team(tid)));
                band.AddChild(UiKit.Expand(UiKit.Label($"({seed})", 13, lost ? Palette.Muted : Palette.InkSoft, Fonts.Mono), true));
                band.AddChild(UiKit.Label(wins.ToString(), 30, lost ? Palette.Muted : Palette.Ink, Fonts.Display));
            }
            else
            {   // undecided slot: the placeholder where the logo would be
                var empty = new PanelContainer { CustomMinimumSize = new Vector2(96, 40) };
                var dash = ThemeFactory.Box(new Color(0, 0, 0, 0), new Color(Palette.Ink, 0.35f), 2, 6, 4, 2, 0);
                empty.AddThemeStyleboxOverride("panel", dash);
                empty.AddChild(UiKit.Label(ph, 12, new Color(Palette.Ink, 0.5f), Fonts.DisplayBold, HorizontalAlignment.Center));
                band.AddChild(empty);
                band.AddChild(UiKit.Spacer());
                band.AddChild(UiKit.Label("–", 30, Palette.Muted, Fonts.Display));
            }
            var pad = new MarginContainer();
            pad.AddThemeConstantOverride("margin_left", 8); pad.AddThemeConstantOverride("margin_right", 14);
            pad.AddChild(band);
            wash.AddChild(pad);
            v.AddChild(wash);
        }
        // A missing series still draws two placeholder bands, so undecided cards keep the same
        // shape as real ones.
        if (s is null) { Band(null, 0, 0, phA); Band(null, 0, 0, phB); }
        else { Band(s.HighId, s.HighSeed, s.HighWins, phA); Band(s.LowId, s.LowSeed, s.LowWins, phB); }
        // The handler captures s and opens GameIds[^1], the newest game, at click time. A series
        // with no games gets no click handling.
        if (s is { GameIds.Count: > 0 })
        {   // click the card to open the newest game of the series
            card.MouseFilter = Control.MouseFilterEnum.Stop;
            card.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            card.GuiInput += e =>
            {
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                    shell.OpenBoxScore(s.GameIds[^1]);
            };
        }
        return card;
    }

    private static Control RedTag(string text)
    {
        // ShrinkBegin keeps the tag as wide as its text, aligned to the start, instead of
        // stretching across the zone block.
        var tag = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 2, 4, 12, 2, 0));
        tag.AddChild(UiKit.Label(text, 15, Palette.Card, Fonts.DisplayBold));
        return tag;
    }
}
