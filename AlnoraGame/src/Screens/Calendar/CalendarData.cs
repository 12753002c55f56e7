using System.Globalization;
using QualeNix.Models;
using QualeNix.Season;

namespace Alnora.Game.Screens.Calendar;

/// <summary>Los datos de la pantalla de calendario: series, juegos y líneas de equipo.</summary>
internal sealed class CalendarData
{
    public readonly Career C;
    public readonly int Me;
    public readonly List<CalSeries> Series = new();
    public readonly Dictionary<int, CalTeamLine> Lines = new();
    public readonly Dictionary<int, (int W, int L, string Era)> PitchRec = new();
    public readonly Dictionary<int, string> Rivalry = new();
    public readonly HashSet<int> KeyRivals = new();
    private readonly Dictionary<int, GameResult> _results = new();
    private static readonly string[] Ord = { "1RO", "2DO", "3RO", "4TO", "5TO", "6TO", "7MO", "8VO" };
    public SeasonOutlook Outlook;
    public List<StandingRow> Standings = new();
    public int Current, RegularCount;

    public bool Empty => Series.Count == 0;

    /// <summary><c>true</c> si el equipo del usuario tiene juegos en el calendario.</summary>
    public static bool HasGames(Career c)
        => c.TeamGames(c.State.UserTeamId).Any();

    public CalendarData(Career c, bool later = false)
    {
        C = c;
        Me = c.State.UserTeamId;
        // Compatibilidad: construye todo de una vez para los tests y para la
        // carga con % (<paramref name="later"/> deja <see cref="Build"/> a su
        // ritmo).
        if (!later)
        {
            // Draining the iterator here runs every step at once; with later set, the lists stay
            // empty until the caller walks Build itself.
            foreach (bool _ in Build())
            {
                // Drena el iterador completo: construye toda la pantalla.
            }
        }
    }

    /// <summary>El tiempo de construcción en milisegundos.</summary>
    public double BuildMs;

    /// <summary>Construye la pantalla <b>por trozos</b>: cada vuelta una consulta.
    /// El <c>yield</c> le da a la UI la oportunidad de enseñar un <c>%</c>. El
    /// resultado es exactamente el de construir todo de golpe.</summary>
    public IEnumerable<bool> Build()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var games = C.TeamGames(Me).ToList();
        // With no games for the user's team, nothing further is built: Series stays empty (so
        // Empty is true), Standings stays empty and Outlook stays unset.
        if (games.Count == 0) yield break;
        // Time is added only between resumes, so BuildMs counts the work and not the time the
        // caller spends between steps.
        BuildMs += sw.Elapsed.TotalMilliseconds;
        yield return true;
        sw.Restart();

        Standings = C.AllStandings();
        var rows = Standings.ToDictionary(r => r.Team.Id);
        BuildMs += sw.Elapsed.TotalMilliseconds;
        yield return true;
        sw.Restart();

        Outlook = SeasonOutlook.Compute(C.State.Schedule, Standings, Me);
        BuildMs += sw.Elapsed.TotalMilliseconds;
        yield return true;
        sw.Restart();

        // Jornadas 1-3 fall in group 0 and 4-6 in group 1, so a series is three consecutive
        // jornadas and not a fixed opponent.
        var groups = RegularGroups(games);
        foreach (var g in groups)
        {
            AddRegular(g);
            // Yields after every third series; Series holds only regular-season entries at this
            // point.
            if (Series.Count % 3 != 0) continue;
            BuildMs += sw.Elapsed.TotalMilliseconds;
            yield return true;
            sw.Restart();
        }
        // RegularCount is the index where playoff series begin in Series.
        RegularCount = Series.Count;
        AddPlayoffs();
        BuildMs += sw.Elapsed.TotalMilliseconds;
        yield return true;
        sw.Restart();

        var (teams, days) = LineAndDays();
        var proj = new Dictionary<int, Dictionary<int, ProbableStart>>();
        if (C.State.Phase is SeasonPhase.Regular or SeasonPhase.Playoffs)
            foreach (var (tid, js) in days)
            {
                proj[tid] = ProbableStarters.Project(C.League, C.League.Team(tid), C.State.Jornada,
                    js.Distinct().ToList(), C.Stats);
                // Yields after every fourth projected team.
                if (proj.Count % 4 != 0) continue;
                BuildMs += sw.Elapsed.TotalMilliseconds;
                yield return true;
                sw.Restart();
            }
        ApplyStarters(proj);
        BuildMs += sw.Elapsed.TotalMilliseconds;
        yield return true;
        sw.Restart();

        var played = PlayedBy(teams);
        foreach (var t in teams)
        {
            AddLine(t, rows, played);
            if (Lines.Count % 4 != 0) continue;
            BuildMs += sw.Elapsed.TotalMilliseconds;
            yield return true;
            sw.Restart();
        }
        BuildMs += sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Una serie es un enfrentamiento a tres juegos entre dos rivales.</summary>
    private static List<List<ScheduledGame>> RegularGroups(List<ScheduledGame> games)
        => games.Where(g => g.Phase == GamePhase.Regular)
            .GroupBy(g => (g.Jornada - 1) / 3)
            .OrderBy(x => x.Key)
            .Select(grp => grp.OrderBy(g => g.Jornada).ToList())
            .ToList();

    private void AddRegular(List<ScheduledGame> list)
    {
        var st = C.State;
        bool play = st.Phase == SeasonPhase.Regular;
        var first = list[0];
        var s = new CalSeries
        {
            Index = Series.Count,
            UserHome = first.HomeId == Me,
            OppId = first.HomeId == Me ? first.AwayId : first.HomeId,
            J1 = list[0].Jornada,
            J2 = list[^1].Jornada
        };
        s.LeftId = s.UserHome ? s.OppId : Me;
        s.RightId = s.UserHome ? Me : s.OppId;
        int n = 1;
        foreach (var g in list)
            s.Games.Add(Game(g, n++, play && g.Jornada == st.Jornada && !g.Played));
        // During the regular season a series is current while today's jornada lies between its
        // first and last game.
        Finish(s, play && st.Jornada >= s.J1 && st.Jornada <= s.J2);
        Series.Add(s);
    }

    /// <summary>Los cruces no se inventan: el calendario es la carrera.</summary>
    private void AddPlayoffs()
    {
        var st = C.State;
        // The active round is the lowest round that still has an unfinished series; when every
        // series is done, int.MaxValue matches no round, so no playoff series is active.
        int current = st.Series.Where(x => !x.Done).Select(x => x.Round).DefaultIfEmpty(int.MaxValue).Min();
        foreach (var ps in st.Series.Where(x => x.Involves(Me)).OrderBy(x => x.Round))
        {
            var s = new CalSeries
            {
                Index = Series.Count,
                Playoff = true,
                RoundName = ps.RoundName,
                OppId = ps.HighId == Me ? ps.LowId : ps.HighId
            };
            s.LeftId = ps.LowId;
            s.RightId = ps.HighId;
            s.UserHome = ps.HighId == Me;
            var gs = st.Schedule.Where(g => g.SeriesId == ps.Id).OrderBy(g => g.Jornada).ToList();
            int n = 1;
            bool act = st.Phase == SeasonPhase.Playoffs && !ps.Done && ps.Round == current;
            foreach (var g in gs) s.Games.Add(Game(g, n++, act && g.Jornada == st.Jornada && !g.Played));
            // When the active series has no scheduled game on today's jornada, a placeholder game
            // is added from the teams NextGameTeams reports; it has no Game, so it is not counted
            // as played.
            if (act && !gs.Any(g => g.Jornada == st.Jornada))
            {
                var (hi, li) = ps.NextGameTeams();
                s.Games.Add(new CalGame { Number = n, Jornada = st.Jornada, HomeId = hi, AwayId = li, UserHome = hi == Me, Now = true });
            }

            // A series with no games takes today's jornada for both ends.
            s.J1 = s.Games.Count > 0 ? s.Games[0].Jornada : st.Jornada;
            s.J2 = s.Games.Count > 0 ? s.Games[^1].Jornada : st.Jornada;
            Finish(s, act);
            // Done and the W/L totals are overwritten from the playoff series itself, replacing
            // what Finish tallied from the listed games.
            s.Done = ps.Done;
            s.W = ps.HighId == Me ? ps.HighWins : ps.LowWins;
            s.L = ps.HighId == Me ? ps.LowWins : ps.HighWins;
            Series.Add(s);
        }
    }

    /// <summary>Recorre todo para la línea de victorias y derrotas, los rivales
    /// de la serie y la materia de las proyecciones, de un golpe.</summary>
    private (HashSet<int> Teams, Dictionary<int, List<int>> Days) LineAndDays()
    {
        var st = C.State;
        bool play = st.Phase == SeasonPhase.Regular;
        Current = Series.FindIndex(s => s.Now);
        // With no current series, the view opens on the first series at the start of the regular
        // season and on the last one otherwise.
        if (Current < 0) Current = play && st.Jornada <= 1 ? 0 : Series.Count - 1;
        int diff = 0;
        foreach (var s in Series.Where(x => !x.Playoff))
            foreach (var g in s.Games)
                if (g.Played)
                {
                    // Running margin of wins over losses in regular-season order: W, W, L gives 1,
                    // 2, 1.
                    diff += g.Win ? 1 : -1;
                    Line.Add((g.Jornada, diff, g.Id, g.Win));
                }

        // Los rivales con día sin jugar, para la proyección.
        var teams = new HashSet<int> { Me };
        // Every opponent goes in once, plus the user's team; these are the teams that get
        // projections and lines.
        foreach (var s in Series) teams.Add(s.OppId);
        var days = teams.ToDictionary(t => t, _ => new List<int>());
        foreach (var g in st.Schedule)
            if (!g.Played && g.Jornada >= st.Jornada)
            {
                if (days.TryGetValue(g.HomeId, out var a)) a.Add(g.Jornada);
                if (days.TryGetValue(g.AwayId, out var b)) b.Add(g.Jornada);
            }
        foreach (var s in Series)
            foreach (var g in s.Games)
                if (g.Game is null)
                {
                    // Games without a schedule entry still need a starter, so their jornada is
                    // added by hand; the indexer assumes both teams are already keys in days.
                    days[g.HomeId].Add(g.Jornada);
                    days[g.AwayId].Add(g.Jornada);
                }
        return (teams, days);
    }

    /// <summary>Lanzador probable <b>por juego</b> y, de paso, su récord y su ERA.</summary>
    private void ApplyStarters(Dictionary<int, Dictionary<int, ProbableStart>> proj)
    {
        foreach (var s in Series)
            foreach (var g in s.Games)
            {
                if (g.Played) continue; // un juego ya rodado no tiene «probable»
                if (proj.TryGetValue(g.AwayId, out var pa) && pa.TryGetValue(g.Jornada, out var aa)) g.AwayStart = aa;
                if (proj.TryGetValue(g.HomeId, out var ph) && ph.TryGetValue(g.Jornada, out var ah)) g.HomeStart = ah;
                if (g.AwayStart is { } a) Pitcher(a.PlayerId);
                if (g.HomeStart is { } h) Pitcher(h.PlayerId);
            }
    }

    /// <summary>Lo jugado de cada uno de los equipos en <i>una</i> recorrida.</summary>
    private Dictionary<int, List<ScheduledGame>> PlayedBy(HashSet<int> teams)
    {
        var played = teams.ToDictionary(t => t, _ => new List<ScheduledGame>());
        foreach (var g in C.State.Schedule.Where(g => g.Played).OrderBy(g => g.Jornada).ThenBy(g => g.Id))
        {
            if (played.TryGetValue(g.HomeId, out var h)) h.Add(g);
            if (played.TryGetValue(g.AwayId, out var a)) a.Add(g);
        }
        return played;
    }

    /// <summary>La línea de un equipo: récord, puesto, racha, bateador caliente,
    /// lesión principal y rivalidad.</summary>
    private void AddLine(int t, Dictionary<int, StandingRow> rows, Dictionary<int, List<ScheduledGame>> played)
    {
        var c = C;
        var st = c.State;
        // Every team in teams is expected to appear in the standings; a missing team throws here.
        var r = rows[t];
        var line = new CalTeamLine
        {
            Record = $"{r.W}-{r.L}",
            Rank = Ord[Math.Clamp(r.Rank - 1, 0, 7)] + " " + (r.Team.Zone == 0 ? "OCCIDENTAL" : "ORIENTAL"),
            Streak = r.Streak,
            StreakWin = r.Streak.StartsWith('G'),
            L10 = r.Last10,
            HomeRec = $"{r.HomeW}-{r.HomeL}",
            AwayRec = $"{r.AwayW}-{r.AwayL}"
        };

        // La forma de los últimos cinco.
        var lastFive = new List<GameResult>();
        var pl = played[t];
        // Walks from the newest played game backward and skips games with no stored result,
        // stopping at five results or at the season's start.
        for (int i = pl.Count - 1; i >= 0 && lastFive.Count < 5; i--)
        {
            var res = Result(pl[i].Id);
            if (res is not null) lastFive.Add(res);
        }
        if (SeasonOutlook.Hot(c.League, lastFive, t, 8) is { } hot)
        {
            line.HotName = c.League.Player(hot.PlayerId).LastName;
            line.HotId = hot.PlayerId;
            line.HotAvg = SeasonOutlook.FormatPct(hot.Avg);
        }
        if (SeasonOutlook.MainInjury(c.League, t) is { } inj)
        {
            line.InjName = inj.Item1.LastName + " " + (inj.Item1.IsPitcher ? "LANZ." : PositionInfo.Abbr(inj.Item1.Position));
            line.InjBack = $"J{st.Jornada + inj.Item2}";
            line.InjId = inj.Item1.Id;
        }
        Lines[t] = line;

        // El rival que la pantalla subraya: por el nivel de rivalidad y por la
        // cercanía en la tabla de la misma zona.
        if (t != Me)
        {
            var lv = Rivalries.Level(st, Me, t);
            if (lv != RivalryLevel.Cordial) Rivalry[t] = Rivalries.Word(lv).ToUpperInvariant();
            var mine = rows[Me];
            // This is games behind: with the user at 50-40 and the team at 48-41, (2 + 1) / 2 =
            // 1.5, within 2, so the team is a key rival.
            if (r.Team.Zone == mine.Team.Zone && Math.Abs((mine.W - r.W + (r.L - mine.L)) / 2.0) <= 2)
                KeyRivals.Add(t);
        }
    }

    /// <summary>El resultado de un juego, pedido una sola vez y recordado.</summary>
    private GameResult Result(int id)
    {
        // A null result is stored too, so a missing result is asked for only once.
        if (!_results.TryGetValue(id, out var r)) _results[id] = r = C.GetResult(id);
        return r;
    }

    /// <summary>El récord y el ERA de un lanzador, calculados una sola vez.</summary>
    private void Pitcher(int id)
    {
        if (PitchRec.ContainsKey(id)) return;
        var pl = C.Stats.PitchingFor(id, GamePhase.Regular);
        // With no outs recorded, the ERA is shown as "-.--"; the invariant culture keeps a dot as
        // the decimal separator.
        PitchRec[id] = (pl.W, pl.L, pl.Outs == 0 ? "-.--" : pl.Era.ToString("0.00", CultureInfo.InvariantCulture));
    }

    private CalGame Game(ScheduledGame g, int n, bool now)
    {
        var gm = new CalGame
        {
            Game = g, Number = n, Jornada = g.Jornada,
            AwayId = g.AwayId, HomeId = g.HomeId, UserHome = g.HomeId == Me,
            Played = g.Played, Now = now
        };
        if (!g.Played) return gm;

        gm.Win = g.WinnerId == Me;
        gm.Rf = gm.UserHome ? g.HomeRuns : g.AwayRuns;
        gm.Ra = gm.UserHome ? g.AwayRuns : g.HomeRuns;
        // El resultado completo solo hace falta para el jugador más valioso y los
        // pitchers de cada juego.
        var r = Result(g.Id);
        if (r is not null)
        {
            gm.Fig = GameFigura.Pick(r);
            gm.WinP = r.WinPitcherId;
            gm.LossP = r.LossPitcherId;
            if (gm.WinP is { } wp) Pitcher(wp);
            if (gm.LossP is { } lp) Pitcher(lp);
        }
        return gm;
    }

    private static void Finish(CalSeries s, bool now)
    {
        foreach (var g in s.Games)
            if (g.Played) { if (g.Win) s.W++; else s.L++; }
        s.Done = s.Games.Count > 0 && s.Games.All(g => g.Played);
        s.Now = now && !s.Done;
        // Una serie que todavía no se juega se mira por los rivales, no por
        // el resultado de los juegos que faltan.
        s.Future = !s.Done && !s.Now && s.Games.All(g => !g.Played);
    }

    // Cada victoria y cada derrota parten la línea en su jornada
    public readonly List<(int J, int Diff, int Id, bool Win)> Line = new();

    /// <summary>Las caras que se pueden mirar de una serie a través de sus
    /// juegos: las figuras y los abridores.</summary>
    public IEnumerable<(int TeamId, int PlayerId)> FacesOf(int index)
    {
        // An index outside the series list yields nothing.
        if (index < 0 || index >= Series.Count) yield break;
        foreach (var g in Series[index].Games)
        {
            if (g.Fig is not null) yield return (g.Fig.TeamId, g.Fig.PlayerId);
            if (g.AwayStart is { } a) yield return (g.AwayId, a.PlayerId);
            if (g.HomeStart is { } h) yield return (g.HomeId, h.PlayerId);
        }
    }
}
