/*
 * Builds the home tab of a career as a two-column HBox. The left column scrolls and shows what
 * matters now for the user's team: an undecided playoff series, the next game, recent results, a
 * phase-end summary when the team has no games, the national champion in the offseason, and team
 * leaders. The right column has a fixed width and shows zone standings and the three latest inbox
 * items. Everything is read once from shell.Career in the constructor, and nothing in this class
 * refreshes it afterwards. FitRow lays out the recent-result cards, ResultCard and TeamLeaders
 * build pieces of the left column, and SeriesCard is public and needs only the shell and a series.
 */
using System;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HomeScreen : HBoxContainer
{
    /// <summary>
    /// Minimum width of the right column. That column fills but does not expand horizontally, so
    /// the left scroll gets all the remaining width.
    /// </summary>
    private const int RightWidth = 372;

    // La izquierda ocupa el sobrante en pantallas anchas:
    // lo que no quepa se lee dentro de su scroll.
    public HomeScreen(Shell shell)
    {
        var c = shell.Career;
        var me = c.UserTeam;

        AddThemeConstantOverride("separation", 20);

        // Izquierda — lo que importa hoy.
        var left = UiKit.Expand(UiKit.VBox(12), true, true);
        left.SizeFlagsStretchRatio = 1.6f;
        AddChild(UiKit.Expand(UiKit.Scroll(left), true, true));
        // The scroll just added is child 0 and is the direct child of this HBox. The HBox reads
        // the stretch ratio set on it, not the one on the VBox inside.
        GetChild<Control>(0).SizeFlagsStretchRatio = 1.6f;

        // LastOrDefault picks the latest series in the list that involves the user's team. The
        // card is shown only during playoffs while that series is still undecided.
        var series = c.State.Series.LastOrDefault(s => s.HighId == me.Id || s.LowId == me.Id);
        if (c.State.Phase == SeasonPhase.Playoffs
            && series is not null && series.Done == false)
        {
            left.AddChild(UiKit.Heading("Serie de postemporada", 20));
            left.AddChild(SeriesCard(shell, series, 150));
        }

        // The next game is the first unplayed game in TeamGames order. It is null when every game
        // is played or the team has none.
        var next = c.TeamGames(me.Id).FirstOrDefault(g => g.Played == false);
        if (next is not null)
        {
            left.AddChild(UiKit.Heading("Próximo juego", 20));
            left.AddChild(Helpers.GameCard(shell, next, me.Id, 150, true));

            // En liga en línea con juego hoy, el botón de jugar va al lado
            // del propio juego, no abajo de la jornada.
            var o = GameState.Online;
            if (o is not null)
            {
                var td = o.Today;
                // The play strip appears only when the online league's game for today is unplayed
                // and is this same game. Otherwise nothing extra is added here.
                if (td is not null && td.Played == false && td.GameId == next.Id)
                    left.AddChild(new PlayStrip(shell, o));
            }
        }

        // Resultados van debajo del próximo juego para mostrar la tendencia
        // reciente.
        var recent = c.TeamGames(me.Id).LastOrDefault(g => g.Played);
        var lastFive = c.TeamGames(me.Id)
            .Where(g => g.Played)
            .TakeLast(5)
            .ToList();
        if (lastFive.Count > 0)
        {
            left.AddChild(UiKit.Heading("Últimos resultados", 20));
            var resultsGrid = new FitRow(sep: 8);
            foreach (var g in lastFive)
                resultsGrid.AddChild(ResultCard(shell, g, me.Id));
            left.AddChild(resultsGrid);
        }

        // Reached only when the team has neither an unplayed nor a played game in TeamGames.
        if (next is null && recent is null)
        {
            // Fin de fase: no hay nada por jugar y los líderes no significan
            // nada. En su lugar: dónde estamos y qué viene.
            left.AddChild(UiKit.Heading(c.PhaseLabel, 20));

            const int PastH = 150;
            // A plain Control rather than a container, so the medal keeps its manual position at
            // (24, 22), and anything spilling past the 150-pixel band is clipped.
            var past = new Control
            {
                CustomMinimumSize = new Vector2(0, PastH),
                ClipContents = true,
            };
            var bleed = new BleedPanel(me, true, 0.08f);
            bleed.SetAnchorsPreset(LayoutPreset.FullRect);
            past.AddChild(bleed);

            var medal = new PanelContainer();
            medal.AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 18, 8, 4));
            medal.AddChild(UiKit.VBox(-2,
                UiKit.Label($"{c.State.SeasonNumber} SERIE NACIONAL", 15,
                    Palette.Red, Fonts.DisplayBold),
                UiKit.Label(c.PhaseLabel.ToUpperInvariant(), 40, Palette.Ink, Fonts.Display),
                UiKit.Mono($"Estadio {me.Ballpark}", 13, Palette.Red)));
            medal.Position = new Vector2(24, 22);
            past.AddChild(medal);

            left.AddChild(UiKit.VBox(0, UiKit.Rule(4), past, UiKit.Rule(4)));

            // Shows the active roster size against 25 and the Sub-23 squad size against 15 as
            // plain counts.
            left.AddChild(UiKit.Mono(
                $"Zona {(me.Zone == Zone.Occidental ? "Occidental" : "Oriental")} · "
                + $"nómina {c.League.ActiveRoster(me.Id).Count()}/25 · "
                + $"Sub-23 {QualeNix.Development.RosterAI.Sub23Squad(c.League, me.Id, c.State.Year).Count()}/15", 13));
        }

        // Requires RunnerUpId to be set whenever ChampionId is, and requires a series with Round 3
        // to exist, since First throws InvalidOperationException otherwise.
        if (c.State.Phase == SeasonPhase.Offseason && c.State.ChampionId is { } champId)
        {
            var champ = c.League.Team(champId);
            var runner = c.League.Team(c.State.RunnerUpId!.Value);
            var final = c.State.Series.First(s => s.Round == 3);
            left.AddChild(UiKit.Heading("Campeón nacional", 20));
            // The score always puts the larger win total first. A final with HighWins 2 and
            // LowWins 4 reads "4-2 vs" followed by the runner-up's abbreviation.
            left.AddChild(new MatchupCard(runner, champ, "CAMPEÓN", champ.Abbr,
                $"{Math.Max(final.HighWins, final.LowWins)}-" +
                $"{Math.Min(final.HighWins, final.LowWins)} vs {runner.Abbr}",
                $"{champ.Province} gana la {c.State.SeasonNumber} Serie Nacional",
                null, 150, Palette.Gold)
                .LinkTeams());
        }

        // Before any game is played the heading says "Figuras", matching the rating-based branch
        // of TeamLeaders, although that branch counts only played regular-season games.
        left.AddChild(UiKit.Heading(c.TeamGames(me.Id).Any(g => g.Played)
            ? "Líderes del equipo" : "Figuras del equipo", 20));
        left.AddChild(TeamLeaders(shell, me));

        // Derecha.
        // El ancho pide 372: no hace falta más y la izquierda se lleva el
        // sobrante al estirarse.
        var right = UiKit.Expand(UiKit.VBox(12), true, true);
        AddChild(right);
        {
            // Minimum lo da el ancho fijo del layout, no el contenido largo.
            right.CustomMinimumSize = new Vector2(RightWidth, 0);
            // Replacing the flags with Fill drops any horizontal expand flag, so this column stays
            // at its minimum width.
            right.SizeFlagsHorizontal = SizeFlags.Fill;
        }

        right.AddChild(UiKit.Heading($"Zona {(me.Zone == Zone.Occidental ? "Occidental" : "Oriental")}", 20));
        var table = new RowTable(
            new RowTable.Col("#", 22, HorizontalAlignment.Left),
            new RowTable.Col("Equipo", 96, HorizontalAlignment.Center),
            new RowTable.Col("G", 32, HorizontalAlignment.Right),
            new RowTable.Col("P", 32, HorizontalAlignment.Right),
            new RowTable.Col("AVE", 50, HorizontalAlignment.Right),
            new RowTable.Col("Racha", 60, HorizontalAlignment.Right, true));
        foreach (var r in c.ZoneStandings(me.Zone))
        {
            var logo = CardLink.Wrap(new LogoCell(r.Team.Abbr, 44, 92),
                CardRef.Team(r.Team.Id));
            // The last argument highlights the user's own row. The streak text is green when it
            // starts with 'G' and red otherwise.
            var pr = table.AddRow(44, new Control[]
                {
                    RowTable.Big(r.Rank.ToString()),
                    logo, RowTable.Mono(r.W.ToString()),
                    RowTable.Mono(r.L.ToString()), RowTable.Mono(Fmt.Pct(r.Pct)),
                    RowTable.Mono(r.Streak, 13, r.Streak.StartsWith('G') ? Palette.Green : Palette.Red, true),
                },
                r.Team.Id == me.Id);
            // The fourth-ranked row gets a 3-pixel red bottom border as a dividing line. The cast
            // requires that row's panel stylebox to be a StyleBoxFlat.
            if (r.Rank == 4)
            {
                var sb = (StyleBoxFlat)pr.GetThemeStylebox("panel");
                sb.BorderWidthBottom = 3;
                sb.BorderColor = Palette.Red;
            }
        }
        right.AddChild(table);

        right.AddChild(UiKit.Heading("Buzón", 20));
        var inbox = UiKit.VBox(8);
        foreach (var n in c.NewsFor(c.State.UserTeamId).Take(3))
        {
            // Unread items are drawn in red and read ones in ink. The title is trimmed with an
            // ellipsis, and the full text goes to the tooltip.
            var t = UiKit.Label(n.Title, 15,
                n.IsReadBy(c.State.UserTeamId) ? Palette.Ink : Palette.Red,
                Fonts.BodyBold);
            t.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            t.TooltipText = n.Title;
            // Pass lets the label show its tooltip while mouse events still continue to the
            // controls beneath it, such as the scroll.
            t.MouseFilter = MouseFilterEnum.Pass;
            var it = UiKit.VBox(2,
                t,
                UiKit.Mono(Fmt.JornadaLong(n.Jornada, n.Phase), 12, Palette.Muted));
            inbox.AddChild(UiKit.Card(it, 10));
        }
        right.AddChild(UiKit.Scroll(inbox));

        FitCheck.Watch(this, "Inicio");
    }

    private sealed partial class FitRow : Container
    {
        /// <summary>
        /// Gap in pixels between visible cards, used both in the column count and in positioning.
        /// </summary>
        private readonly int _sep;
        public FitRow(int sep) { _sep = sep; SizeFlagsHorizontal = SizeFlags.ExpandFill; }

        /// <summary>
        /// The minimum width is only that of the newest (last) child, so the row can shrink to a
        /// single card. The height is that of the tallest child, hidden ones included.
        /// </summary>
        public override Vector2 _GetMinimumSize()
        {
            float w = 0, h = 0;
            int n = GetChildCount();
            for (int i = 0; i < n; i++)
                if (GetChild(i) is Control c)
                {
                    var m = c.GetCombinedMinimumSize();
                    h = Math.Max(h, m.Y);
                    if (i == n - 1) w = m.X; // mínimo = la tarjeta más reciente
                }
            return new Vector2(w, h);
        }

        public override void _Notification(int what)
        {
            // Layout runs only on NotificationSortChildren, when the container is asked to arrange its
            // children. Other notifications are ignored.
            if (what != NotificationSortChildren) return;
            int n = GetChildCount();
            float avail = Size.X;
            // Cuántas tarjetas caben, contando desde la más reciente.
            int cols = 1;
            float minUsable = 0;
            for (int k = 1; k <= n; k++)
            {
                if (GetChild(n - k) is Control cc)
                    minUsable = Math.Max(minUsable, cc.GetCombinedMinimumSize().X);
                if (minUsable > (avail - (k - 1) * _sep) / k) break;
                cols = k;
            }
            // The visible cards share the width equally. The Max keeps the width from going below
            // zero when the row is narrower than its separators.
            float w = Math.Max(0, (avail - (cols - 1) * _sep) / cols);
            float x = 0;
            for (int i = 0; i < n; i++)
                if (GetChild(i) is Control c)
                {
                    // Only the last cols children, the newest, stay visible, laid out left to
                    // right so the newest ends at the right edge. Older cards are hidden rather
                    // than removed.
                    bool vis = i >= n - cols;
                    c.Visible = vis;
                    if (vis)
                    {
                        FitChildInRect(c, new Rect2(x, 0, w, Size.Y));
                        x += w + _sep;
                    }
                }
        }
    }

    /// <summary>
    /// Builds one recent-result card from the point of view of teamId. It shows the opponent, a
    /// win/loss badge and own runs first, with "vs" for home and "@" for away. The jornada is
    /// always formatted as regular season. A win means WinnerId equals teamId, and any other value
    /// shows as a loss.
    /// </summary>
    private static Control ResultCard(Shell shell, ScheduledGame g, int teamId)
    {
        var op = shell.Career.League.Team(g.HomeId == teamId ? g.AwayId : g.HomeId);
        bool won = g.WinnerId == teamId;
        int my = g.HomeId == teamId ? g.HomeRuns : g.AwayRuns;
        int their = g.HomeId == teamId ? g.AwayRuns : g.HomeRuns;
        var outer = UiKit.VBox(0);
        var body = UiKit.Expand(UiKit.VBox(0), true, false);
        var dBadge = new PanelContainer();
        dBadge.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(won ? Palette.Green : Palette.Red, null, 0, 3, 7, 1, 0));
        dBadge.AddChild(UiKit.Label(won ? "G" : "P", 13, Palette.Card, Fonts.Display));
        body.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(UiKit.HBox(6, dBadge, UiKit.Label($"{my}-{their}", 22, Palette.Ink, Fonts.Display)));
        body.AddChild(UiKit.Mono(
            $"{(g.HomeId == teamId ? "vs" : "@")} {op.Abbr} · " +
            $"{Fmt.Jornada(g.Jornada, SeasonPhase.Regular)}", 11));
        // Games longer than nine innings get an extra line with the inning count.
        if (g.Innings > 9)
            body.AddChild(UiKit.Mono($"{g.Innings} entradas", 11, Palette.Muted));
        // El rival con su bandera a la derecha, como la del HUD del juego en
        // vivo.
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 7, 5));
        panel.AddChild(UiKit.HBox(5, body,
            CardLink.Wrap(new SideLogo(op.Abbr, 40), CardRef.Team(op.Id))));
        outer.AddChild(panel);
        // Toda la tarjeta es clicable.
        outer.MouseFilter = MouseFilterEnum.Stop;
        outer.MouseDefaultCursorShape = CursorShape.PointingHand;
        outer.GuiInput += ev => { if (ev is InputEventMouseButton mb && mb.Pressed
            && mb.ButtonIndex == MouseButton.Left) shell.OpenBoxScore(g.Id); };
        return outer;
    }

    /// <summary>
    /// Fills a two-column grid with up to four player cards. With no played regular-season games it
    /// picks players by ratings; otherwise it picks them by season stats.
    /// </summary>
    private static Control TeamLeaders(Shell shell, Team me)
    {
        var c = shell.Career;
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 12);

        // Las tarjetas miden su contenido y la grilla alinea todas al más alto;
        // UiKit.Expand estira cada tarjeta al ancho de su celda.
        void Star(string title, Player? p, string val)
        {
            // Each card holds an optional portrait, an uppercase title, a linked short name or a
            // dash, and the value in large type. Cards without a player get no click handler.
            var hb = UiKit.HBox(10);
            if (p is not null)
            {
                var pt = new PanelContainer();
                pt.AddThemeStyleboxOverride("panel",
                    ThemeFactory.BoxCached(new Color(0, 0, 0, 0), null));
                pt.AddChild(new Portrait(me, p.Id, true, 66f));
                hb.AddChild(pt);
            }
            var it = UiKit.VBox(-2,
                UiKit.Label(title.ToUpperInvariant(), 13, Palette.Red, Fonts.DisplayBold),
                p is null ? RowTable.Text("—", 14)
                    : CardLink.Name(p.ShortName, 14, CardRef.Player(p.Id), Fonts.BodyBold),
                UiKit.Label(val, 26, Palette.Ink, Fonts.Display));
            it.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            hb.AddChild(UiKit.Expand(it, true, false));
            var sp = new PanelContainer();
            var sb = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 6, 2, 2, 3);
            // The extra right margin keeps the large value clear of the border, and ClipContents
            // trims anything that overflows the cell.
            sb.ContentMarginRight = 8;
            sp.AddThemeStyleboxOverride("panel", sb);
            sp.ClipContents = true;
            sp.AddChild(hb);
            UiKit.Expand(sp, true, false); // Children of GridContainer — h-fill.
            if (p is not null)
            {
                sp.MouseFilter = MouseFilterEnum.Stop;
                sp.MouseDefaultCursorShape = CursorShape.PointingHand;
                // Like the result cards, only a left-button press opens the player.
                sp.GuiInput += ev => { if (ev is InputEventMouseButton mb && mb.Pressed
                    && mb.ButtonIndex == MouseButton.Left) shell.OpenPlayer(p.Id); };
            }
            grid.AddChild(sp);
        }

        // Counts only played regular-season games. This number decides the branch below and the
        // plate-appearance threshold for batting average.
        int games = c.TeamGames(me.Id).Count(g => g.Played && g.Phase == GamePhase.Regular);

        if (games == 0)
        {
            var bats0 = c.League.ActiveRoster(me.Id).Where(p => !p.IsPitcher)
                .Select(p => (p, b: c.Stats.BattingFor(p.Id, GamePhase.Regular))).ToList();
            var pit0 = c.League.ActiveRoster(me.Id).Where(p => p.IsPitcher)
                .Select(p => (p, b: c.Stats.PitchingFor(p.Id, GamePhase.Regular))).ToList();
            // The contact pick excludes the power pick, and the velocity pick excludes the control
            // pick, so each pair names two different players when the roster has them. An empty
            // list yields a default tuple whose p is null, and that card is skipped.
            var power0 = bats0.OrderByDescending(h => h.p.Bat.Power).FirstOrDefault();
            var contact0 = bats0.Where(h => h.p != power0.p).OrderByDescending(h => h.p.Bat.Contact).FirstOrDefault();
            var cp0 = pit0.OrderByDescending(x => x.p.Pitch?.Control ?? 0).FirstOrDefault();
            var sp0 = pit0.Where(x => x.p != cp0.p).OrderByDescending(x => x.p.Pitch?.Velocity ?? 0).FirstOrDefault();
            // Ratings are shown through RatingMath.Display rather than as raw values.
            static int D0(int v) => RatingMath.Display(v);

            if (power0.p != null)
                Star($"{PositionInfo.Abbr(power0.p.Position)} · Poder", power0.p, D0(power0.p.Bat.Power).ToString());
            if (contact0.p != null)
                Star($"{PositionInfo.Abbr(contact0.p.Position)} · Contacto", contact0.p, D0(contact0.p.Bat.Contact).ToString());
            if (cp0.p != null)
                Star($"Lanzador · Control", cp0.p, D0(cp0.p.Pitch!.Control).ToString());
            if (sp0.p != null)
                Star($"Lanzador · Velocidad", sp0.p, D0(sp0.p.Pitch!.Velocity).ToString());
            return grid;
        }

        var bats = c.League.ActiveRoster(me.Id).Where(p => !p.IsPitcher)
            .Select(p => (p, b: c.Stats.BattingFor(p.Id, GamePhase.Regular))).ToList();
        var pit = c.League.ActiveRoster(me.Id).Where(p => p.IsPitcher)
            .Select(p => (p, b: c.Stats.PitchingFor(p.Id, GamePhase.Regular))).ToList();
        // Batting average only counts hitters with at least games × 2.7 plate appearances, so
        // after 20 games that is 54 PA. If nobody qualifies, the card still appears with a dash.
        var batAvg  = bats.Where(h => h.b.PA >= Math.Max(1, games * 2.7)).OrderByDescending(h => h.b.Avg).FirstOrDefault();
        // The other leaders take the highest count even when it is zero. OrderByDescending is
        // stable, so ties go to the earlier player in roster order.
        var batHR   = bats.OrderByDescending(h => h.b.HR).FirstOrDefault();
        var pitWins = pit.OrderByDescending(x => x.b.W).FirstOrDefault();
        var pitSV   = pit.OrderByDescending(x => x.b.SV).FirstOrDefault();

        // In this branch all four cards are always added, so the grid keeps two full rows.
        Star("Average", batAvg.p, batAvg.p is null ? "—" : Fmt.Avg(batAvg.b.Avg));
        Star("Jonrones", batHR.p, batHR.p is null ? "—" : batHR.b.HR.ToString());
        Star("Victorias", pitWins.p, pitWins.p is null ? "—" : $"{pitWins.b.W}-{pitWins.b.L}");
        Star("Salvados", pitSV.p, pitSV.p is null ? "—" : pitSV.b.SV.ToString());
        return grid;
    }

    /// <summary>
    /// Builds a playoff series card with the lower seed on the left, so the score reads lower-seed
    /// wins first, as in "LOW 1-3 HIGH". An undecided series shows the next game number
    /// (GamesPlayed + 1) and "AL MEJOR DE 7". A decided series shows FINAL and the winner, which
    /// requires WinnerId to be set.
    /// </summary>
    public static MatchupCard SeriesCard(Shell shell, PlayoffSeries s, int height = 120)
    {
        var c = shell.Career;
        var hi = c.League.Team(s.HighId);
        var lo = c.League.Team(s.LowId);
        string score = $"{lo.Abbr} {s.LowWins}-{s.HighWins} {hi.Abbr}";
        string tag = s.Done ? $"{s.RoundName} · FINAL" : $"{s.RoundName} · JUEGO {s.GamesPlayed + 1}";
        string foot = s.Done ? "GANA " + c.League.Team(s.WinnerId!.Value).Abbr
                             : "AL MEJOR DE 7";
        var card = new MatchupCard(lo, hi, tag, score, foot, null,
            $"({s.LowSeed}) {lo.Province} vs ({s.HighSeed}) {hi.Province}",
            height,
            s.Done ? Palette.Ink : Palette.Red)
            .LinkTeams();
        // A click opens the box score of the latest game in GameIds. With no games yet, no click
        // handler is attached.
        if (s.GameIds.Count > 0)
            card.Clicked += () => shell.OpenBoxScore(s.GameIds[^1]);
        return card;
    }
}
