/*
 * Runs one career through its yearly cycle, with State.Phase deciding which methods act:
 * preseason, regular season, playoffs, offseason, draft, then StartSeason back to the regular
 * season. SimJornada is the daily step. It plays or collects each game of the jornada through
 * PlayGame and Record, hooks in award races, the Sub-23 league and the All-Star game, then EndDay
 * advances the jornada. ProcessOffseason, the draft methods, FinishDraft and StartSeason must run
 * in that order. State.UserTeamId names the team the engine acts for, and State.HumanTeamIds the
 * human teams. The cached _env and _topTeams must be dropped when rosters or standings change.
 */
using QualeNix.Awards;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Schedule;
using QualeNix.Sim;
using QualeNix.Trade;
using QualeNix.Util;

namespace QualeNix.Season;

/// <summary>
/// Temporada estilo Out of the Park: el usuario controla su equipo, pone la alineación y la
/// rotación, y el comisionado simula el resto. Aquí vive la lógica completa de la jornada.
/// </summary>
public sealed class Career
{
    /// <summary>
    /// Year of season number 1. SeasonNumberFor subtracts it and adds one, so 1961 gives 1 and 1975
    /// gives 15.
    /// </summary>
    public const int FirstSeasonYear = 1961;
    /// <summary>
    /// News items allowed per human team. AddNews multiplies it by the number of humans to get the
    /// total cap on State.News.
    /// </summary>
    public const int MaxNews = 400;

    /// <summary>
    /// Simulation environment built from League on first use and shared by every simulator and live
    /// game. Null means it is rebuilt on next use, which InvalidateEnvironment forces after roster
    /// changes.
    /// </summary>
    private SimEnvironment _env;
    /// <summary>
    /// Cache behind TopTeams. EndDay clears it, so the set is rebuilt at most once per jornada from
    /// that day's standings.
    /// </summary>
    private HashSet<int> _topTeams;

    /// <summary>
    /// Saved career data. Everything the season logic mutates (schedule, series, news, draft,
    /// trades, counters) lives here, so a save captures it.
    /// </summary>
    public CareerState State { get; }
    public League League { get; }
    /// <summary>
    /// Created from State.RngState in the constructor. Its state is copied back to State.RngState
    /// at the end of each jornada and at phase changes, so a reload continues the same stream.
    /// </summary>
    public Rng Rng { get; }
    /// <summary>Si hay store, el acta completa vive en disco, no en State.</summary>
    public ICareerStore Store { get; set; }

    /// <summary>Archivo histórico de la liga: eventos de jugadores y récords.</summary>
    public HistoryLog History { get; }

    /// <summary>
    /// Raised last in Record, after the result has been applied to the schedule, stats, history and
    /// caches, so subscribers see the updated state.
    /// </summary>
    public event Action<GameResult> GamePlayed;

    /// <summary>
    /// Tira el ambiente de simulación en caché; hay que llamarlo tras cambiar las plantillas.
    /// </summary>
    public void InvalidateEnvironment() => _env = null;

    /// <summary>Estadística agregada de toda la liga en la temporada curso.</summary>
    public SeasonStats Stats { get; } = new();

    /// <summary>Resultados pendientes de presentar al usuario (el nivel superior los drena).</summary>
    public List<GameResult> PendingResults { get; } = new();

    /// <summary>Resultados jugados en esta sesión, indexados por id.</summary>
    private readonly Dictionary<int, GameResult> _recent = new();

    /// <summary>Si se celebra el Juego de Estrellas tras la jornada 45.</summary>
    public bool AllStarEnabled { get; set; } = true;

    /// <summary>
    /// Builds the runtime around a loaded or new state: it restores the RNG stream, wraps the state
    /// in a HistoryLog and gives the league that same log, so both write to one archive.
    /// </summary>
    public Career(CareerState state, League league)
    {
        State = state;
        League = league;
        Rng = new Rng(state.RngState);
        History = new HistoryLog(state);
        // The news backfill below walks from the last item because AddNews inserts at index 0, so
        // the list runs newest to oldest. Assigning from the end gives older items smaller ids,
        // the same order new items would have received them.
        league.History = History;

        // Los ids de noticia vienen de estados viejos que no los llevaban.
        if (state.News.Any(n => n.Id == 0))
            for (var i = state.News.Count - 1; i >= 0; i--)
                if (state.News[i].Id == 0) state.News[i].Id = state.NextNewsId++;
    }

    /// <summary>El equipo del manager humano que actúa ahora.</summary>
    public Team UserTeam => League.Team(State.UserTeamId);

    /// <summary>Equipos controlados por humanos. Si el estado viene de un guardado que aún no
    /// la tenía, es solo su equipo.</summary>
    public IReadOnlyList<int> Humans => State.HumanTeamIds.Count > 0
        ? State.HumanTeamIds : [State.UserTeamId];

    /// <summary>
    /// Same fallback as Humans: with an empty list only State.UserTeamId counts as human.
    /// </summary>
    public bool IsHuman(int teamId) => State.HumanTeamIds.Count > 0
        ? State.HumanTeamIds.Contains(teamId) : teamId == State.UserTeamId;

    /// <summary>Añade una franquicia que se humaniza a mitad de temporada.</summary>
    public void AddHuman(int teamId)
    {
        // An empty list stands for "only the user team is human". Seeding it with that team first
        // keeps the team human once a second id turns the list non-empty.
        if (State.HumanTeamIds.Count == 0) State.HumanTeamIds.Add(State.UserTeamId);
        // Adding a team that is already human changes nothing.
        if (!State.HumanTeamIds.Contains(teamId)) State.HumanTeamIds.Add(teamId);
    }

    /// <summary>Devuelve una franquicia humanizada al comisionado.</summary>
    public void RemoveHuman(int teamId)
    {
        // Same seeding as AddHuman, so removing another team never drops the user team from an
        // implicit list.
        if (State.HumanTeamIds.Count == 0) State.HumanTeamIds.Add(State.UserTeamId);
        // Removing an id that is not in the list is a no-op.
        State.HumanTeamIds.Remove(teamId);
        // If the acting team is the one removed, the acting role passes to the first remaining
        // human.
        if (State.UserTeamId == teamId && State.HumanTeamIds.Count > 0)
            State.UserTeamId = State.HumanTeamIds[0];
    }

    /// <summary>
    /// Actúa como si ese equipo fuera el humano. Multijugador local: un hogar puede controlar
    /// varias franquicias y el motor decide todo en torno a "el" equipo. Al soltarlo, vuelve.
    /// </summary>
    public IDisposable ActAs(int teamId)
    {
        // The previous acting team is captured so disposing the handle puts it back. Nested ActAs
        // calls unwind correctly only when disposed in reverse order, as a using block does.
        var prev = State.UserTeamId;
        // Every method that reads State.UserTeamId (UserTeam, roster checks, draft turn, news
        // targets) now works for teamId until the handle is disposed.
        State.UserTeamId = teamId;
        return new Restore(() => State.UserTeamId = prev);
    }

    /// <summary>
    /// Disposable wrapper around one undo action, returned by ActAs.
    /// </summary>
    private sealed class Restore(Action undo) : IDisposable
    {
        private Action _undo = undo;
        /// <summary>
        /// The undo runs once. Later Dispose calls find _undo null and do nothing, so double
        /// disposal cannot restore a stale team.
        /// </summary>
        public void Dispose() { _undo?.Invoke(); _undo = null; }
    }

    /// <summary>
    /// "Mi equipo" pasa a ser este; en línea, lo que se sabe de cada jugador es lo que sabe
    /// ese equipo.
    /// </summary>
    public void SetViewer(int teamId)
    {
        // The viewer change is permanent, unlike ActAs, which restores the previous team.
        State.UserTeamId = teamId;
        // Offline, player knowledge is left as it is. Only online games keep per-team knowledge
        // that must be swapped in.
        if (!State.Online) return;
        // Each player's Knowledge is recomputed from what the viewing team has scouted, so screens
        // show that team's view.
        foreach (var p in League.Players.Values)
            p.Knowledge = Scouting.KnowledgeOf(State, p, teamId);
    }

    /// <summary>
    /// Example: 1961 gives 1, 1962 gives 2, and a year before 1961 gives zero or less.
    /// </summary>
    public static int SeasonNumberFor(int year) => year - FirstSeasonYear + 1;

    // -------------------------------------------------------------------
    // Creación y estado
    // -------------------------------------------------------------------

    /// <summary>Crea una carrera nueva con la liga generada para el año dado.</summary>
    public static Career New(string name, string userTeamAbbr, int year, ulong seed)
    {
        // One generator seeded from the caller's seed builds the league first.
        var rng = new Rng(seed);
        // League generation draws from rng, advancing it before the career takes it over.
        var league = LeagueGenerator.Create(rng, year);
        // First throws if no generated team has the given abbreviation, so an unknown abbreviation
        // aborts creation.
        var state = new CareerState
        {
            Name = name,
            Year = year,
            SeasonNumber = SeasonNumberFor(year),
            UserTeamId = league.Teams.First(t => t.Abbr == userTeamAbbr).Id,
            Phase = SeasonPhase.Preseason,
        };

        // The constructor builds Rng from the default RngState. The next line overwrites it.
        var career = new Career(state, league);
        // The career stream continues from where league generation left off instead of replaying
        // the seed.
        career.Rng.State = rng.State;
        career.State.Jornada = 0;

        // Staff setup receives the raw seed rather than the career Rng.
        Staff.StaffSystem.NewCareer(career, seed);

        // The welcome item is addressed only to the user team.
        career.Welcome(career.State.UserTeamId);
        return career;
    }

    public void Welcome(int teamId)
    {
        // Throws or fails inside League.Team if teamId is unknown; nothing is added in that case.
        var team = League.Team(teamId);
        // Tagged DIRECTIVA and unread, so it shows as new in that team's feed.
        AddNews("Bienvenido, GM",
            $"La dirección provincial te confía el equipo de {team.Province} ({team.Nickname}) " +
            $"para la {State.SeasonNumber} Serie Nacional. Revisa el Sub-23, fija tu alineación y rotación, y pulsa «Iniciar temporada».",
            "DIRECTIVA", teamId: teamId);
    }

    /// <summary>Antepone una noticia y recorta el feed a 400 por equipo humano.</summary>
    public void AddNews(string title, string body, string category = "LIGA",
        int? gameId = null, bool read = false, int? teamId = null)
    {
        // Newest first. Each item takes the next news id and is stamped with the current jornada
        // and phase.
        State.News.Insert(0, new NewsItem
        {
            Id = State.NextNewsId++,
            Jornada = State.Jornada,
            Phase = State.Phase,
            Category = category,
            GameId = gameId,
            Title = title,
            Body = body,
            Read = read,
            TeamId = teamId,
        });
        // Cada equipo humano tiene sus propias 400.
        var cap = MaxNews * Math.Max(1, Humans.Count);
        // The cap is MaxNews times the number of humans, at least one. With 2 humans the feed
        // holds 800 items and anything older is cut from the end of the list.
        if (State.News.Count > cap) State.News.RemoveRange(cap, State.News.Count - cap);
    }

    /// <summary>
    /// Lazy filter over State.News, delegated to NewsItem.VisibleTo. It is re-evaluated each time
    /// it is enumerated.
    /// </summary>
    public IEnumerable<NewsItem> NewsFor(int teamId) => State.News.Where(n => n.VisibleTo(teamId));

    // -------------------------------------------------------------------
    // Standings / queries
    // -------------------------------------------------------------------

    public List<StandingRow> ZoneStandings(Zone zone)
        => Standings.Zone(Standings.Compute(League, State.Schedule), zone, State.Schedule);

    /// <summary>
    /// Standings for every team, with both zones passed through Standings.Zone.
    /// </summary>
    public List<StandingRow> AllStandings()
    {
        // Computed from the whole schedule, which during playoffs also holds playoff games.
        var all = Standings.Compute(League, State.Schedule);
        // Both Zone calls receive the same list. The method returns that list from Compute, not
        // their results.
        Standings.Zone(all, Zone.Occidental, State.Schedule);
        Standings.Zone(all, Zone.Oriental, State.Schedule);
        return all;
    }

    /// <summary>
    /// Includes playoff games, since those are added to the same State.Schedule. Ordered by
    /// jornada, then by game id within a jornada.
    /// </summary>
    public IEnumerable<ScheduledGame> TeamGames(int teamId)
        => State.Schedule.Where(g => g.Involves(teamId)).OrderBy(g => g.Jornada).ThenBy(g => g.Id);

    /// <summary>Resultado de un juego: de memoria, del juego de hoy, o leído del acta en disco.</summary>
    public GameResult GetResult(int gameId)
    {
        // Results from this session are checked first. ProcessOffseason clears them at the turn of
        // the year.
        if (_recent.TryGetValue(gameId, out var r)) return r;

        // With no Store this is null, so games from earlier sessions or seasons have no result
        // here.
        var stored = Store?.LoadGame(gameId);
        // A stored result saved without a jornada takes it from its schedule entry. It stays 0 if
        // the game is no longer in the schedule.
        if (stored != null && stored.Jornada == 0)
            stored.Jornada = State.Schedule.FirstOrDefault(g => g.Id == gameId)?.Jornada ?? 0;
        return stored;
    }

    /// <summary>
    /// All on an empty sequence is true, so this also reports done once the schedule has been
    /// cleared in the offseason.
    /// </summary>
    public bool RegularSeasonDone => State.Schedule
        .Where(g => g.Phase == GamePhase.Regular).All(g => g.Played);

    /// <summary>Etiqueta de la fase actual para el título de la ventana.</summary>
    public string PhaseLabel => State.Phase switch
    {
        SeasonPhase.Regular => "Serie regular",
        SeasonPhase.Playoffs => "Postemporada",
        SeasonPhase.Offseason => "Fin de temporada",
        SeasonPhase.Preseason => "Pretemporada",
        SeasonPhase.Draft => "Draft de novatos",
        _ => "",
    };

    // -------------------------------------------------------------------
    // Juego de la jornada
    // -------------------------------------------------------------------

    /// <summary>
    /// Avanza una jornada: se juegan (o se recogen, si ya se jugaron) todos los juegos del día.
    /// </summary>
    public List<GameResult> SimJornada()
    {
        // Phases other than Regular and Playoffs fall through the switch and return an empty list
        // without advancing the jornada.
        var results = new List<GameResult>();

        switch (State.Phase)
        {
            // Regular season: play the day, update side competitions, close the day, then check
            // for the All-Star game and the end of the regular season.
            case SeasonPhase.Regular:
            {
                // El Juego de Estrellas pendiente se simula antes que la jornada.
                if (PendingAllStar != null) SimAllStarCore();

                // Every regular game of the current jornada, played or not. Games recorded online
                // or live earlier today are included.
                var reg = State.Schedule.Where(g => g.Phase == GamePhase.Regular && g.Jornada == State.Jornada).ToList();
                // Played games are collected through GetResult. PlayGame runs for unplayed games
                // and for played games whose result can no longer be found.
                foreach (var g in reg)
                    results.Add(g.Played ? GetResult(g.Id) ?? PlayGame(g) : PlayGame(g));

                // News and races read today's results before EndDay moves the jornada.
                ResultNews(results);
                UpdateRaces();
                // Sub23Day must run before EndDay because it picks its round from the current
                // jornada number.
                Sub23Day();
                // Kept before EndDay increments it, so the All-Star check below compares against
                // the jornada just played.
                var jornada = State.Jornada;
                // From here on State.Jornada already names the next day.
                EndDay(results);
                // AI trades run after the day closes, with the jornada already advanced.
                Trades.DailyAi(this);

                // El Juego de Estrellas se abre tras la jornada 45.
                if (jornada == AllStar.AfterJornada) OpenAllStar();

                // Checked after every regular jornada. The first time all regular games are
                // played, the Sub-23 final runs and StartPlayoffs switches the phase, so this
                // branch never repeats.
                if (RegularSeasonDone)
                {
                    Sub23Final();
                    StartPlayoffs();
                }

                break;
            }

            case SeasonPhase.Playoffs:
            {
                // CurrentRound is the lowest round with an unfinished series, or the highest round
                // when all are done. With round 1 finished and semifinals added, it gives 2.
                var round = CurrentRound();
                foreach (var s in State.Series.Where(s => s.Round == round && !s.Done).ToList())
                {
                    // Un juego por serie y día.
                    var g = PlayoffGameToday(s);
                    // Same collect-or-play rule as the regular season. The game comes from
                    // PlayoffGameToday, so one created earlier today is reused.
                    results.Add(g.Played ? GetResult(g.Id) ?? PlayGame(g) : PlayGame(g));

                    // Any game not won by the high seed counts for the low seed. The first side to
                    // four wins takes the series, so it lasts four to seven games.
                    if (g.WinnerId == s.HighId) s.HighWins++; else s.LowWins++;
                    if (s.HighWins >= 4) s.WinnerId = s.HighId;
                    else if (s.LowWins >= 4) s.WinnerId = s.LowId;

                    // Announced as soon as it ends, even if other series of the round are still
                    // going.
                    if (s.Done) SeriesFinished(s);
                }

                // News before EndDay, so items carry today's jornada.
                ResultNews(results);
                EndDay(results);

                // The next round, or the champion, is set up only once every series of this round
                // is done.
                if (State.Series.Where(s => s.Round == round).All(s => s.Done))
                    AdvancePlayoffRound(round);

                break;
            }
        }

        return results;
    }

    /// <summary>El juego de playoff de hoy de una serie, creándolo si no existe todavía.</summary>
    private ScheduledGame PlayoffGameToday(PlayoffSeries s)
    {
        // At most one game per series per jornada. A game created earlier today, for example by
        // UserGameToday, is found and reused.
        var existing = State.Schedule.FirstOrDefault(
            g => g.SeriesId == s.Id && g.Jornada == State.Jornada);
        // Returned even if already played. Callers check Played.
        if (existing != null) return existing;

        // NextGameTeams decides host and visitor from the series' state.
        var (hostId, visitorId) = s.NextGameTeams();
        var g = new ScheduledGame
        {
            Id = State.NextGameId++,
            Jornada = State.Jornada,
            HomeId = hostId,
            AwayId = visitorId,
            Phase = GamePhase.Playoff,
            SeriesId = s.Id,
        };
        // The new game goes into both the schedule and the series' game list, under the next game
        // id.
        State.Schedule.Add(g);
        s.GameIds.Add(g.Id);
        return g;
    }

    /// <summary>El juego del usuario para hoy, si le toca jugar.</summary>
    public ScheduledGame UserGameToday()
    {
        var me = State.UserTeamId;

        switch (State.Phase)
        {
            case SeasonPhase.Regular:
                // Only unplayed games, so once the user's game is recorded this returns null for
                // the rest of the jornada.
                return State.Schedule.FirstOrDefault(g =>
                    !g.Played && g.Phase == GamePhase.Regular && g.Jornada == State.Jornada && g.Involves(me));

            case SeasonPhase.Playoffs:
            {
                var round = CurrentRound();
                // Null when the user's team is not in the current round or its series is over.
                var series = State.Series.FirstOrDefault(s => s.Round == round && !s.Done && s.Involves(me));
                if (series == null) return null;
                // Calling this creates today's playoff game if needed. SimJornada later reuses
                // that same game.
                var g = PlayoffGameToday(series);
                return g.Played ? null : g;
            }
        }

        return null;
    }

    /// <summary>Juego en vivo a pelota para un juego programado.</summary>
    public LiveGame StartLiveGame(ScheduledGame g)
    {
        // Si el Juego de Estrellas sigue pendiente, se simula antes del juego de liga.
        if (PendingAllStar != null && g.Phase == GamePhase.Regular) SimAllStar();

        // The live game gets the cached environment and the career Rng, so playing live advances
        // the same stream as simulated games.
        _env ??= SimEnvironment.From(League);
        return new LiveGame(League, Rng, _env, g, State.SeasonNumber, State.UserTeamId,
            TopTeams(), State.Year, RivalPressure, null);
    }

    /// <summary>
    /// El simulador de la temporada, todo cableado: los primeros de cada zona, el año, la
    /// rivalidad y los equipos humanos.
    /// </summary>
    public GameSimulator NewSimulator(Rng rng) => new(League, rng, _env ??= SimEnvironment.From(League))
    {
        TopTeams = TopTeams(),
        Year = State.Year,
        RivalGame = RivalPressure,
        HumanTeam = IsHuman,
    };

    /// <summary>Si el juego entre dos equipos se juega con presión de rivalidad.</summary>
    private bool RivalPressure(int a, int b) => Rivalries.Pressure(Rivalries.Level(State, a, b));

    /// <summary>
    /// Registra un resultado jugado fuera (en línea), solo si es un juego de hoy aún sin jugar
    /// en serie regular o postemporada.
    /// </summary>
    public bool RecordOnline(GameResult r)
    {
        // Only a known, unplayed game is accepted.
        var g = State.Schedule.FirstOrDefault(x => x.Id == r.GameId);
        if (g == null || g.Played) return false;
        // The game must also belong to the current jornada, and the phase must be Regular or
        // Playoffs. Otherwise it returns false and nothing changes.
        if (g.Jornada != State.Jornada
            || State.Phase is not (SeasonPhase.Regular or SeasonPhase.Playoffs)) return false;
        // Goes through the same Record path as simulated games, so stats, history and injuries
        // apply identically.
        Record(g, r);
        return true;
    }

    // -------------------------------------------------------------------
    // Engine: games, injuries, roster ticks
    // -------------------------------------------------------------------

    /// <summary>Los cuatro primeros de cada zona; se recalcula cada jornada.</summary>
    public HashSet<int> TopTeams() => _topTeams ??= ZoneStandings(Zone.Occidental)
        .Take(4)
        .Concat(ZoneStandings(Zone.Oriental).Take(4))
        .Select(r => r.Team.Id).ToHashSet();

    /// <summary>Terminar un juego en vivo y simular el resto de la jornada.</summary>
    public List<GameResult> FinishLiveGame(LiveGame live)
    {
        // Throws unless the live game is over and has a result.
        if (!live.Finished || live.Result == null) throw new InvalidOperationException("El juego no ha terminado.");
        // Skipped if the game is already recorded, for example through RecordOnline, so the result
        // is never applied twice.
        if (!live.Game.Played) Record(live.Game, live.Result);
        // The rest of the jornada is simulated. SimJornada finds this game played and takes its
        // result from _recent.
        return SimJornada();
    }

    /// <summary>Varias jornadas seguidas. Para en el Juego de Estrellas si se pide.</summary>
    public List<GameResult> SimJornadas(int count, bool stopAtAllStar = false)
    {
        // Accumulates the results of every jornada played.
        var results = new List<GameResult>();
        // Stops early when the phase changes, for example when the regular season ends partway
        // through the count.
        var startPhase = State.Phase;
        // A count of zero or less plays nothing.
        for (var i = 0; i < count; i++)
        {
            if (State.Phase != startPhase) break;
            // Offline only: AllStarBreak is false online, where the All-Star game is simulated
            // when it opens.
            if (stopAtAllStar && AllStarBreak) break;
            results.AddRange(SimJornada());
        }
        return results;
    }

    /// <summary>Jornadas que faltan para terminar la serie actual (series de tres jornadas).</summary>
    public int JornadasLeftInSeries =>
        State.Phase == SeasonPhase.Regular ? 3 - ((State.Jornada - 1) % 3) : 0;

    /// <summary>
    /// In the regular season it plays JornadasLeftInSeries, with three-jornada series: jornada 1
    /// gives 3, jornada 2 gives 2, jornada 3 gives 1, jornada 4 gives 3 again.
    /// </summary>
    public List<GameResult> SimToSeriesEnd(bool stopAtAllStar = false)
    {
        if (State.Phase == SeasonPhase.Regular)
            return SimJornadas(JornadasLeftInSeries, stopAtAllStar);
        // Offseason, draft and preseason return an empty list.
        if (State.Phase != SeasonPhase.Playoffs) return new List<GameResult>();

        // En postemporada, hasta que termine la serie del usuario o, si no juega, la ronda entera.
        var results = new List<GameResult>();
        // Round and user series are captured before simulating. If the user has no series in this
        // round, the loop waits for the whole round.
        var round = CurrentRound();
        var mine = State.Series.FirstOrDefault(s => s.Round == round && s.Involves(State.UserTeamId));

        // Also stops when the playoffs end, and never runs more than 10 jornadas.
        for (var guard = 0; State.Phase == SeasonPhase.Playoffs && guard++ < 10;)
        {
            // Each playoff jornada plays one game per open series of the round.
            results.AddRange(SimJornada());
            // mine is the same object SimJornada updates, so Done reflects today's game.
            if (mine != null ? mine.Done : State.Series.Where(s => s.Round == round).All(s => s.Done))
                break;
        }
        return results;
    }

    /// <summary>Jornadas que quedan en la serie regular.</summary>
    public int RegularJornadasLeft =>
        State.Phase == SeasonPhase.Regular ? HistoryQueries.RegularJornadas - State.Jornada + 1 : 0;

    /// <summary>Simula hasta el final de la fase actual, parando en el Juego de Estrellas si se pide.</summary>
    public void SimToPhaseEnd(bool stopAtAllStar = false)
    {
        // Only Regular and Playoffs advance.
        var phase = State.Phase;
        // Any other phase returns without simulating.
        if (phase is not (SeasonPhase.Regular or SeasonPhase.Playoffs)) return;
        // The loop runs until the phase changes, with a 1000-jornada guard. With stopAtAllStar it
        // also stops at a pending offline All-Star game.
        var guard = 0;
        while (State.Phase == phase && guard++ < 1000 && !(stopAtAllStar && AllStarBreak)) SimJornada();
    }

    /// <summary>Simula hasta el próximo juego del equipo del usuario.</summary>
    public void SimToNextUserGame(bool stopAtAllStar = false)
    {
        // Stops on a phase change or after 30 jornadas, even if the user's team has not played.
        var startPhase = State.Phase;
        // Counts jornadas simulated, for the 30-jornada limit.
        var guard = 0;
        while (State.Phase == startPhase && guard++ < 30)
        {
            // Checked before each jornada, so it never simulates past an offline All-Star break
            // when asked to stop.
            if (stopAtAllStar && AllStarBreak) return;
            // Each call plays one full jornada for every team.
            var res = SimJornada();
            // Returns after the first jornada in which the user's team appears in any result.
            if (res.Any(r => r.Home.TeamId == State.UserTeamId || r.Away.TeamId == State.UserTeamId)) return;
        }
    }

    /// <summary>
    /// Writes result items only for sides that are human.
    /// </summary>
    private void ResultNews(List<GameResult> results)
    {
        // Solo los resultados de los equipos humanos.
        foreach (var g in results)
            foreach (var id in new[] { g.Home.TeamId, g.Away.TeamId })
            {
                // A game between two human teams yields one item for each, each worded from that
                // team's side.
                if (!IsHuman(id)) continue;
                var home = League.Team(g.Home.TeamId);
                var away = League.Team(g.Away.TeamId);
                // A tie or lower home score treats the away team as the winner in the text.
                var homeWon = g.Home.Runs > g.Away.Runs;
                var win = homeWon ? home : away;
                var lose = homeWon ? away : home;
                var winRuns = homeWon ? g.Home.Runs : g.Away.Runs;
                var loseRuns = homeWon ? g.Away.Runs : g.Home.Runs;
                // The title reads Victoria or Derrota from the point of view of the team the item
                // is for.
                var title = $"{(win.Id == id ? "Victoria" : "Derrota")}: {win.Abbr} {winRuns}, {lose.Abbr} {loseRuns}";
                // The number of innings is mentioned only for extra-inning games, more than 9.
                var body = $"{win.Province} vence {winRuns}-{loseRuns} a {lose.Province}{(g.Innings > 9 ? $" en {g.Innings} entradas" : "")} en el estadio {home.Ballpark}.";
                // Already marked read, tagged RESULTADO, linked to the game id and addressed to
                // that team only.
                AddNews(title, body, "RESULTADO", g.GameId, read: true, teamId: id);
            }
    }

    /// <summary>
    /// Simulates one scheduled game and records it.
    /// </summary>
    private GameResult PlayGame(ScheduledGame g)
    {
        // Built here as well in case no simulator or live game has created the environment yet.
        _env ??= SimEnvironment.From(League);
        // Each game gets a fresh simulator wired to the career Rng, so every game advances the
        // shared stream.
        var sim = NewSimulator(Rng);
        var result = sim.Play(g, State.SeasonNumber);
        // The result is applied before it is returned, so the caller sees the game already marked
        // played.
        Record(g, result);
        return result;
    }

    /// <summary>
    /// Applies a finished result everywhere. Simulated, live and online games all pass through
    /// here, which keeps their effects identical.
    /// </summary>
    private void Record(ScheduledGame g, GameResult r)
    {
        // The schedule entry is marked played and scored before Rivalries.OnGame, which receives
        // the updated game.
        g.Played = true;
        g.HomeRuns = r.Home.Runs;
        g.AwayRuns = r.Away.Runs;
        g.Innings = r.Innings;
        Rivalries.OnGame(this, g);

        // Season totals. The All-Star game never comes through Record, so its numbers stay out of
        // them.
        Stats.Apply(r);

        // Debut: primera aparición en un box score.
        foreach (var id in r.Home.Batters.Select(b => b.PlayerId)
            .Concat(r.Home.Pitchers.Select(p => p.PlayerId))
            .Concat(r.Away.Batters.Select(b => b.PlayerId))
            .Concat(r.Away.Pitchers.Select(p => p.PlayerId)))
        {
            // Every player listed in either box score, batters and pitchers of both sides, is
            // visited.
            var p = League.Player(id);
            // A player is logged as debuting the first time any box score lists him while
            // DebutSeason is unset.
            if (p.DebutSeason == null)
            {
                p.DebutSeason = State.SeasonNumber;
                History.Log(PlayerEventKind.Debut, p, p.TeamId, 0, 0, "Debut en la Serie Nacional");
            }
            // Set for every listed player, debut or not, so it tracks the last season he appeared.
            p.LastSeason = State.SeasonNumber;
        }

        // League records are checked against this box score.
        History.Records.Apply(r);

        // AfterGame returns the players hurt in this game. Its callback lets each team learn about
        // a player at a base rate of 0.03, scaled by that team's staff.
        var injured = PlayerSystems.AfterGame(League, r, IsHuman, Rng,
            (p, team) => Scouting.Learn(State, p, team, 0.03 * Staff.StaffEffects.LearnScale(League, team)));
        // Each injured player gets a history entry whatever his team.
        foreach (var p in injured)
        {
            History.Log(PlayerEventKind.Injury, p, p.TeamId, 0, p.InjuredJornadas,
                $"Lesionado: fuera {p.InjuredJornadas} jornada{(p.InjuredJornadas == 1 ? "" : "s")}");
            // News about the injury goes only to human teams, in the NÓMINA category.
            if (IsHuman(p.TeamId))
                AddNews($"Lesión: {p.FullName}",
                    $"{p.FullName} ({PositionInfo.Abbr(p.Position)}) estará fuera {p.InjuredJornadas} " +
                    $"jornada{(p.InjuredJornadas == 1 ? "" : "s")}.",
                    "NÓMINA", teamId: p.TeamId);
        }

        // Queued for display, cached for GetResult, then announced, in that order, after every
        // other effect is applied.
        PendingResults.Add(r);
        _recent[r.GameId] = r;
        GamePlayed?.Invoke(r);
    }

    /// <summary>La carrera por cada premio, jornada a jornada, y los titulares que ella cambia.</summary>
    private void UpdateRaces()
    {
        // Nothing happens before AwardRaces.FirstJornada or outside the regular season.
        if (State.Phase != SeasonPhase.Regular || State.Jornada < AwardRaces.FirstJornada) return;
        // A race saved for an earlier season is ignored, so each season's race starts from
        // nothing.
        var old = State.Races is { Season: var s } sr && s == State.SeasonNumber ? sr : null;
        // Once a race is marked final it is never recomputed.
        if (old is { Final: true }) return;
        // Full standings, shared by the race computation and the games-played map.
        var sections = AllStandings();
        // Games played per team is W plus L. Teams missing from the map count as 0 through
        // GetValueOrDefault.
        var games = sections.ToDictionary(x => x.Team.Id, x => x.W + x.L);
        // The previous race and whether the regular season is over are passed in along with the
        // current jornada.
        var race = AwardRaces.Compute(League, Stats, State.SeasonNumber, State.Jornada, sections, id => games.GetValueOrDefault(id), old, RegularSeasonDone);
        // Replaced every jornada while the race is open.
        State.Races = race;
        // Headlines compare the old and new race and are addressed only to human teams.
        foreach (var (team, title, body) in AwardRaces.Headlines(League, old, race, Humans))
            AddNews(title, body, AwardRaces.NewsCategory, teamId: team);
    }

    // -------------------------------------------------------------------

    private void EndDay(List<GameResult> results)
    {
        // Daily upkeep after all of the day's games. Results drive player effects, with rivalry
        // level between two teams scaling morale.
        PlayerSystems.AfterJornada(League, results, State.Year, (a, b) => Rivalries.MoraleFactor(Rivalries.Level(State, a, b)));
        // Injured players heal one day.
        PlayerSystems.HealDay(League);
        // Recovery for every player.
        GameSimulator.Recover(League);
        // TopTeams then recomputes from standings that include today's games.
        _topTeams = null;   // los primeros de cada zona se recalculan en la jornada siguiente

        // The jornada advances only here, after all upkeep for the day.
        State.Jornada++;
        // Copied back so a save taken now resumes the same random stream.
        State.RngState = Rng.State;
    }

    // -------------------------------------------------------------------
    // All-Star
    // -------------------------------------------------------------------

    /// <summary>El Juego de Estrellas de esta temporada, si existe ya.</summary>
    public AllStarState CurrentAllStar =>
        State.AllStar is { Season: var s } a && s == State.SeasonNumber ? a : null;

    /// <summary>El Juego de Estrellas que falta por jugar, si es que tocaba.</summary>
    public AllStarState PendingAllStar =>
        CurrentAllStar is { Done: false } a ? a : null;

    /// <summary>Si hay Juego de Estrellas pendiente fuera de línea.</summary>
    public bool AllStarBreak => PendingAllStar != null && !State.Online;

    /// <summary>Zona del equipo del usuario — la cabecera de su sección en el informe.</summary>
    public Zone UserAllStarZone => UserTeam.Zone;

    /// <summary>Los seleccionados de un equipo, o ninguno si no estuvo entre ellos.</summary>
    public List<AllStarPick> AllStarPicksOf(int teamId) =>
        CurrentAllStar?.AllPicks.Where(k => k.TeamId == teamId).ToList() ?? [];

    /// <summary>El lado del Juego de Estrellas por el que juega la zona de un equipo.</summary>
    public int AllStarSideOf(int teamId) => AllStar.TeamIdOf(League.Team(teamId).Zone);

    /// <summary>Generador propio del Juego de Estrellas, fijo para cada temporada.</summary>
    private Rng AllStarRng(AllStarState st) =>
        new(Rng.State ^ AllStar.RngSalt ^ (ulong)st.Season);

    /// <summary>
    /// Opens this season's All-Star game after its jornada.
    /// </summary>
    private void OpenAllStar()
    {
        // Opens once per season. It is skipped when disabled, outside the regular season, or when
        // this season already has an All-Star state, played or not.
        if (!(AllStarEnabled && State.Phase == SeasonPhase.Regular) || CurrentAllStar != null) return;

        // Standings and stats used for the selections already include the jornada just played.
        var standings = AllStandings();
        var games = standings.ToDictionary(x => x.Team.Id, x => x.W + x.L);
        // State.Jornada - 1 because EndDay has already advanced the counter. Closing jornada 45
        // passes 45.
        var state = AllStar.Build(League, Stats, State.SeasonNumber, State.Jornada - 1, standings,
            id => games.GetValueOrDefault(id));

        // From here CurrentAllStar is set and PendingAllStar reports it until a result exists.
        State.AllStar = state;
        // The host team supplies the ballpark and province for the announcement.
        var host = League.Team(state.HostTeamId);

        // Formats a pick as full name, position abbreviation and team abbreviation.
        string PickLine(AllStarPick k) =>
            $"{League.Player(k.PlayerId).FullName} ({PositionInfo.Abbr(k.Position)}, {League.Team(k.TeamId).Abbr})";

        // Lists one side's roster grouped into starters, bench, starting pitchers and relievers,
        // with the side's name in upper case.
        string RosterText(AllStarRoster roster) => roster.Name.ToUpperInvariant() + "\n" + string.Join("\n",
            new[] { ("Titulares", AllStarRole.Titular), ("Banca", AllStarRole.Banca), ("Abridores", AllStarRole.Abridor), ("Relevistas", AllStarRole.Relevista) }
                .Select(x => x.Item1 + ": " + string.Join(", ", roster.Of(x.Item2).Select(PickLine))));

        // League-wide item, with no team id, listing both full rosters.
        AddNews("Juego de Estrellas: Occidente contra Oriente",
            $"Tras la jornada {state.Jornada}, la fórmula de los premios elige a los mejores de cada zona, con al menos un jugador de cada equipo. " +
            $"Se juega en el estadio {host.Ballpark} ({host.Province}); {AllStar.ZoneName(state.HomeZone)} batea de local. " +
            "Sus números no cuentan en la temporada.\n\n" + RosterText(state.Occidente) + "\n\n" + RosterText(state.Oriente), AllStar.NewsCategory);

        // Each human team with at least one selected player also gets a personal item.
        foreach (var teamId in Humans)
        {
            var picks = AllStarPicksOf(teamId);
            // Humans with no selected players get no personal item.
            if (picks.Count == 0) continue;

            // Singular title for one player, count in the title for several.
            var title = picks.Count == 1 ? "Tu jugador en el Juego de Estrellas"
                                         : $"{picks.Count} de tus jugadores al Juego de Estrellas";
            // Offline, the item reminds that the game must be settled before the next jornada.
            // SimJornada and StartLiveGame enforce this by simulating it first.
            var body = string.Join("\n", picks.Select(k => PickLine(k) + " · " + RoleName(k.Role)))
                       + (State.Online ? "" : "\n\nJuégalo o simúlalo antes de la próxima jornada.");
            // Filed under the All-Star news category and addressed to that team only.
            AddNews(title, body, AllStar.NewsCategory, teamId: teamId);
        }

        // En línea el Juego de Estrellas se simula al abrirse.
        if (State.Online) SimAllStarCore();
    }

    /// <summary>
    /// Any role other than the first three reads as relevista.
    /// </summary>
    private static string RoleName(AllStarRole r) => r switch
    {
        AllStarRole.Titular => "titular",
        AllStarRole.Banca => "banca",
        AllStarRole.Abridor => "abridor",
        _ => "relevista",
    };

    /// <summary>El Juego de Estrellas de esta temporada, armado para simularlo.</summary>
    public AllStarGame BuildAllStarGame()
    {
        // Null when this season has no All-Star state.
        var st = CurrentAllStar;
        if (st == null) return null;
        // The shared environment is created if needed and handed to AllStar.BuildGame with the
        // season's picks.
        _env ??= SimEnvironment.From(League);
        // Built from the season's state even after the game has been played.
        return AllStar.BuildGame(League, st, State.Year, _env);
    }

    /// <summary>
    /// El Juego de Estrellas pendiente listo para jugarlo en vivo; solo fuera de línea.
    /// </summary>
    public (AllStarGame Duelo, LiveGame Vivo)? StartAllStarLive()
    {
        // Null online, where the game is simulated when it opens, or when no game is pending.
        if (PendingAllStar is not { } st || State.Online) return null;

        // Not null here, because PendingAllStar implies CurrentAllStar exists.
        var duelo = BuildAllStarGame();
        // Runs on its own generator, so live play does not advance the career Rng. The user plays
        // for the side of their team's zone.
        var live = new LiveGame(duelo.League, AllStarRng(st), duelo.Env, duelo.Game,
            State.SeasonNumber, AllStarSideOf(State.UserTeamId), null, State.Year, null, duelo.ParkAbbr);
        // Both the built game and the live session are returned so the caller can show and finish
        // it.
        return (duelo, live);
    }

    /// <summary>Cierra el Juego de Estrellas jugado en vivo. Devuelve el error, o null.</summary>
    public string FinishAllStar(LiveGame live)
    {
        // Checks run in order and the first failure is returned as text. Nothing is recorded on
        // failure.
        if (PendingAllStar == null) return "No hay Juego de Estrellas pendiente.";
        // The game must be over and have a result.
        if (!live.Finished || live.Result == null) return "El juego no ha terminado.";
        // The game id must equal 800000 plus the season number, for example 800012 in season 12.
        if (live.Game.Id != 800000 + State.SeasonNumber) return "Ese no es el Juego de Estrellas.";
        // Recorded as played live. Season stats and the schedule are untouched, as in the
        // simulated path.
        FinishAllStarCore(live.Result, true);
        // Saved when a Store is set.
        Store?.Save(this);
        return null;
    }

    // Reproducible: misma temporada, misma pelota.
    public AllStarResult SimAllStar()
    {
        // Saves only when a game was actually played. With nothing pending it returns null and
        // saves nothing.
        var stParcial = SimAllStarCore();
        if (stParcial != null) Store?.Save(this);
        return stParcial;
    }

    private AllStarResult SimAllStarCore()
    {
        // Null when no game is pending, so repeated calls are harmless.
        if (PendingAllStar is not { } st) return null;

        // The game comes from BuildAllStarGame and is played with the All-Star generator.
        var duelo = BuildAllStarGame();
        // Uses AllStarRng, not the career Rng, and skips Record, so season stats, injuries and the
        // schedule are untouched.
        var sim = new GameSimulator(duelo.League, AllStarRng(st), duelo.Env)
        {
            Year    = State.Year,
            ParkAbbr = duelo.ParkAbbr,
        };

        // Marked as simulated rather than played live.
        return FinishAllStarCore(sim.Play(duelo.Game, State.SeasonNumber), false);
    }

    private AllStarResult FinishAllStarCore(GameResult r, bool live)
    {
        // Read again here, from the same pending state both callers checked.
        var st = PendingAllStar;
        // The Occidente line is found by team id, whichever side batted at home.
        var occ = r.Home.TeamId == AllStar.OccidenteTeamId ? r.Home : r.Away;
        // The other line is whichever one was not picked for Occidente.
        var ori = ReferenceEquals(occ, r.Home) ? r.Away : r.Home;

        // Occidente wins only with strictly more runs. Otherwise the Oriente side is named winner.
        var winner = occ.Runs > ori.Runs ? AllStar.OccidenteTeamId : AllStar.OrienteTeamId;
        // The MVP comes from the winning side's lines. The id may be null.
        var (mvpId, mvpLine) = AllStar.Mvp(r, winner);

        // The MVP's team is looked up among the season's picks. It is null when there is no MVP or
        // no matching pick.
        var result = new AllStarResult
        {
            OccidenteRuns = occ.Runs,
            OrienteRuns = ori.Runs,
            Innings = r.Innings,
            MvpId = mvpId,
            MvpLine = mvpLine,
            MvpTeamId = mvpId is { } id ? st.PickOf(id)?.TeamId : null,
            PlayedLive = live,
            Box = r,
        };
        // Attached to the season's All-Star state, which EndSeason adds to the summary when that
        // state reports Done.
        st.Result = result;

        // Cada seleccionado se lleva el premio del Juego de Estrellas.
        foreach (var sel in new[] { st.Occidente, st.Oriente }) foreach (var k in sel.Picks)
        {
            // Selected players no longer in the league are skipped.
            if (!League.Players.TryGetValue(k.PlayerId, out var p)) continue;
            // Every pick gets the All-Star award and a history entry. The MVP's award detail
            // replaces the side name.
            var mvp = k.PlayerId == mvpId;
            // One award per pick, tagged with the All-Star season.
            p.Awards.Add(new PlayerAward { Season = st.Season, Name = AllStar.AwardName, Detail = mvp ? AllStar.MvpDetail : sel.Name });
            // The history entry also names the side and, for the MVP, the MVP title.
            History.Log(PlayerEventKind.Award, p, k.TeamId, 0, 0, "Juego de Estrellas · " + sel.Name + (mvp ? " · Jugador Más Valioso" : ""));
        }

        // The host team supplies the ballpark named in the story.
        var host = League.Team(st.HostTeamId);
        // Win and lose hold the side names in text.
        var win = winner == AllStar.OccidenteTeamId ? "Occidente" : "Oriente";
        var lose = winner == AllStar.OccidenteTeamId ? "Oriente" : "Occidente";
        // The score is shown winner first, so 5-3 whatever side batted at home.
        var hi = Math.Max(occ.Runs, ori.Runs);
        var lo = Math.Min(occ.Runs, ori.Runs);
        // The MVP paragraph appears only when an MVP id exists and that player is still in the
        // league. His team falls back to his current one if no pick matched.
        var mvp2 = mvpId is { } x && League.Players.TryGetValue(x, out var mvpP)
            ? $"\n\nJugador Más Valioso: {mvpP.FullName} ({League.Team(result.MvpTeamId ?? mvpP.TeamId).Abbr}), " +
              $"{mvpLine}."
            : "";

        // Title with the winning side and score first.
        var gana = $"Juego de Estrellas: {win} {hi}, {lose} {lo}";
        // Innings are noted only past 9, as in regular game news.
        var cuerpo = $"{win} vence {hi}-{lo} a {lose}" +
            $"{(r.Innings > 9 ? $" en {r.Innings} entradas" : "")} en el estadio {host.Ballpark}." + mvp2;
        // League-wide item with no team id.
        AddNews(gana, cuerpo, AllStar.NewsCategory);
        return result;
    }

    // -------------------------------------------------------------------
    // Sub-23
    // -------------------------------------------------------------------

    /// <summary>La liga Sub-23 de esta temporada, si existe ya.</summary>
    public Sub23State CurrentSub23 =>
        State.Sub23 is { Season: var s } a && s == State.SeasonNumber ? a : null;

    /// <summary>
    /// Delegates to Sub23League. A null current season is passed through as is.
    /// </summary>
    public List<Sub23Row> Sub23Standings(Zone? zone = null) => Sub23League.Standings(League, CurrentSub23, zone);

    /// <summary>
    /// The latest round's games.
    /// </summary>
    public List<Sub23Game> Sub23LatestResults()
    {
        // Null until this season's Sub-23 league exists.
        var s = CurrentSub23;
        // Empty until the first round has been played, LastRound 0.
        return s is { LastRound: > 0 } ? s.Games.Where(g => g.Round == s.LastRound).ToList() : new List<Sub23Game>();
    }

    /// <summary>
    /// Empty when this season has no Sub-23 league or the round has no games.
    /// </summary>
    public List<Sub23Game> Sub23Round(int round) =>
        CurrentSub23?.Games.Where(g => g.Round == round).ToList() ?? new List<Sub23Game>();

    /// <summary>
    /// Regular rounds and final games of one team, ordered by round.
    /// </summary>
    public List<Sub23Game> Sub23TeamGames(int teamId)
    {
        // Null when the current season has no Sub-23 state.
        var s = CurrentSub23;
        return s != null
            ? s.Games.Concat(s.Final).Where(g => g.Involves(teamId)).OrderBy(g => g.Round).ToList()
            : new List<Sub23Game>();
    }

    /// <summary>Jornada de la próxima ronda Sub-23, o null si ya no quedan.</summary>
    public int? Sub23NextJornada =>
        CurrentSub23 is { } s && s.LastRound < Sub23League.Rounds ? Sub23League.JornadaOf(s.LastRound + 1) : null;

    /// <summary>
    /// Returns this season's Sub-23 league, creating it only during the regular season. Other
    /// phases get null when none exists.
    /// </summary>
    private Sub23State EnsureSub23()
    {
        // An existing league of this season is reused.
        var state = CurrentSub23;
        if (state != null) return state;
        // Outside the regular season no league is created.
        if (State.Phase != SeasonPhase.Regular) return null;

        // Seeded from the career RNG state, a salt and the year on a separate generator, so
        // creating it does not advance Rng.
        State.Sub23 = Sub23League.NewSeason(League, State.SeasonNumber,
            new Rng(Rng.State ^ Sub23League.RngSalt ^ (ulong)State.Year));
        // A league created mid-season counts rounds already due as played. At jornada 10 with
        // Every 3, LastRound becomes 3, so rounds 1 to 3 are skipped rather than replayed.
        State.Sub23.LastRound = (State.Jornada - 1) / Sub23League.Every;
        return State.Sub23;
    }

    /// <summary>
    /// Per-round generator mixing the current Rng state, the salt, the round shifted 40 bits and
    /// the year. It does not advance the career Rng.
    /// </summary>
    private Rng Sub23Rng(int round) =>
        new(Rng.State ^ Sub23League.RngSalt ^ ((ulong)round << 40) ^ (ulong)State.Year);

    /// <summary>Una ronda del Sub-23 cada tres jornadas del calendario.</summary>
    private void Sub23Day()
    {
        // A round falls only on jornadas divisible by Every.
        if (State.Jornada % Sub23League.Every != 0) return;
        // With Every 3, jornada 9 plays round 3.
        var round = State.Jornada / Sub23League.Every;
        // Round numbers outside 1 to Rounds play nothing.
        if (round is < 1 or > Sub23League.Rounds) return;
        // Creates the league on demand if StartSeason did not.
        var state = EnsureSub23();
        // A round already played, or counted as passed, is never replayed.
        if (state == null || round <= state.LastRound) return;
        // Plays the whole round for all Sub-23 teams.
        Sub23League.PlayRound(League, state, round, State.Year, Sub23Rng(round));
    }

    /// <summary>
    /// Al terminar la serie regular: la final Sub-23 entre los líderes de las dos zonas.
    /// </summary>
    private void Sub23Final()
    {
        // May create the league if it does not exist yet, since the phase is still Regular at this
        // point.
        var state = EnsureSub23();
        // The final is played once. A missing or finished league is left alone.
        if (state is not { Done: false }) return;
        // The final's generator is built with round value 31.
        Sub23League.PlayFinal(League, state, State.Year, Sub23Rng(31));

        // No news unless both champion and runner-up are set.
        if (state.ChampionId is not { } champ || state.RunnerUpId is not { } runner) return;
        var champTeam = League.Team(champ);
        var runnerTeam = League.Team(runner);
        // Each final game is listed with the winner's abbreviation and score first, with innings
        // noted when the game went past 7.
        var scores = string.Join(", ", state.Final.Select(g =>
            $"{League.Team(g.WinnerId.Value).Abbr} {Math.Max(g.HomeRuns, g.AwayRuns)}-{Math.Min(g.HomeRuns, g.AwayRuns)}" +
            (g.Innings > 7 ? $" ({g.Innings} ent.)" : "")));
        // League-wide item with no team id.
        AddNews(champTeam.Province + " gana la Liga Sub-23",
            $"{champTeam.Province} vence {Sub23League.FinalScore(state)} a {runnerTeam.Province} en la final Sub-23, entre los líderes de las dos zonas ({scores}).",
            "SUB-23");
    }

    // -------------------------------------------------------------------
    // Postemporada
    // -------------------------------------------------------------------

    /// <summary>Ronda de playoff a jugar (1, cuartos; 2, semifinal; 3, final).</summary>
    private int CurrentRound() => State.Series.Count == 0
        ? 0
        : State.Series.Where(s => !s.Done).Select(s => s.Round)
            .DefaultIfEmpty(State.Series.Max(s => s.Round)).Min();

    /// <summary>
    /// Starts the postseason from the final regular-season standings.
    /// </summary>
    private void StartPlayoffs()
    {
        // Phase switches first, so SimJornada's playoff branch runs from the next call.
        State.Phase = SeasonPhase.Playoffs;

        // Los cuartos se cruzan según la tabla de cada zona: 1 contra 4 y 2 contra 3.
        var cuartos = new List<string>();
        // Same pairing for each zone, Occidental first.
        foreach (var zone in new[] { Zone.Occidental, Zone.Oriental })
        {
            // Zone standings at the close of the regular season.
            var standings = ZoneStandings(zone);
            // Only the top four of each zone qualify.
            var top = standings.Take(4).ToList();
            // Seeds by position: 1 plays 4 and 2 plays 3, and each series keeps both seeds for the
            // semifinal pairing.
            AddSeries(1, zone, top[0], 1, top[3], 4);
            AddSeries(1, zone, top[1], 2, top[2], 3);
            // Builds the text line listing each zone's qualifiers with their records.
            cuartos.Add((zone == Zone.Occidental ? "Occidente" : "Oriente") + ": " +
                        string.Join(", ", top.Select((r, i) => $"{i + 1}. {r.Team.Province} ({r.W}-{r.L})")));
        }

        // Each human team gets the full bracket plus whether it qualified.
        foreach (var me in Humans)
        {
            // A team qualifies if it appears on either side of any series.
            var qualified = State.Series.Any(s => s.HighId == me || s.LowId == me);
            AddNews("Termina la serie regular", $"Clasificados a la postemporada:\n{string.Join("\n", cuartos)}" +
                (qualified ? $"\n\n¡{League.Team(me).Province} está en los playoffs!"
                           : $"\n\n{League.Team(me).Province} queda fuera de la postemporada."), "POSTEMPORADA", teamId: me);
        }
    }

    private void AddSeries(int round, Zone? zone, StandingRow high, int highSeed,
        StandingRow low, int lowSeed)
    {
        // Each series takes the next series id. Zone is null only for the final.
        State.Series.Add(new PlayoffSeries
        {
            Id = State.NextSeriesId++,
            Round = round,
            Zone = zone,
            HighId = high.Team.Id,
            HighSeed = highSeed,
            LowId = low.Team.Id,
            LowSeed = lowSeed,
        });
    }

    /// <summary>
    /// Rivalries update first, then the series is announced.
    /// </summary>
    private void SeriesFinished(PlayoffSeries s)
    {
        Rivalries.OnSeries(this, s);
        // Winner and loser are read with Value, since both are set once the series is done.
        var winner = League.Team(s.WinnerId.Value);
        var loser = League.Team(s.LoserId.Value);
        // Games are counted as h + l, so a 4-2 series took 6 games.
        var h = Math.Max(s.HighWins, s.LowWins);
        var l = Math.Min(s.HighWins, s.LowWins);
        var title = $"{s.RoundName}: {winner.Province} gana {h}-{l}";
        var body = $"{winner.Province} elimina a {loser.Province} en {h + l} juegos.";

        // Round 3 is the final and is announced league-wide.
        if (s.Round == 3)
        {
            AddNews(title, body, "POSTEMPORADA");
            return;
        }

        // Las series anteriores a la final solo se anuncian a los humanos que las jugaron.
        foreach (var me in new[] { s.HighId, s.LowId }.Where(IsHuman))
            AddNews(title, body, "POSTEMPORADA", teamId: me);
    }

    private void AdvancePlayoffRound(int round)
    {
        // Standings keyed by team id supply the rows for the new series.
        var all = AllStandings().ToDictionary(r => r.Team.Id);

        // Round 1 done: semifinals are built within each zone.
        if (round == 1)
        {
            // Semifinal de cada zona entre los dos ganadores de cuartos, por siembra.
            foreach (var zone in new[] { Zone.Occidental, Zone.Oriental })
            {
                // Winners keep the seed they entered with and are sorted so the better, lower seed
                // is the high side. If seeds 4 and 2 advance, seed 2 is high.
                var winners = State.Series.Where(s => s.Round == 1 && s.Zone == zone)
                    .Select(s => (id: s.WinnerId.Value, seed: s.WinnerId == s.HighId ? s.HighSeed : s.LowSeed))
                    .OrderBy(x => x.seed)
                    .ToList();
                // Each semifinal stays in its zone and takes round number 2.
                AddSeries(2, zone, all[winners[0].id], winners[0].seed, all[winners[1].id], winners[1].seed);
            }
        }
        else if (round == 2)
        {
            // La final: el campeón de zona con mejor marca es el de arriba.
            var finalists = State.Series.Where(s => s.Round == 2)
                .Select(s => all[s.WinnerId.Value])
                .OrderByDescending(r => r.Pct)
                .ThenByDescending(r => r.Diff)
                .ToList();
            // The final pairs the two zone champions. Higher winning percentage, then run
            // differential, gets seed 1 and the high side.
            AddSeries(3, null, finalists[0], 1, finalists[1], 2);
        }
        else
        {
            // Round 3 done: the final decides champion and runner-up.
            var final = State.Series.First(s => s.Round == 3);
            // Champion and runner-up are stored before EndSeason, which reads both.
            State.ChampionId = final.WinnerId;
            State.RunnerUpId = final.LoserId;
            // Closes the season and switches to the offseason.
            EndSeason();
        }
    }

    /// <summary>Resumen de la temporada recién terminada.</summary>
    public SeasonSummary LastSummary { get; private set; }

    /// <summary>El resumen más reciente, del archivo o el recién cerrado.</summary>
    public SeasonSummary LatestSeasonSummary() => Store?.SeasonSummaries().FirstOrDefault() ?? LastSummary;

    /// <summary>El resumen de una temporada concreta, venga del recién cerrado o del archivo.</summary>
    public SeasonSummary SeasonSummaryFor(int season) =>
        Store?.SeasonSummaries().FirstOrDefault(s => s.Season == season) ??
        (LastSummary is { } x && x.Season == season ? LastSummary : null);

    /// <summary>
    /// Closes the season: awards, Sub-23 and All-Star go into one summary, then it is announced,
    /// archived and saved.
    /// </summary>
    private void EndSeason()
    {
        // Offseason set first, so ProcessOffseason can follow.
        State.Phase = SeasonPhase.Offseason;

        // Final standings, playoffs included, feed the awards.
        var standings = AllStandings();
        // Computed from season stats and standings, with champion and runner-up passed in.
        var summary = AwardCalculator.Compute(League, Stats, State.SeasonNumber, State.Year,
            State.ChampionId, State.RunnerUpId, standings, AwardCalculator.TeamGames);
        // Kept in memory for LatestSeasonSummary and SeasonSummaryFor when there is no Store.
        LastSummary = summary;

        // El Sub-23 y el Juego de Estrellas de esta temporada van en el mismo resumen.
        if (State.Sub23 is { Season: var n } sub && n == State.SeasonNumber)
        {
            // Sub-23 champion, runner-up and final score are added only when the Sub-23 league
            // belongs to this season.
            summary.Sub23ChampionId = sub.ChampionId;
            summary.Sub23RunnerUpId = sub.RunnerUpId;
            summary.Sub23Final = Sub23League.FinalScore(sub);
        }
        // An All-Star game is added only if it belongs to this season and reports Done.
        if (State.AllStar is { Done: true } star && star.Season == State.SeasonNumber)
            summary.AllStar = star;

        // Awards go to players, then staff and history see the complete summary.
        PlayerSystems.RecordAwards(League, summary);
        Staff.StaffSystem.SeasonEnd(this, summary);
        History.SeasonEnd(this, summary);

        // ChampionId was set just before, by AdvancePlayoffRound.
        var champ = League.Team(State.ChampionId.Value);
        var body = $"¡{champ.Province} ({champ.Nickname}) es el campeón de la {State.SeasonNumber} Serie Nacional!\n\n" +
            string.Join("\n", summary.Awards.Select(a =>
                $"{a.Name}: {League.Player(a.PlayerId).FullName} ({League.Team(a.TeamId).Abbr}) — {a.Detail}"));
        // League-wide item listing the champion and every award.
        AddNews($"{champ.Province} campeón nacional", body, "POSTEMPORADA");

        // The summary is archived before the career is saved.
        Store?.SaveSeasonSummary(summary);
        Store?.Save(this);
    }

    // -------------------------------------------------------------------
    // Offseason
    // -------------------------------------------------------------------

    /// <summary>
    /// Cierra el año: retiros, desarrollo, contratos y agencia libre, y abre el draft de novatos.
    /// </summary>
    public OffseasonReport ProcessOffseason()
    {
        // Throws outside the offseason, so it cannot run twice in one year.
        if (State.Phase != SeasonPhase.Offseason) throw new InvalidOperationException("No es fin de temporada.");

        // El archivo se sella antes del receso: si algo revienta después, la temporada
        // recién cerrada no queda sin su resumen de premios.
        Store?.Save(this);
        // Rivalries and staff close the year before anything else changes.
        Rivalries.SeasonEnd(this);
        Staff.StaffSystem.CloseReceso(this);

        // El orden del draft se fija contra los records de la temporada recién cerrada,
        // antes de que el envejecimiento los cambie.
        var draftOrder = Draft.BuildOrder(League, State.Schedule);
        // Year and season number for the season being prepared.
        var newYear = State.Year + 1;
        var newNumber = State.SeasonNumber + 1;

        // Los picks que nadie negoció siguen del peor al mejor; los traspasados, de su dueño.
        var perRound = draftOrder.Count / 3;
        // Three rounds share the order evenly, so perRound is a third of its length. With 48
        // entries, index 20 falls in round 20/16 + 1 = 2. Each slot's owner is looked up for that
        // year and round.
        var draftOwners = draftOrder.Select((t, i) => Trades.Owner(State.Trades, newYear, i / perRound + 1, t)).ToList();

        // Ownership entries for the new year's draft are removed after draftOwners has read them.
        // Keys are matched by their year prefix.
        foreach (var k in State.Trades.PickOwners.Keys.Where(k => k.StartsWith($"{newYear}-", StringComparison.Ordinal)).ToList())
            State.Trades.PickOwners.Remove(k);
        // Offers still unanswered expire at the turn of the year.
        foreach (var o in State.Trades.Offers.Where(o => o.Status == OfferStatus.Nueva))
            o.Status = OfferStatus.Caducada;

        // Retirements and development for the new year, drawn from the career Rng.
        var report = PlayerDevelopment.RunOffseason(League, newYear, newNumber, Rng);

        // Contract renewals and departures. Human teams are passed in as IsHuman for the market to
        // consult.
        var market = Market.RunContracts(League, newYear, Rng, IsHuman);
        // Only AI teams age out players here. Their releases join the report.
        foreach (var t in League.Teams.Where(t => !IsHuman(t.Id)))
            report.Released.AddRange(RosterAI.AgeOut(League, t, newYear, Rng));

        // AI teams sign free agents against the market just built.
        Market.AiSignings(League, newYear, Rng, IsHuman, market);
        // The market is kept in the report for the caller.
        report.Market = market;

        // Counters move on and everything scoped to the old season is cleared. Jornada returns to
        // 0 and the phase becomes Draft.
        State.Year = newYear;
        State.SeasonNumber = newNumber;
        State.Phase = SeasonPhase.Draft;
        State.Schedule.Clear();
        State.Series.Clear();
        State.ChampionId = null;
        State.RunnerUpId = null;
        State.Jornada = 0;
        Stats.Clear();
        State.Races = null;
        State.AllStar = null;
        State.Sub23 = null;
        // Cached results and pending display results of the old season are dropped too.
        _recent.Clear();
        PendingResults.Clear();

        // Each human team gets its own items for retirements, forced call-ups, potential changes,
        // renewals and departures.
        foreach (var me in Humans)
        {
            // Retired players still carry the team they left.
            var retirees = report.Retired.Where(p => p.TeamId == me).ToList();
            if (retirees.Count > 0)
                AddNews($"Retiros en el equipo",
                    string.Join("\n", retirees.Select(p => $"{p.FullName} ({PositionInfo.Abbr(p.Position)}, {p.Age(newYear)} años)")), "NÓMINA", teamId: me);

            // Players who must leave the Sub-23 now. StartSeason releases any still there.
            var mustMove = RosterAI.MustMoveUp(League, me, newYear).ToList();
            if (mustMove.Count > 0)
                AddNews($"Deben subir del Sub-23",
                    "Cumplieron 24 años y ya no pueden jugar en el Sub-23. Súbalos a la nómina durante la pretemporada " +
                    "o se irán como agentes libres al iniciar la temporada:\n" +
                    string.Join("\n", mustMove.Select(p => $"{p.FullName} ({PositionInfo.Abbr(p.Position)}, {p.Age(newYear)} años)")), "SUB-23", teamId: me);

            // Grade changes of this team's players, shown as old grade to current grade.
            var moved = report.GradeChanges.Where(c => c.P.TeamId == me).ToList();
            if (moved.Count > 0)
                AddNews($"Cambios de potencial", string.Join("\n",
                    moved.Select(c => $"{c.P.FullName}: {c.Grade} → {c.P.PotentialGrade}")), "SUB-23", teamId: me);

            // Renewals of this team's players, looked up by the team the market recorded for each
            // player.
            var signed = market.Renewed.Where(p => market.TeamOf[p.Id] == me).ToList();
            if (signed.Count > 0)
                AddNews($"Contratos renovados", string.Join("\n",
                    signed.Select(p => $"{p.FullName}: {PlayerText.Cup(p.Contract.Salary)} por {p.Contract.Years} temporada{(p.Contract.Years == 1 ? "" : "s")}")), "NÓMINA", teamId: me);

            // Departures from this team, found the same way through the market's team map.
            var leaving = market.Departed.Where(p => market.TeamOf[p.Id] == me).ToList();
            if (leaving.Count > 0)
                AddNews($"Se van como agentes libres", string.Join("\n",
                    leaving.Select(p =>
                    {
                        var to = market.Signed.FirstOrDefault(x => ReferenceEquals(x.Player, p)).To;
                        return $"{p.FullName} ({PositionInfo.Abbr(p.Position)}){(to != null ? " firma con " + to.Province : " sigue sin equipo")}";
                    })), "NÓMINA", teamId: me);
        }

        // Hall of Fame voting runs after retirements are settled.
        HallOfFame.RunReceso(this);

        // Prospects are generated with the career Rng. The callback records what each human team
        // knows of each prospect.
        var prospects = Draft.BuildPool(League, newYear, PlayerGenerator.For(League, Rng), Humans,
            (p, team, k) => Scouting.SetKnown(State, p, team, k));
        // Order holds current pick owners and OriginalOrder the teams as ranked. The pool holds
        // prospect ids.
        State.Draft = new DraftState
        {
            Year = newYear,
            Order = draftOwners,
            OriginalOrder = draftOrder,
            Pool = prospects.Select(p => p.Id).ToList(),
        };

        // Each human team learns the size of the draft and its own pick numbers.
        foreach (var me in Humans)
        {
            var team = League.Team(me);
            // Pick numbers are 1-based positions in the owner list, so a team owning slots 3 and
            // 19 sees "3, 19".
            var myPicks = draftOwners.Select((t, i) => (t, number: i + 1))
                .Where(x => x.t == me).Select(x => x.number).ToList();

            // Tells the team how many prospects there are, how many picks there are, and its own
            // picks or none.
            AddNews("Abre el draft de novatos",
                $"{prospects.Count} prospectos de 16 a 19 años de todas las provincias. Se eligen {draftOwners.Count} en 3 rondas, " +
                "en orden inverso a la tabla. " +
                (myPicks.Count != 0
                    ? $"{team.Province} elige en {(myPicks.Count == 1 ? "el puesto" : "los puestos")} {string.Join(", ", myPicks)}."
                    : team.Province + " no tiene picks en este draft."),
                "SUB-23", teamId: me);
        }

        // The RNG state and the whole career are saved at the start of the draft.
        State.RngState = Rng.State;
        Store?.Save(this);
        return report;
    }

    // -------------------------------------------------------------------
    // Draft
    // -------------------------------------------------------------------

    /// <summary>Si el equipo del usuario está eligiendo ahora en el draft.</summary>
    public bool UserOnTheClock =>
        State.Phase == SeasonPhase.Draft && State.Draft is { Done: false } d && d.OnTheClock == State.UserTeamId;

    /// <summary>
    /// Returns the running draft or throws. Used by methods that must not run outside the draft.
    /// </summary>
    private DraftState OpenDraft()
    {
        // Throws outside the Draft phase or when no draft state exists.
        if (State.Phase != SeasonPhase.Draft || State.Draft == null) throw new InvalidOperationException("No hay draft en curso.");
        return State.Draft;
    }

    /// <summary>Elige jugador del draft en el turno del usuario.</summary>
    public string DraftPlayer(int playerId)
    {
        // Returns an error text instead of throwing.
        if (State.Phase != SeasonPhase.Draft || State.Draft == null) return "No hay draft en curso.";
        // Only the user team's turn is accepted.
        if (!UserOnTheClock) return "No es tu turno en el draft.";
        // The player must be both in DraftPool status and in this draft's pool.
        if (!(League.Players.TryGetValue(playerId, out var p) && p.Status == PlayerStatus.DraftPool)
            || !State.Draft.Pool.Contains(playerId)) return "El jugador no está disponible en el draft.";
        // Rivalries see the pick before Draft.Apply records it.
        Rivalries.OnDraftPick(this, State.Draft, p, State.UserTeamId);
        // Records the pick for the user team.
        Draft.Apply(State.Draft, p, State.UserTeamId);
        // The career is saved after each user pick.
        Store?.Save(this);
        return null;
    }

    /// <summary>Elige jugador del draft por un equipo concreto, si es su turno.</summary>
    public string DraftPickFor(int teamId, int playerId)
    {
        // Same checks as DraftPlayer, but for whatever team is on the clock, and without saving.
        if (State.Phase != SeasonPhase.Draft || State.Draft is not { Done: false } d) return "No hay draft en curso.";
        // A pick is accepted only when the given team is on the clock.
        if (d.OnTheClock != teamId) return "No es tu turno en el draft.";
        // The player must still be in the draft pool.
        if (!(League.Players.TryGetValue(playerId, out var p) && p.Status == PlayerStatus.DraftPool)
            || !d.Pool.Contains(playerId)) return "El jugador no está disponible en el draft.";
        // Same order as DraftPlayer: rivalry hook, then Draft.Apply.
        Rivalries.OnDraftPick(this, d, p, teamId);
        Draft.Apply(d, p, teamId);
        // Returns null on success, like the other draft actions.
        return null;
    }

    /// <summary>La IA elige por quien esté en turno.</summary>
    public DraftPick DraftAutoPick() =>
        State.Phase == SeasonPhase.Draft && State.Draft is { Done: false } d ? AiDraftPick(d) : null;

    /// <summary>Una elección de la IA, si no le toca al usuario.</summary>
    public DraftPick DraftAdvance()
    {
        // Throws outside the draft.
        var d = OpenDraft();
        // Null when the draft is done or the user is on the clock, so it never picks for the user.
        if (d.Done || UserOnTheClock) return null;
        // Picks for whichever team is on the clock.
        return AiDraftPick(d);
    }

    /// <summary>La IA elige hasta que le toque al usuario o termine el draft.</summary>
    public List<DraftPick> DraftToUserTurn()
    {
        // Throws outside the draft.
        var d = OpenDraft();
        // Collects every pick made by the AI.
        var made = new List<DraftPick>();
        while (!d.Done && !UserOnTheClock) made.Add(AiDraftPick(d));
        // Returns the picks made in order.
        return made;
    }

    /// <summary>La IA completa el resto del draft.</summary>
    public List<DraftPick> DraftSimRest()
    {
        // Throws outside the draft.
        var d = OpenDraft();
        // Collects every remaining pick.
        var made = new List<DraftPick>();
        while (!d.Done) made.Add(AiDraftPick(d));
        // Returns the picks made in order.
        return made;
    }

    /// <summary>Lista de preferencias de un GM humano para cuando la IA elija por él.</summary>
    public string SetDraftPrefs(int teamId, IReadOnlyList<int> prospectIds)
    {
        // Works in the Draft phase only.
        var d = State.Phase == SeasonPhase.Draft ? State.Draft : null;
        if (d == null) return "No hay draft en curso.";
        // AI teams cannot hold a list.
        if (!IsHuman(teamId)) return "Solo un GM humano tiene lista de preferencias.";
        // Duplicates are dropped, keeping first occurrences in order.
        var ids = prospectIds.Distinct().ToList();
        // Rejected whole if any id is not in this draft's pool.
        if (ids.Any(id => !d.Pool.Contains(id))) return "Uno de los jugadores no está en el draft.";
        // Replaces any earlier list for the team.
        d.Prefs[teamId] = ids;
        return null;
    }

    /// <summary>Elección automática: la lista de preferencias del humano, o el criterio de la IA.</summary>
    private DraftPick AiDraftPick(DraftState d)
    {
        // Throws if nobody is on the clock.
        var team = League.Team(d.OnTheClock.Value);
        // Prospects still available, for the AI's choice.
        var pool = Draft.Available(League, d);

        Player choice = null;

        // A human team with a list gets its first listed prospect still in DraftPool. Players
        // already taken are skipped.
        if (IsHuman(team.Id) && d.Prefs.TryGetValue(team.Id, out var prefs))
            foreach (var id in prefs)
                if (League.Players.TryGetValue(id, out var pr) && pr.Status == PlayerStatus.DraftPool) { choice = pr; break; }

        // Otherwise the AI chooses from the available pool. It throws when nothing is left.
        var p = choice ?? Draft.AiChoice(League, team, pool, d.Year, Rng)
            ?? throw new InvalidOperationException("No quedan prospectos en el draft.");
        // The rivalry hook runs before the pick is applied, as in the user paths.
        Rivalries.OnDraftPick(this, d, p, team.Id);
        return Draft.Apply(d, p, team.Id);
    }

    public DraftReport FinishDraft()
    {
        // Throws outside the draft or before the last pick.
        var drafting = OpenDraft();
        if (!drafting.Done) throw new InvalidOperationException("El draft no ha terminado.");
        // The year used for ages and Sub-23 refills.
        var year = State.Year;
        // The draft is logged to history before unpicked prospects are removed.
        History.LogDraft(League, drafting);

        // Los que nadie eligió salen de la liga.
        var undrafted = 0;
        // Unpicked prospects are removed from the league entirely and counted.
        foreach (var id in drafting.Pool)
            if (League.Players.TryGetValue(id, out var left) && left.Status == PlayerStatus.DraftPool)
            {
                League.Players.Remove(id);
                undrafted++;
            }

        var released = new List<Player>();
        // Only AI teams are trimmed. Humans get a warning and must release in preseason, which
        // StartSeason enforces.
        foreach (var t in League.Teams.Where(t => !IsHuman(t.Id)))
            released.AddRange(TrimSub23(t.Id));

        // The player generator draws from the career Rng.
        var generator = PlayerGenerator.For(League, Rng);
        var refills = new List<Player>();
        // Every team, human included, gets Sub-23 refills.
        foreach (var t in League.Teams)
            refills.AddRange(RosterAI.RefillSub23(League, t, year, generator));

        // The draft is over. From here StartSeason can run.
        State.Phase = SeasonPhase.Preseason;

        // Formats a pick as number, name, position, age, birthplace and team.
        string PickLine(DraftPick k)
        {
            var p = League.Player(k.PlayerId);
            return $"#{k.Number} {p.FullName}, {PositionInfo.Abbr(p.Position)}, {p.Age(year)} años, de {p.BirthPlace} ({League.Team(k.TeamId).Abbr})";
        }

        // Each human team gets its picks, the top three picks, any refills and any Sub-23 excess.
        foreach (var me in Humans)
        {
            // The team's own picks, in draft order.
            var mine = drafting.Picks.Where(k => k.TeamId == me).ToList();
            // Own picks first when there are any, then the top three of the draft.
            AddNews("Draft de novatos: resultados",
                (mine.Count > 0 ? "Tus elecciones:\n" + string.Join("\n", mine.Select(PickLine)) + "\n\n" : "") +
                "Primeros del draft:\n" + string.Join("\n", drafting.Picks.Take(3).Select(PickLine)), "SUB-23", teamId: me);

            // Refills sorted by potential grade, then by higher potential value.
            var novatos = refills.Where(p => p.TeamId == me)
                .OrderBy(p => p.PotentialGrade).ThenByDescending(p => p.Potential).ToList();
            if (novatos.Count > 0)
                AddNews("Nuevos talentos en el Sub-23",
                    $"La EIDE provincial envía {novatos.Count} prospecto{(novatos.Count == 1 ? "" : "s")} para completar el Sub-23:\n" +
                    string.Join("\n", novatos.Select(p => $"{p.FullName}, {PositionInfo.Abbr(p.Position)}, {p.Age(year)} años, de {p.BirthPlace} — Potencial {p.PotentialGrade}")), "SUB-23", teamId: me);

            // Excess is counted after picks and refills, so the draft can push a team over the
            // cap.
            var excess = Sub23ExcessOf(me);
            if (excess > 0)
                AddNews("Sub-23 por encima de 15",
                    $"Tras el draft el Sub-23 tiene {LeagueGenerator.Sub23Max + excess} jugadores. Libera {excess} durante la pretemporada; " +
                    "no se puede iniciar la temporada con más de 15.", "SUB-23", teamId: me);
        }

        // The report is built before State.Draft is cleared.
        var report = new DraftReport(drafting.Picks.ToList(), undrafted, released, refills);
        // Clears the draft state.
        State.Draft = null;

        // Offers use a generator seeded from the stored State.RngState, a constant and the year.
        // It is separate from Rng, so drawing offers leaves the career stream alone.
        var offerRng = new Rng(State.RngState ^ 0x7A3DE5UL ^ (ulong)year);
        // Every human team receives trade offers.
        foreach (var me in Humans) Trades.OfferTo(this, me, offerRng);

        // The career RNG state and the career are saved.
        State.RngState = Rng.State;
        Store?.Save(this);
        return report;
    }

    /// <summary>Libera del Sub-23 lo que sobre de 15, empezando por el de menos potencial.</summary>
    public List<Player> TrimSub23(int teamId)
    {
        // Sale el de menos potencial y, a igualdad, el de menos nivel.
        var candidates = RosterAI.Sub23Squad(League, teamId, State.Year)
            .OrderBy(p => p.Potential)
            .ThenBy(p => p.Overall).ToList();

        // With Sub23Max players or fewer nothing is released. With two over, the first two in
        // order, lowest potential then lowest overall, go.
        var released = candidates.Take(Math.Max(0, candidates.Count - LeagueGenerator.Sub23Max)).ToList();
        // Each trimmed player is released through the market.
        foreach (var p in released) Market.Release(League, League.Team(teamId), p);
        return released;
    }

    /// <summary>Lo que el Sub-23 tiene de más sobre su tope de 15; al iniciar la temporada tiene
    /// que quedar en cero.</summary>
    public int Sub23Excess => Sub23ExcessOf(State.UserTeamId);

    /// <summary>
    /// Zero when the squad is at or below Sub23Max, otherwise the number over it.
    /// </summary>
    public int Sub23ExcessOf(int teamId) =>
        Math.Max(0, RosterAI.Sub23Squad(League, teamId, State.Year).Count() - LeagueGenerator.Sub23Max);

    /// <summary>Inicia la temporada nueva.</summary>
    public void StartSeason()
    {
        // Throws outside preseason.
        if (State.Phase != SeasonPhase.Preseason)
            throw new InvalidOperationException("No es pretemporada.");

        // All humans are checked before any change, so a failed start leaves the league untouched.
        foreach (var me in Humans)
        {
            // Sub-23 over the cap blocks the start.
            var excess = Sub23ExcessOf(me);
            if (excess > 0)
                throw new InvalidOperationException(
                    $"El Sub-23 tiene {LeagueGenerator.Sub23Max + excess} jugadores y el máximo es 15. " +
                    $"Libera {excess} antes de iniciar la temporada.");

            // An active roster over RosterMax also blocks the start.
            var roster = League.ActiveRoster(me).Count();
            if (roster > RosterAI.RosterMax)
                throw new InvalidOperationException(
                    $"El roster tiene {roster} jugadores y el máximo es 25. Baja o libera a {roster - RosterAI.RosterMax}.");
        }

        // Los que no subieron del Sub-23 a tiempo se van como agentes libres.
        foreach (var me in Humans)
        {
            // Human players who had to leave the Sub-23 and were not promoted go to free agency
            // now.
            var leaving = RosterAI.MustMoveUp(League, me, State.Year).ToList();
            // Each goes to free agency with a FreeAgent event.
            foreach (var p in leaving) Market.ToFreeAgency(League, League.Team(me), p, PlayerEventKind.FreeAgent);
            // News only when someone left.
            if (leaving.Count > 0)
                AddNews("Se van del Sub-23",
                    "No subieron a la nómina y salen como agentes libres:\n" +
                    string.Join("\n", leaving.Select(p => $"{p.FullName} ({PositionInfo.Abbr(p.Position)}, {p.Age(State.Year)} años)")), "SUB-23", teamId: me);
        }

        // AI teams age out, then all AI teams sign free agents with no market report.
        foreach (var t in League.Teams.Where(t => !IsHuman(t.Id))) RosterAI.AgeOut(League, t, State.Year, Rng);
        Market.AiSignings(League, State.Year, Rng, IsHuman, null);

        // Every team is prepared for play.
        foreach (var team in League.Teams)
        {
            // Human teams keep their overrides.
            var human = IsHuman(team.Id);
            // AI teams upgrade before filling.
            if (!human) RosterAI.Upgrade(League, team, State.Year);
            var bumped = new List<Player>();
            // Fill adds players to reach the minimum and reports displaced ones in bumped.
            var added = RosterAI.Fill(League, team, State.Year, Rng, !human, bumped);
            // Humans are told who was added and who was displaced.
            if (human && added.Count > 0)
                AddNews("Plantilla completada",
                    "Para cumplir el mínimo reglamentario se incorporaron:\n" +
                    string.Join("\n", added.Select(p => p.FullName + " (" + PositionInfo.Abbr(p.Position) + ")")) +
                    (bumped.Count > 0
                        ? "\nPara hacerles sitio en la nómina de 25 salieron:\n" +
                          string.Join("\n", bumped.Select(p => p.FullName + " (" + PositionInfo.Abbr(p.Position) + ")"))
                        : ""), "NÓMINA", teamId: team.Id);

            // Every rotation restarts at its first starter.
            team.RotationIndex = 0;
            if (!human)
            {
                // Overrides are cleared for AI teams only.
                team.RotationOverride = null;
                team.CloserOverride = null;
            }
        }

        // AI-to-AI trades use their own generator seeded from the stored state, a constant and the
        // year.
        Trades.AiToAi(this, new Rng(State.RngState ^ 0x51A7UL ^ (ulong)State.Year));
        // Fatigue starts at zero for every player.
        foreach (var p in League.Players.Values) p.Fatigue = 0d;

        // Rosters changed, so the environment is rebuilt on next use.
        InvalidateEnvironment();
        // NextGameId goes through by ref so schedule ids continue the career's counter.
        var nextId = State.NextGameId;
        State.Schedule = ScheduleBuilder.Build(League.Teams, Rng, ref nextId);
        State.NextGameId = nextId;
        State.Phase = SeasonPhase.Regular;
        // Jornada 1 and a cleared All-Star state begin the regular season.
        State.Jornada = 1;
        State.AllStar = null;
        // Sub-23 recreated here, so EnsureSub23 finds it from jornada 1.
        State.Sub23 = Sub23League.NewSeason(League, State.SeasonNumber,
            new Rng(Rng.State ^ Sub23League.RngSalt ^ (ulong)State.Year));

        // League-wide item announcing the new season.
        AddNews($"Arranca la {State.SeasonNumber} Serie Nacional",
            "90 jornadas, dos zonas. Los cuatro primeros de cada zona avanzan a la postemporada. ¡Play ball!", "LIGA");

        // The career RNG state and the career are saved.
        State.RngState = Rng.State;
        Store?.Save(this);
    }

    // -------------------------------------------------------------------
    // Cambios
    // -------------------------------------------------------------------

    /// <summary>Si el usuario puede proponer cambios en este momento.</summary>
    public bool TradeWindowOpen => Trades.WindowOpen(State);

    /// <summary>Lo que la nómina del usuario incumple del reglamento.</summary>
    public List<string> RosterIssues => Trades.UserIssues(this);

    /// <summary>Ofertas nuevas dirigidas al usuario.</summary>
    public IEnumerable<TradeOffer> OpenOffers =>
        State.Trades.Offers.Where(o => o.Status == OfferStatus.Nueva && o.ToTeamId == State.UserTeamId);

    /// <summary>Propone un cambio a otro equipo; si lo acepta, se ejecuta.</summary>
    public (bool, TradeEval, List<string>) ProposeTrade(int rivalId, List<TradePiece> give, List<TradePiece> get)
    {
        // The rival's evaluation decides. On refusal nothing moves and the evaluation is returned.
        var eval = Trades.Evaluate(this, rivalId, give, get);
        // A refusal returns no notes.
        if (!eval.Accepts) return (false, eval, new List<string>());

        // The rival team names the news item.
        var rival = League.Team(rivalId);
        // The summary is written before execution, while the pieces still belong to their original
        // teams.
        var summary = $"{UserTeam.Province} envía {Trades.Describe(this, give)} a {rival.Province} por {Trades.Describe(this, get)}.";
        // Executes the trade and collects its notes.
        var notes = Trades.Execute(this, State.UserTeamId, rivalId, give, get);
        // Read item addressed to the user team, with any execution notes appended.
        AddNews("Cambio con " + rival.Province,
            summary + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""), "CAMBIOS", read: true, teamId: State.UserTeamId);
        // Saved after a completed trade.
        Store?.Save(this);
        return (true, eval, notes);
    }

    public string AcceptOffer(int offerId)
    {
        // Only offers still new can be accepted.
        var offer = State.Trades.Offers.FirstOrDefault(x => x.Id == offerId && x.Status == OfferStatus.Nueva);
        // Returns an error text when the offer is gone or settled.
        if (offer == null) return "La oferta ya no está disponible.";

        // Re-checked at acceptance, since rosters may have changed since the offer was made.
        var check = Trades.Check(this, offer.FromTeamId, offer.ToTeamId, offer.Give, offer.Get);
        if (!check.Ok)
        {
            // A failing offer expires and the first error is returned.
            offer.Status = OfferStatus.Caducada;
            return check.Errors[0];
        }

        var from = League.Team(offer.FromTeamId);
        // Summary written before execution, while the pieces are still with their owners.
        var summary = $"{from.Province} envía {Trades.Describe(this, offer.Give)} a {UserTeam.Province} por {Trades.Describe(this, offer.Get)}.";
        // Marked accepted before execution.
        offer.Status = OfferStatus.Aceptada;
        var notes = Trades.Execute(this, offer.FromTeamId, offer.ToTeamId, offer.Give, offer.Get);
        // Read item addressed to the user team.
        AddNews("Cambio con " + from.Province,
            summary + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""), "CAMBIOS", read: true, teamId: State.UserTeamId);
        // Saved after the trade.
        Store?.Save(this);
        return null;
    }

    public void RejectOffer(int offerId)
    {
        // Unknown or already settled offers are ignored silently.
        var offer = State.Trades.Offers.FirstOrDefault(x => x.Id == offerId && x.Status == OfferStatus.Nueva);
        if (offer != null) offer.Status = OfferStatus.Rechazada;
    }

    /// <summary>Problemas de nómina de un equipo, incluido el exceso del Sub-23 en pretemporada.</summary>
    public List<string> IssuesOf(int teamId)
    {
        // Runs under ActAs, so checks that read State.UserTeamId look at teamId. The using
        // restores the acting team even on exceptions.
        using (ActAs(teamId))
        {
            // The issues list is built for the acting team.
            var issues = RosterIssues;
            // The Sub-23 excess counts as an issue only in preseason.
            if (State.Phase == SeasonPhase.Preseason)
            {
                // Sub23Excess reads the acting team, which is teamId here.
                var excess = Sub23Excess;
                if (excess > 0) issues.Add($"Tu Sub-23 tiene {LeagueGenerator.Sub23Max + excess}: libera a {excess}.");
            }
            return issues;
        }
    }

    /// <summary>La IA arregla la nómina de un equipo que está fuera del reglamento.</summary>
    public List<string> AutoFix(int teamId)
    {
        // Does nothing for a team with no issues.
        var issues = IssuesOf(teamId);
        if (issues.Count == 0) return new List<string>();

        // The AI's moves for that team, as text lines.
        var moves = Trades.AiFix(this, teamId);
        // The team is told what was wrong and which moves were made.
        AddNews("La IA arregló tu nómina",
            "El comisionado avanzó la liga con tu nómina fuera del reglamento:\n" + string.Join("\n", issues) +
            (moves.Count > 0 ? "\n\nLa IA hizo estos movimientos:\n" + string.Join("\n", moves) : ""), "NÓMINA", teamId: teamId);
        // Rosters may have changed.
        InvalidateEnvironment();
        return moves;
    }

    // -------------------------------------------------------------------
    // Nómina
    // -------------------------------------------------------------------

    public string SetLineup(List<LineupSlot> slots)
    {
        // Null clears the override without validation.
        var team = UserTeam;
        // The lineup must be valid against the current active roster.
        if (slots != null && !LineupAI.IsValidLineup(slots, League.ActiveRoster(team.Id).ToList()))
            return "La alineación no es válida para tu nómina.";
        // The lineup is stored as given.
        team.LineupOverride = slots;
        return null;
    }

    public string SetRotation(List<int> rotation, int? closer)
    {
        var team = UserTeam;
        // Null clears both the rotation and the closer.
        if (rotation != null)
        {
            // Only active pitchers of the user team qualify.
            var pitchers = League.ActiveRoster(team.Id).Where(p => p.IsPitcher).Select(p => p.Id).ToHashSet();
            // Needs five distinct ids, all pitchers on the roster.
            if (rotation.Distinct().Count() != 5 || !rotation.All(pitchers.Contains))
                return "Elige cinco abridores distintos de tu nómina.";
            // The closer must be a roster pitcher outside the rotation.
            if (closer is { } c && (!pitchers.Contains(c) || rotation.Contains(c)))
                return "El cerrador no puede estar en la rotación.";
            // A new rotation starts from its first starter.
            team.RotationIndex = 0;
        }
        team.RotationOverride = rotation;
        // The closer is kept only alongside a rotation.
        team.CloserOverride = rotation != null ? closer : null;
        return null;
    }

    public string Promote(int playerId)
    {
        // The player must be in the user's Sub-23.
        var p = League.Player(playerId);
        // Only the user's Sub-23 players can be promoted.
        if (p.TeamId != State.UserTeamId || p.Status != PlayerStatus.Cantera) return "El jugador no está en tu Sub-23.";
        // The active roster must have room under RosterMax.
        if (League.ActiveRoster(State.UserTeamId).Count() >= RosterAI.RosterMax)
            return "La nómina ya tiene 25 jugadores. Libera o baja a alguien primero.";
        // The rookie salary must fit under the cap. The error quotes the salary and the remaining
        // room.
        if (!RosterAI.Fits(League, UserTeam, p, State.Year))
            return $"No cabe en el tope salarial: su contrato de novato es de {PlayerText.Cup(PlayerTraits.RookieSalary(p))} " +
                   $"y quedan {PlayerText.Cup(Market.CapRoom(League, UserTeam))}.";

        // Promotion draws from the career Rng.
        RosterAI.PromoteToRoster(p, UserTeam, State.Year, Rng, League);
        // Rosters changed, so the environment is rebuilt on next use.
        InvalidateEnvironment();
        // The item states the new contract.
        AddNews("Ascenso a la preselección",
            $"{p.FullName} sube del Sub-23 al equipo principal " +
            $"({PlayerText.Cup(p.Contract.Salary)} por {p.Contract.Years} temporada{(p.Contract.Years == 1 ? "" : "s")}).",
            "SUB-23", teamId: State.UserTeamId);
        return null;
    }

    /// <summary>
    /// Returns the first rule broken, or null when the player may go down.
    /// </summary>
    public string CanSendDown(Player p)
    {
        // Only the user's active players can go down.
        if (p.TeamId != State.UserTeamId || p.Status != PlayerStatus.Active) return "El jugador no está en tu nómina.";
        // Age is compared against Sub23AgeOut for the current year.
        if (p.Age(State.Year) >= LeagueGenerator.Sub23AgeOut) return $"Con {p.Age(State.Year)} años ya no puede bajar al Sub-23 (menores de 24).";
        // The Sub-23 must have room.
        if (RosterAI.Sub23Squad(League, State.UserTeamId, State.Year).Count() >= LeagueGenerator.Sub23Max) return "El Sub-23 ya tiene 15 jugadores.";
        // The `is A or B && C` form applies the minimum check only during Regular or Playoffs.
        if (State.Phase is SeasonPhase.Regular or SeasonPhase.Playoffs && BelowMinimumWithout(p))
            return "No puedes quedarte por debajo del mínimo de la nómina durante la temporada.";
        return null;
    }

    public string SendDown(int playerId)
    {
        // The player is looked up by id.
        var p = League.Player(playerId);
        // Same rules as CanSendDown.
        var error = CanSendDown(p);
        if (error != null) return error;

        // The player moves to the Sub-23.
        p.Status = PlayerStatus.Cantera;
        // The move is logged to history.
        History.Log(PlayerEventKind.SentDown, p, p.TeamId, 0, 0, "Baja al Sub-23");
        // The user team, for clearing overrides.
        var team = UserTeam;
        // The player is removed from any lineup, rotation or closer override, so those never point
        // to a non-roster player.
        team.LineupOverride?.RemoveAll(s => s.PlayerId == p.Id);
        team.RotationOverride?.Remove(p.Id);
        if (team.CloserOverride == p.Id) team.CloserOverride = null;
        // Rosters changed, so the environment is rebuilt on next use.
        InvalidateEnvironment();

        // The item notes that the salary still counts against the cap.
        AddNews("Baja al Sub-23",
            $"{p.FullName} ({PositionInfo.Abbr(p.Position)}) baja al Sub-23. " +
            $"Su contrato ({PlayerText.Cup(p.Contract.Salary)}) sigue contando en el tope salarial.",
            "SUB-23", teamId: State.UserTeamId);
        return null;
    }

    private bool BelowMinimumWithout(Player p) => Trades.BreaksMinimum(League, State.UserTeamId, p);

    public string SignFreeAgent(int playerId)
    {
        // Signings are allowed only in offseason or preseason.
        if (State.Phase is not (SeasonPhase.Offseason or SeasonPhase.Preseason))
            return "La agencia libre abre al terminar la temporada.";

        // The player is looked up by id.
        var p = League.Player(playerId);
        // Market.Sign decides, and its error text is passed back.
        var error = Market.Sign(League, p, UserTeam, State.Year, Rng);
        if (error != null) return error;

        // A signed player becomes fully known to the user team.
        Scouting.SetKnown(State, p, State.UserTeamId, 1d);
        // The item states the contract.
        AddNews("Firma: " + p.FullName,
            $"{p.FullName} ({PositionInfo.Abbr(p.Position)}) firma con {UserTeam.Province}: {PlayerText.Cup(p.Contract.Salary)} por {p.Contract.Years} temporada{(p.Contract.Years == 1 ? "" : "s")}.",
            "NÓMINA", teamId: State.UserTeamId);
        return null;
    }

    public string Release(int playerId)
    {
        // The player is looked up by id.
        var p = League.Player(playerId);
        // Only the user's own players can be released.
        if (p.TeamId != State.UserTeamId) return "El jugador no pertenece a tu equipo.";
        // Only active or Sub-23 players can be released.
        if (p.Status is not (PlayerStatus.Active or PlayerStatus.Cantera)) return "El jugador no está disponible.";
        // A player in a trade that can still be vetoed cannot be released.
        if (HumanTrades.Locked(this, TradePiece.Of(p)))
            return "Está en un cambio que el comisionado aún puede vetar: no se puede liberar hasta el próximo avance.";
        // During the season an active player cannot be released below the roster minimum.
        if (p.Status == PlayerStatus.Active
            && (State.Phase is SeasonPhase.Regular or SeasonPhase.Playoffs)
            && BelowMinimumWithout(p))
            return "No puedes quedarte por debajo del mínimo de la nómina durante la temporada.";

        // Released through the market.
        Market.Release(League, UserTeam, p);
        // Rosters changed, so the environment is rebuilt on next use.
        InvalidateEnvironment();
        return null;
    }
}
