using QualeNix.Awards;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.History;

/// <summary>
/// El archivo memorioso: colas de historia pendientes de guardar; Saved las
/// limpia una vez guardadas.
/// </summary>
public sealed class HistoryLog
{
    readonly CareerState _state;

    public HistoryLog(CareerState state) { _state = state; }

    public GameRecordBook Records { get; } = new();

    public List<PlayerEvent> PendingEvents { get; } = new();
    public List<DraftRow> PendingDrafts { get; } = new();
    public List<TradeRow> PendingTrades { get; } = new();

    /// <summary>Vetos a traspasos ya guardados.</summary>
    public List<int> PendingTradeVetoes { get; } = new();
    public List<TeamSeasonRow> PendingTeamSeasons { get; } = new();
    public List<SeriesRow> PendingSeries { get; } = new();
    public List<HallOfFameEntry> PendingHallOfFame { get; } = new();
    public List<HallOfFameClassInfo> PendingHallOfFameClasses { get; } = new();

    /// <summary>La última clase del Hall of Fame.</summary>
    public List<HallOfFameEntry> LastHallOfFameClass { get; } = new();

    /// <summary>Rangos pendientes de los marcadores; null = nada que escribir.</summary>
    public List<RankRow>? PendingRanks { get; set; }

    /// <summary>
    /// Every event is stamped with the season, jornada and phase current at the time of the call,
    /// not when it is saved.
    /// </summary>
    public void Log(PlayerEventKind kind, Player p, int teamId, int otherTeamId = 0, int num = 0, string detail = "") =>
        PendingEvents.Add(new PlayerEvent(p.Id, _state.SeasonNumber, _state.Jornada, kind, teamId, otherTeamId, num, detail, _state.Phase));

    /// <summary>Picks del draft que se cerró, con el dueño original de la elección si cambió de manos.</summary>
    public void LogDraft(League league, DraftState d)
    {
        foreach (var pk in d.Picks)
        {
            // A pick whose player is no longer in the league is skipped, so it leaves neither an
            // event nor a draft row.
            if (!league.Players.TryGetValue(pk.PlayerId, out var p)) continue;
            Log(PlayerEventKind.Drafted, p, pk.TeamId, num: pk.Number,
                detail: $"Draft de la {_state.SeasonNumber} SN: ronda {pk.Round}, elección #{pk.Number} de {league.Team(pk.TeamId).Abbr}");
            // Pick numbers are 1-based. The original owner is recorded only when the original
            // order covers the pick and that team differs from the one that chose; otherwise it is
            // null.
            int? formal = d.OriginalOrder.Count >= pk.Number && d.OriginalOrder[pk.Number - 1] != pk.TeamId
                ? d.OriginalOrder[pk.Number - 1] : (int?)null;
            PendingDrafts.Add(new DraftRow(_state.SeasonNumber, d.Year, pk.Round, pk.Number, pk.TeamId,
                p.Id, formal, p.Position, p.Age(d.Year), p.FullName, p.PotentialGrade));
        }
    }

    /// <summary>Un traspaso completo (jugadores y picks en ambas direcciones). Devuelve su id.</summary>
    public int LogTrade(Career c, int from, int to,
        IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get)
    {
        // The id is taken from the shared counter before the row is queued, so a veto can refer to
        // it even while the row is still pending.
        int id = _state.Trades.NextTradeId++;
        // OnlineClub requires both clubs to be human and the career to be online; one human side
        // gives Human, and no human side gives Inter.
        var kind = c.IsHuman(from) || c.IsHuman(to)
            ? (c.IsHuman(from) && c.IsHuman(to) && _state.Online ? TradeKind.OnlineClub : TradeKind.Human)
            : TradeKind.Inter;
        var row = new TradeRow
        {
            Id = id, Season = _state.SeasonNumber, Jornada = _state.Jornada, Phase = _state.Phase,
            TeamA = from, TeamB = to, Kind = kind,
        };
        // The give pieces travel from→to and the get pieces travel to→from. Each piece row keeps
        // its own sender and receiver.
        foreach (var (sender, receiver, sent) in new[] { (from, to, give), (to, from, get) })
            foreach (var piece in sent)
            {
                if (piece.IsPlayer)
                {
                    var p = c.League.Players.GetValueOrDefault(piece.PlayerId);
                    // A player missing from the league still gets a row, with an empty label.
                    string label = p == null ? "" : $"{p.FullName} ({PositionInfo.Abbr(p.Position)}, {p.Age(_state.Year)} años)";
                    row.Pieces.Add(new TradePieceRow(sender, receiver, piece.PlayerId, null, null, null, label));
                }
                else
                {
                    // A pick from an unknown original team is labelled "?" rather than failing.
                    string ot = c.League.Teams.FirstOrDefault(t => t.Id == piece.OriginalTeamId)?.Abbr ?? "?";
                    row.Pieces.Add(new TradePieceRow(sender, receiver, null, piece.Year, piece.Round,
                        piece.OriginalTeamId, $"R{piece.Round} · {ot} · {piece.Year}"));
                }
            }
        PendingTrades.Add(row);
        return id;
    }

    /// <summary>Veto a un traspaso ya logueado (si la fila salió de este mismo lote, la marca in situ).</summary>
    public void VetoTrade(int tradeId)
    {
        var row = PendingTrades.FirstOrDefault(t => t.Id == tradeId);
        // A row still in this batch is flagged directly; otherwise only the id is queued for a
        // trade already stored.
        if (row != null) row.Vetoed = true; else PendingTradeVetoes.Add(tradeId);
    }

    /// <summary>Lo pendiente quedó en disco: limpiar.</summary>
    public void Saved()
    {
        PendingEvents.Clear(); PendingDrafts.Clear(); PendingTrades.Clear(); PendingTradeVetoes.Clear();
        PendingTeamSeasons.Clear(); PendingSeries.Clear(); PendingHallOfFame.Clear(); PendingHallOfFameClasses.Clear();
        PendingRanks = null;
        // Unlike DropPending, this also marks the record book as written.
        Records.Dirty = false;
    }

    /// <summary>Se tira lo pendiente sin guardarlo.</summary>
    public void DropPending()
    {
        // Records.Dirty is left as it was, so record changes still count as unsaved.
        PendingEvents.Clear(); PendingDrafts.Clear(); PendingTrades.Clear(); PendingTradeVetoes.Clear();
        PendingTeamSeasons.Clear(); PendingSeries.Clear(); PendingHallOfFame.Clear(); PendingHallOfFameClasses.Clear();
        PendingRanks = null;
    }

    /// <summary>
    /// Fin de temporada: la fila de todos los clubes, las series con su MVP,
    /// los premios y el campeonato.
    /// </summary>
    public void SeasonEnd(Career c, SeasonSummary summary)
    {
        int season = c.State.SeasonNumber;
        var standings = c.AllStandings();

        // Rachas de esta campaña (solo regular).
        var runs = new Dictionary<int, (int Cur, int Worst, int MaxW, int MaxL)>();
        // Order matters here: games are walked by jornada and then by id so that streaks follow
        // the calendar. For W W L W the result is MaxW 2 and MaxL 1.
        foreach (var g in c.State.Schedule
                     .Where(g => g.Played && g.Phase == GamePhase.Regular)
                     .OrderBy(g => g.Jornada).ThenBy(g => g.Id))
            foreach (int t in new[] { g.HomeId, g.AwayId })
            {
                var r = runs.GetValueOrDefault(t);
                // A win resets the losing run and a loss resets the winning run. Games without a
                // winner count as losses for both clubs.
                if (g.WinnerId == t) { r.Cur++; r.Worst = 0; } else { r.Worst++; r.Cur = 0; }
                r.MaxW = Math.Max(r.MaxW, r.Cur);
                r.MaxL = Math.Max(r.MaxL, r.Worst);
                runs[t] = r;
            }

        // El jugador de más valor de la campaña por club.
        var bestValue = new Dictionary<int, (int PlayerId, double Value)>();
        // Only a strictly higher value replaces the current best, so on a tie the first player
        // seen is kept.
        foreach (var (playerId, (value, teamId)) in AwardCalculator.PlayerValues(c.Stats, c.League))
            if (!bestValue.TryGetValue(teamId, out var b) || value > b.Value)
                bestValue[teamId] = (playerId, value);

        foreach (var row in standings)
        {
            int teamId = row.Team.Id;
            var result = PlayoffResult.None;
            int maxSeed = 0;
            foreach (var s in c.State.Series)
            {
                if (!s.Involves(teamId)) continue;
                // The seed comes only from the round-1 series.
                if (s.Round == 1) maxSeed = s.HighId == teamId ? s.HighSeed : s.LowSeed;
                if (s.WinnerId == teamId)
                {                                    // campeón (ronda 3) deja "Campeón"
                    if (s.Round == 3) result = PlayoffResult.Champion;
                }
                else if (s.Done)
                {
                    // A finished series the club lost fixes its exit round. Winning sets a result
                    // only in round 3, so a club still alive keeps None.
                    result = s.Round switch
                    {
                        1 => PlayoffResult.Semifinal,
                        2 => PlayoffResult.ZoneFinal,
                        _ => PlayoffResult.NationalFinal,
                    };
                }
            }
            var rr = runs.GetValueOrDefault(teamId);
            PendingTeamSeasons.Add(new TeamSeasonRow(season, teamId, row.W, row.L, row.RS, row.RA, row.Team.Zone,
                row.Rank, result, maxSeed, rr.MaxW, rr.MaxL, bestValue.TryGetValue(teamId, out var o) ? o.PlayerId : null)
            {
                Leaders = TeamLeaders(c, teamId),
            });
        }

        // Promedios de la liga (carreras por aparición y ERA) para valorar al MVP de cada serie.
        var (bat, pit) = c.Stats.LeagueTotals(GamePhase.Regular);
        // These fallbacks apply when the league has no plate appearances or no outs, so the
        // division never runs on zero.
        double rpa = bat.PA == 0 ? 0.12 : (double)bat.RC / bat.PA;
        double lgEra = pit.Outs == 0 ? 4.50 : pit.Era;
        foreach (var s in c.State.Series.Where(s => s.Done))
        {
            var (mvp, card) = SeriesMvp(c, s, rpa, lgEra);
            // The filter on Done guarantees a winner, which the ! operator relies on.
            PendingSeries.Add(new SeriesRow(season, s.Id, s.Round, s.Zone, s.HighId, s.LowId, s.HighSeed, s.LowSeed, s.HighWins,
                s.LowWins, s.WinnerId!.Value, mvp, card));
        }

        // Premios de la temporada.
        foreach (var a in summary.Awards)
            if (c.League.Players.TryGetValue(a.PlayerId, out var p))
                Log(PlayerEventKind.Award, p, a.TeamId, detail: a.Detail.Length > 0 ? a.Name + " · " + a.Detail : a.Name);

        // Campeonato: para todo el plantel activo del club.
        if (summary.ChampionId is int champ)
            foreach (var p in c.League.ActiveRoster(champ))
                Log(PlayerEventKind.Champion, p, champ, detail: $"Campeón de la {season} Serie Nacional");
    }

    /// <summary>
    /// Los líderes del club en la campaña regular (HR, AVG, RBI; W, SO, SV).
    /// AVG pide un mínimo de PA. Empate → menor id de jugador.
    /// </summary>
    static List<TeamLeader> TeamLeaders(Career c, int teamId)
    {
        var bat = c.Stats.Batting.Where(kv => kv.Key.TeamId == teamId && kv.Key.Phase == GamePhase.Regular).ToList();
        var pit = c.Stats.Pitching.Where(kv => kv.Key.TeamId == teamId && kv.Key.Phase == GamePhase.Regular).ToList();
        var list = new List<TeamLeader>();
        double qual = AwardCalculator.TeamGames * AwardCalculator.QualPAPerGame;
        void Best<T>(string stat, List<KeyValuePair<StatKey, T>> src, Func<T, double> v, Func<double, string> fmt, Func<T, bool>? ok = null)
        {
            // Ties go to the lower player id. If nothing qualifies, FirstOrDefault yields a pair
            // whose Value is null.
            var b = src.Where(kv => ok == null || ok(kv.Value)).OrderByDescending(kv => v(kv.Value)).ThenBy(kv => kv.Key.PlayerId).FirstOrDefault();
            // A value of zero adds no leader, so a club with no home runs has no HR line.
            if (b.Value != null && v(b.Value) > 0) list.Add(new TeamLeader(stat, b.Key.PlayerId, v(b.Value), fmt(v(b.Value))));
        }
        Best("HR", bat, l => l.HR, x => x.ToString("0"));
        // AVG counts only players whose PA reach qual.
        Best("AVG", bat, l => l.Avg, x => x.ToString(".000"), l => l.PA >= qual);
        Best("RBI", bat, l => l.RBI, x => x.ToString("0"));
        Best("W", pit, l => l.W, x => x.ToString("0"));
        Best("SO", pit, l => l.SO, x => x.ToString("0"));
        Best("SV", pit, l => l.SV, x => x.ToString("0"));
        return list;
    }

    /// <summary>
    /// MVP de la serie: el jugador del ganador con más valor en sus juegos,
    /// con una línea resumen de pitcheo (si lanzó) o de bateo.
    /// </summary>
    static (int? Mvp, string Card) SeriesMvp(Career c, PlayoffSeries s, double rpa, double lgEra)
    {
        var bat = new Dictionary<int, BattingLine>();
        var pit = new Dictionary<int, PitchingLine>();
        foreach (int gid in s.GameIds)
        {
            var r = c.GetResult(gid);
            // Games without a stored result are skipped.
            if (r == null) continue;
            // Only the winning side's box score is gathered, so the MVP always comes from the
            // series winner.
            var win = r.Home.TeamId == s.WinnerId ? r.Home : r.Away;
            foreach (var bb in win.Batters)
                (bat.TryGetValue(bb.PlayerId, out var l) ? l : bat[bb.PlayerId] = new()).Add(bb.Line);
            foreach (var bp in win.Pitchers)
                (pit.TryGetValue(bp.PlayerId, out var l) ? l : pit[bp.PlayerId] = new()).Add(bp.Line);
        }
        int? mvp = null;
        double best = 0;
        // The walk is in ascending id with a strict >, so the lower id wins a tie. Because best
        // starts at 0, nobody with a non-positive value is chosen.
        foreach (int pid in bat.Keys.Union(pit.Keys).OrderBy(x => x))
        {
            double v = HallOfFame.SeasonValue(bat.GetValueOrDefault(pid), pit.GetValueOrDefault(pid), rpa, lgEra);
            if (v > best) (best, mvp) = (v, pid);
        }
        if (mvp == null) return (null, "");
        // The pitching card is used only when the MVP recorded at least one out; otherwise the
        // batting line is shown.
        if (pit.TryGetValue(mvp.Value, out var pl) && pl.Outs > 0)
            return (mvp, $"{pl.W}-{pl.L}, {pl.Era:0.00} PCL, {pl.SO} K{(pl.SV > 0 ? $", {pl.SV} SV" : "")}");
        var bl = bat[mvp.Value];
        return (mvp, $"{bl.H}-{bl.AB}, {bl.HR} HR, {bl.RBI} CI");
    }
}
