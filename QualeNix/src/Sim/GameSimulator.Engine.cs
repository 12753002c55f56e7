/*
 * Plays one baseball game as a lazy iterator. Run builds both sides and alternates half-innings
 * until there is a winner, then fills the box score, pitcher decisions and fatigue. Play drains
 * the iterator with no human control. RunLive and RunOnline set the control fields and hand the
 * iterator to a caller, who answers each yielded PaRequest before resuming it. Each plate
 * appearance is resolved by that answer or by AiDuel, and every ball in play is replayed through
 * the shared FieldPlay. Its result drives stats, scoring and PlaceRunners, while Side and Runner
 * carry per-game state such as pitch limits, responsible pitchers and win/loss candidates.
 */
using System.Diagnostics;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Sim.Field;
using QualeNix.Util;

namespace QualeNix.Sim;

/// <summary>Motor en campo y cambios: <c>Play</c>/<c>RunLive</c>/<c>RunOnline</c>
/// (iterador del juego por petición y respuesta).</summary>
public sealed partial class GameSimulator
{
    /// <summary>
    /// Given home and away team ids, returns whether the game is a rivalry night. Run reads it once
    /// per game, and IsPressure then treats every at-bat as pressure; when unset there is no
    /// rivalry.
    /// </summary>
    public Func<int, int, bool>? RivalGame { get; set; }
    /// <summary>
    /// Set only after Run has been enumerated to its end. Until then it still holds the previous
    /// game's result, or null.
    /// </summary>
    public GameResult? LastResult { get; private set; }
    /// <summary>
    /// Replaced with a fresh report for each live plate appearance once the caller's answer has
    /// been read. It keeps being filled in as the play resolves, so it is complete only when the
    /// iterator next yields or ends.
    /// </summary>
    public PlayReport? LastReport { get; private set; }

    /// <summary>Aviso de cada lanzamiento anotado: lanzador, lanzamiento y racha previa.</summary>
    public Action<Player, PitchCall, PitchStreak>? PitchThrown;

    /// <summary>
    /// Ensayos de base forzada que se cerraron cambiando el lead a un runner cercano
    /// en todo el proceso. Estático para que el runner de simulación lo capture en
    /// cada juego; no afecta la simulación — solo contabiliza.
    /// </summary>
    public static int BaseClashes;

    /// <summary>
    /// Shared by every simulator instance: one FieldGeometry per park abbreviation, built on first
    /// use. Run takes the lock around lookup and insert so concurrent Run calls on different
    /// simulators do not corrupt the Dictionary.
    /// </summary>
    private static readonly Dictionary<string, FieldGeometry> Geos = new();

    /// <summary>
    /// With all control fields cleared, Controls is false for every team and live stays false in
    /// HalfInning. No request is ever yielded, so the empty foreach simply runs the whole game
    /// before LastResult is read.
    /// </summary>
    public GameResult Play(ScheduledGame g, int season)
    {
        _liveTeamId = null;
        _liveTeams = null;
        _control = null;
        _allAi = false;
        foreach (var _ in Run(g, season)) { } // manager computadora en ambos dugouts
        return LastResult!;
    }

    /// <summary>
    /// Arranca el partido para el <paramref name="userTeamId"/> humano y devuelve el
    /// iterador: avanza hasta el próximo plato y rinde una petición; al reanudar se lee
    /// la respuesta. Al terminar, <see cref="LastResult"/> queda listo.
    /// Los cambios de lanzador de la computadora se aplican directo (no disparan jugada aparte).
    /// </summary>
    public IEnumerable<PaRequest> RunLive(ScheduledGame g, int season, int userTeamId)
    {
        // These assignments happen immediately, but Run is an iterator whose body starts only on
        // the first MoveNext. Calling another entry point on the same simulator before enumerating
        // would change the mode this game uses.
        _liveTeamId = userTeamId;
        _liveTeams = null;
        _control = null;
        _allAi = false;
        return Run(g, season);
    }

    /// <summary>
    /// Online: todos los equipos con manager humano. Cada dispositivo decide solo por
    /// los equipos que <paramref name="control"/> le asigna.
    /// </summary>
    public IEnumerable<PaRequest> RunOnline(ScheduledGame g, int season, IEnumerable<int> liveTeams,
        Func<int, bool> control) // control: ¿mando en este dispositivo?
    {
        // -1 makes live true in HalfInning without matching any team id; control is then decided
        // per team through _liveTeams and the control delegate.
        _liveTeamId = -1; // parte local
        _liveTeams = liveTeams.ToHashSet();
        // Controls consults this delegate only for teams in _liveTeams. A team it rejects is still
        // human-managed, so no AI lineup substitutions are made for it, but ConsiderChange still
        // makes AI pitching changes for it here.
        _control = control;
        _allAi = false;
        return Run(g, season);
    }

    /// <summary>
    /// Sentado en <paramref name="humanTeams"/>: con uno solo sigue el modo de siempre
    /// (<see cref="RunLive(ScheduledGame, int, int)"/>); con varios el partido corre con
    /// todos esos equipos en manos humanas.
    /// </summary>
    public IEnumerable<PaRequest> RunLive(ScheduledGame g, int season, IEnumerable<int> humanTeams)
    {
        var set = humanTeams.ToHashSet();
        // Duplicates collapse in the set first, so a list naming the same team twice takes the
        // single-team overload.
        if (set.Count == 1) return RunLive(g, season, set.First());
        _liveTeamId = -1;
        _liveTeams = set;
        // With _control null, Controls treats every team in the set as controlled here, since the
        // delegate's fallback is true.
        _control = null; // controla todo equipo con manager humano
        _allAi = false;
        return Run(g, season);
    }

    private IEnumerable<PaRequest> Run(ScheduledGame g, int season)
    {
        _game = g;
        // Evaluated once per game and cached, so IsPressure does not call the delegate on every
        // at-bat.
        _rivalNight = RivalGame?.Invoke(g.HomeId, g.AwayId) ?? false;
        // Day form is recomputed each game. Leftover AI substitution reports are dropped so they
        // are not sent in this game's first request.
        _day.Clear();
        _aiSubs.Clear();
        var homeTeam = _league.Team(g.HomeId);
        var awayTeam = _league.Team(g.AwayId);
        // ParkAbbr overrides the home park. It is not reset between games, so it applies to every
        // game until cleared.
        string park = ParkAbbr ?? homeTeam.Abbr;
        lock (Geos)
        {
            if (!Geos.TryGetValue(park, out var geo))
                Geos[park] = geo = new FieldGeometry(park);
            _geo = geo;
        }
        // Building a side includes EnterPitcher's random pitch-limit draw, so the home side
        // consumes random draws first. Swapping these calls changes every later draw for the same
        // seed.
        var home = MakeSide(homeTeam);
        var away = MakeSide(awayTeam);
        int inning = 1;
        bool gameOver = false;
        while (!gameOver)
        {
            // Top half: away bats against home. The half-inning's requests are forwarded
            // unchanged, so the caller sees one flat sequence for the whole game.
            foreach (var req in HalfInning(away, home, inning, false, home, away)) yield return req;
            // From the ninth on, a home lead after the top half ends the game with no bottom half.
            // The home line score is then one inning shorter than the away one.
            if (inning >= 9 && home.Runs > away.Runs) break;
            // Bottom half. HalfInning stops early on a walk-off with home ahead, so the check
            // below ends the game.
            foreach (var req in HalfInning(home, away, inning, true, home, away)) yield return req;
            // Extra innings continue while tied; for example, 4-4 after nine plays a tenth.
            if (inning >= 9 && home.Runs != away.Runs) gameOver = true;
            else if (inning >= 30)
            {
                // Tope de innings: el local se lleva el juego.
                home.Runs++;
                // ^1 is the inning just played, which the bottom half added to the home line
                // score, so the awarded run appears in that inning.
                home.Box.LineScore[^1]++;
                gameOver = true;
            }
            inning++;
        }
        // Innings takes the longer line score because a skipped bottom half leaves home one entry
        // short.
        var result = new GameResult
        {
            GameId = g.Id, Season = season, Jornada = g.Jornada, Phase = g.Phase,
            Home = home.Box, Away = away.Box,
            Innings = Math.Max(away.Box.LineScore.Count, home.Box.LineScore.Count),
        };
        home.Box.Runs = home.Runs;
        away.Box.Runs = away.Runs;
        // Team hits are summed from every batter line, including substitutes, since each entrant
        // gets its own BoxBatter in Batters.
        home.Box.Hits = home.Box.Batters.Sum(b => b.Line.H);
        away.Box.Hits = away.Box.Batters.Sum(b => b.Line.H);
        // Uses the WinCandidate and LossCandidate that Score recorded during play.
        AssignDecisions(result, home, away);
        // Adds this game's pitch load to each pitcher's persistent Fatigue, which later pitch
        // limits and reliever choices read.
        FinishFatigue(home);
        FinishFatigue(away);
        LastResult = result;
    }

    /// <summary>
    /// Builds one side's order, box score, fielder slots and defensive ratings from LineupAI's
    /// lineup and staff, then enters the starter.
    /// </summary>
    private Side MakeSide(Team team)
    {
        var lineup = LineupAI.LineupFor(team, _league);
        var staff = LineupAI.StaffFor(team, _league);
        var box = new BoxTeam { TeamId = team.Id };
        var side = new Side
        {
            Team = team, Box = box, Staff = staff,
            Chemistry = PlayerSystems.Chemistry(_league, team.Id, Year),
        };
        double defSum = 0, defWeight = 0, infSum = 0;
        int infCount = 0;
        // Order in the box score is 1-based, while BatterIdx indexes Side.Order from 0.
        int order = 1;
        foreach (var slot in lineup.Slots)
        {
            var p = _league.Player(slot.PlayerId);
            var bb = new BoxBatter { PlayerId = p.Id, Position = slot.Position, Order = order++ };
            bb.Line.G = 1;
            box.Batters.Add(bb);
            side.Order.Add((p, bb));
            // Used marks every player who has entered so nobody re-enters; ApplySub, EnterPitcher
            // and Lineup's bench list all rely on it.
            side.Used.Add(p.Id);
            // Team Defense is a weighted average of defense minus out-of-position penalty, with
            // the DH excluded. For example, weights 2 and 1 with adjusted ratings 60 and 45 give
            // (120 + 45) / 3 = 55.
            if (slot.Position != Position.DH)
            {
                double w = PositionInfo.DefenseWeight(slot.Position);
                defSum += (p.Bat.Defense - PositionInfo.OutOfPositionPenalty(p.Position, slot.Position)) * w;
                defWeight += w;
            }
            // A lineup without a catcher leaves CatcherDefense at 50.
            if (slot.Position == Position.C) side.CatcherDefense = p.Bat.Defense;
            int fs = FieldSlot(slot.Position);
            // Slot 0 is filled by EnterPitcher and the DH maps to -1, so only the eight position
            // players are stored here.
            if (fs > 0)
            {
                side.Fielders[fs] = p;
                side.Penalty[fs] = PositionInfo.OutOfPositionPenalty(p.Position, slot.Position);
                side.FielderBox[fs] = bb;
            }
            if (PositionInfo.IsInfield(slot.Position))
            {
                infSum += p.Bat.Defense - PositionInfo.OutOfPositionPenalty(p.Position, slot.Position);
                infCount++;
            }
        }
        // 50 is used when no weighted position or infielder is present.
        side.Defense = defWeight > 0 ? defSum / defWeight : 50;
        side.InfieldDefense = infCount > 0 ? infSum / infCount : 50;
        var starter = LineupAI.PickStarter(team, staff, _league);
        // The starter enters with lead 0.
        EnterPitcher(side, starter, true, 0);
        return side;
    }

    /// <summary>
    /// Index into Fielders, Penalty and FielderBox: 0 pitcher, 1 catcher, 2–5 infield, 6–8
    /// outfield. The DH and any other position map to -1 and are never fielded.
    /// </summary>
    private static int FieldSlot(Position p) => p switch
    {
        Position.P => 0,
        Position.C => 1,
        Position.B1 => 2,
        Position.B2 => 3,
        Position.B3 => 4,
        Position.SS => 5,
        Position.LF => 6,
        Position.CF => 7,
        Position.RF => 8,
        _ => -1,
    };

    /// <summary>
    /// Makes p the current pitcher. It resets the pitch streak and the inning run count, opens a
    /// new box line, and records the lead at entry. It also draws a randomized pitch limit.
    /// </summary>
    private void EnterPitcher(Side side, Player p, bool starter, int lead)
    {
        side.Pitcher = p;
        side.Streak = PitchStreak.Empty;
        side.Fielders[0] = p;
        side.PitcherIsStarter = starter;
        side.Used.Add(p.Id);
        // lead is this side's runs minus the opponent's at entry; AssignDecisions reads it when
        // deciding a save.
        side.EntryLead[p.Id] = lead;
        var box = new BoxPitcher { PlayerId = p.Id };
        box.Line.G = 1;
        if (starter) box.Line.GS = 1;
        side.Box.Pitchers.Add(box);
        side.PitcherBox = box;
        side.RunsAllowedByPitcherThisInning = 0;
        // A pitcher without pitching ratings counts as stamina 30.
        int stamina = p.Pitch?.Stamina ?? 30;
        // Example: a starter with stamina 60 gets 72 + 13 = 85 plus noise. A reliever with stamina
        // 40 gets 14 + 18 = 32 plus noise.
        side.PitchLimit = starter
            ? 72 + (stamina - 50) * 1.3 + _rng.Gaussian(0, 7)
            : 14 + stamina * 0.45 + _rng.Gaussian(0, 4);
        // Carried fatigue above 15 costs half a pitch per point, so fatigue 35 takes 10 off the
        // limit.
        side.PitchLimit -= Math.Max(0, p.Fatigue - 15) * 0.5;
        // Floors of 45 pitches for a starter and 12 for a reliever keep even a worn arm in for a
        // while.
        side.PitchLimit = Math.Max(starter ? 45 : 12, side.PitchLimit);
    }

    /// <summary>
    /// Plays one half-inning with off batting against def. When live, it yields a PaRequest for
    /// each plate appearance and yields again during balls in play. home and away are passed
    /// separately for the walk-off test and the request fields.
    /// </summary>
    private IEnumerable<PaRequest> HalfInning(Side off, Side def, int inning, bool bottom, Side home, Side away)
    {
        // live is true in any human mode. In Play it is false and nothing is yielded.
        bool live = _liveTeamId is not null;
        bool userOff = live && Controls(off.Team.Id);
        bool userDef = live && Controls(def.Team.Id);
        // The AI may change pitchers at the top of the inning only when this device does not
        // control the defense.
        if (!userDef) ConsiderChange(def, off, inning, true);
        if (!HumanManaged(def.Team.Id)) AiDefenseSubs(def, off, inning);
        // The inning's line-score entry must exist before any run, because Score increments
        // LineScore[^1].
        off.Box.LineScore.Add(0);
        def.RunsAllowedByPitcherThisInning = 0;
        int outs = 0;
        var bases = new Runner?[3];
        var scoredNow = new List<Player>();

        // Only the home side batting in the ninth or later can end the game by taking the lead.
        bool WalkOff() => bottom && inning >= 9 && home.Runs > away.Runs;

        // Records one run: credits the runner and charges the run to Resp, the pitcher responsible
        // for that runner (earned unless told otherwise). It also gives rbiBatter an RBI when one
        // is passed.
        void Score(Runner r, BoxBatter? rbiBatter, bool earned = true)
        {
            scoredNow.Add(r.Player);
            int offBefore = off.Runs;
            int defRuns = def.Runs;
            off.Runs++;
            off.Box.LineScore[^1]++;
            r.Box.Line.R++;
            r.Resp.Line.R++;
            if (earned) r.Resp.Line.ER++;
            if (rbiBatter != null) rbiBatter.Line.RBI++;
            // Feeds the per-inning run count that ConsiderChange uses to pull a pitcher.
            if (r.PitcherSide == def) def.RunsAllowedByPitcherThisInning++;
            // The run that turns a tie or deficit into a lead sets the winning and losing
            // candidates. The winner is the batting side's current pitcher and the loser is the
            // scoring runner's responsible pitcher, as at 3-3 going to 4-3. Each later lead change
            // overwrites both.
            if (offBefore <= defRuns && off.Runs > defRuns)
            {
                off.WinCandidate = off.PitcherBox;
                def.LossCandidate = r.Resp;
            }
        }

        // Snapshot of occupied bases for reports; index 0 is first base.
        Player?[] BasesNow() => bases.Select(b => b?.Player).ToArray();

        while (outs < 3)
        {
            // AI pinch-running and pinch-hitting are considered before every plate appearance
            // unless a human manages the batting team.
            if (!HumanManaged(off.Team.Id)) AiOffenseSubs(off, def, inning, bases);

            // Robo automático cuando nadie juega en vivo.
            if (!live && bases[0] != null && bases[1] == null && outs < 3)
            {
                var runner = bases[0]!;
                int speed = runner.Player.Bat.Speed;
                // Only runners with speed 58 or more try, and faster ones try more often: speed 70
                // attempts with chance 0.025 + 12 × 0.006 = 0.097.
                if (speed >= 58 && _rng.Chance(0.025 + (speed - 58) * 0.006))
                {
                    // Success rises with speed and falls with catcher defense, clamped to
                    // 0.45–0.92. Speed 70 against a 60 catcher gives 0.62 + 0.144 − 0.06 = 0.704.
                    double success = Math.Clamp(0.62 + (speed - 58) * 0.012 - (def.CatcherDefense - 50) * 0.006, 0.45, 0.92);
                    if (_rng.Chance(success))
                    {
                        bases[1] = runner;
                        bases[0] = null;
                        runner.Box.Line.SB++;
                    }
                    else
                    {
                        bases[0] = null;
                        runner.Box.Line.CS++;
                        outs++;
                        def.PitcherBox.Line.Outs++;
                        // A caught stealing for the third out ends the half before the batter's
                        // plate appearance. BatterIdx is not advanced, so the same batter leads
                        // off next inning.
                        if (outs >= 3) yield break;
                    }
                }
            }

            // Read on every pass. Pitching changes, substitutions and human steals restart the
            // loop, so a pinch hitter placed in this slot is the one who bats.
            var (batter, bbox) = off.Order[off.BatterIdx];
            // The runner's responsible pitcher is the one facing him now, so runs he scores later
            // are charged to that pitcher even after a change.
            Runner BatterRunner() => new Runner { Player = batter, Box = bbox, PitcherSide = def, Resp = def.PitcherBox };

            BattedBall? batted = null;
            bool hitAndRun = false;
            var report = new PlayReport();
            PaRequest? request = null;
            PaOutcome outcome;

            if (live)
            {
                // In online or hand-to-AI mode, control can change during the game, so it is
                // recomputed for each plate appearance.
                if (_liveTeams != null || _allAi)
                {
                    userOff = Controls(off.Team.Id);
                    userDef = Controls(def.Team.Id);
                }
                var req = MakeRequest(off, def, inning, bottom, outs, bases, home, away, userOff, userDef);
                request = req;
                // The caller fills in the request (action, outcome or flight, pitch call) before
                // resuming, and everything below reads those answers.
                yield return req;

                // Each answered request gets its own report, including those for actions that
                // restart the loop.
                report = new PlayReport { BasesBefore = BasesNow(), OutsBefore = outs };
                LastReport = report;

                // A human pitching change uses no plate appearance: the loop restarts and a new
                // request is issued for the same batter. An id already used, or equal to the
                // current pitcher, is ignored and the request goes on as a normal plate
                // appearance.
                if (req.Action == PaAction.ChangePitcher && userDef && req.NewPitcherId != def.Pitcher.Id
                    && !def.Used.Contains(req.NewPitcherId))
                {
                    EnterPitcher(def, _league.Player(req.NewPitcherId), false, def.Runs - off.Runs);
                    report.NewPitcher = def.Pitcher;
                    report.BasesAfter = BasesNow();
                    report.OutsAfter = outs;
                    continue;
                }

                if (req.Action == PaAction.Substitute && req.Sub is { } sub)
                {
                    // A substitution is accepted only for a side this device controls in this
                    // half; otherwise the error is reported and nothing changes.
                    var side = sub.TeamId == off.Team.Id && userOff ? off
                        : sub.TeamId == def.Team.Id && userDef ? def : null;
                    if (side is null) report.SubError = "Ahora no puedes cambiar a ese equipo.";
                    else
                    {
                        var view = Lineup(side);
                        // Substitution.Check returns null when the change is legal, and only then
                        // is it applied. Either way the loop restarts for the same plate
                        // appearance.
                        report.SubError = Substitution.Check(view, side == off, sub);
                        if (report.SubError is null) report.Sub = ApplySub(side, side == off, sub, bases);
                    }
                    report.BasesAfter = BasesNow();
                    report.OutsAfter = outs;
                    continue;
                }

                // A human-ordered steal of second is resolved by itself and restarts the loop with
                // no pitch to the batter.
                if (req.Action == PaAction.Steal && userOff && bases[0] != null && bases[1] == null)
                {
                    var runner = bases[0]!;
                    // An AI defense calls a pitchout 28% of the time, and against a pitchout the
                    // steal succeeds only 20% of the time.
                    bool pitchout = userDef ? req.Pitchout : _rng.Chance(0.28);
                    // Without a pitchout the odds are 0.55 plus (speed − catcher defense) / 150,
                    // clamped to 0.15–0.92; speed 80 against catcher 50 gives 0.75.
                    bool safe = _rng.Chance(pitchout
                        ? 0.2
                        : Math.Clamp(0.55 + (runner.Player.Bat.Speed - def.CatcherDefense) / 150.0, 0.15, 0.92));
                    report.Steal = new StealReport { Runner = runner.Player, Success = safe, Pitchout = pitchout };
                    if (safe)
                    {
                        bases[1] = runner;
                        bases[0] = null;
                        runner.Box.Line.SB++;
                    }
                    else
                    {
                        bases[0] = null;
                        runner.Box.Line.CS++;
                        outs++;
                        def.PitcherBox.Line.Outs++;
                    }
                    report.BasesAfter = BasesNow();
                    report.OutsAfter = outs;
                    // If the caught stealing made the third out, the while condition ends the
                    // half-inning on the next pass.
                    continue;
                }

                // La computadora intenta el robo contra la defensa humana.
                if (userDef && !userOff && bases[0] != null && bases[1] == null)
                {
                    var runner = bases[0]!;
                    int speed = runner.Player.Bat.Speed;
                    // Same attempt rule as the automatic steal plus 0.08, so the AI runs more
                    // against a human defense. The human's pitchout choice on this same request
                    // applies.
                    if (speed >= 58 && _rng.Chance(0.025 + (speed - 58) * 0.006 + 0.08))
                    {
                        double chance = req.Pitchout
                            ? 0.2
                            : Math.Clamp(0.62 + (speed - 58) * 0.012 - (def.CatcherDefense - 50) * 0.006, 0.45, 0.92);
                        bool safe = _rng.Chance(chance);
                        report.Steal = new StealReport { Runner = runner.Player, Success = safe, Pitchout = req.Pitchout, ByAi = true };
                        if (safe)
                        {
                            bases[1] = runner;
                            bases[0] = null;
                            runner.Box.Line.SB++;
                        }
                        else
                        {
                            bases[0] = null;
                            runner.Box.Line.CS++;
                            outs++;
                            def.PitcherBox.Line.Outs++;
                        }
                        // A third out here ends the inning before the plate-appearance outcome in
                        // this request is used.
                        if (outs >= 3)
                        {
                            report.BasesAfter = BasesNow();
                            report.OutsAfter = outs;
                            yield break;
                        }
                    }
                }

                // Hit-and-run applies only for a human offense with a runner on first and second
                // base open.
                hitAndRun = userOff && req.HitAndRun && bases[0] != null && bases[1] == null;
                // A caller-resolved outcome is taken as given. Otherwise a supplied flight is
                // resolved by ArcadeDuel, and without one AiDuel decides.
                if (req.Outcome is { } given)
                {
                    outcome = given;
                    batted = req.Batted;
                    report.Arcade = req.Arcade;
                }
                else
                {
                    var duel = req.Flight is not null
                        ? ArcadeDuel.ResolveFor(req, null, _rng)
                        : AiDuel(off, def, inning, outs, bases);
                    outcome = duel.Outcome;
                    batted = duel.Batted;
                    report.Arcade = duel;
                }
                // AiDuel notes its own pitches, so only the caller's pitch call is noted here.
                if (req.Call is { } call) NotePitch(def, req.Batter, call);
                report.Outcome = outcome;
                report.Batter = batter;
                // Cleared so report.Scored lists only runs from this plate appearance.
                scoredNow.Clear();
            }
            else
            {
                var duel = AiDuel(off, def, inning, outs, bases);
                outcome = duel.Outcome;
                batted = duel.Batted;
            }

            // Advances the order before resolving, wrapping after the last slot. The next inning
            // therefore starts with the following batter even after a walk-off or third out.
            off.BatterIdx = (off.BatterIdx + 1) % off.Order.Count;
            var pitcher = def.Pitcher;
            var pline = def.PitcherBox.Line;
            pline.BF++;
            bbox.Line.PA++;

            // Toda pelota en juego la resuelve el campo.
            if (outcome is PaOutcome.Single or PaOutcome.Double or PaOutcome.Triple or PaOutcome.HomeRun
                or PaOutcome.GroundOut or PaOutcome.FlyOut or PaOutcome.LineOut or PaOutcome.PopOut)
            {
                // A hit or out decided by a duel becomes a batted ball replayed by the field
                // model, whose result replaces the duel's outcome. A ball already supplied is
                // kept.
                batted ??= SyntheticBall(outcome);
                outcome = PaOutcome.InPlay;
            }
            if (outcome == PaOutcome.InPlay) batted ??= SyntheticBall(PaOutcome.InPlay);
            // Computed after the conversion, so every ball in play uses PitchesFor's default
            // branch.
            pline.Pitches += PitchesFor(outcome);

            switch (outcome)
            {
                case PaOutcome.Walk:
                case PaOutcome.HitByPitch:
                    // A hit-by-pitch moves runners like a walk but adds no walk to the pitcher's
                    // line.
                    if (outcome == PaOutcome.Walk)
                    {
                        bbox.Line.BB++;
                        pline.BB++;
                    }
                    else bbox.Line.HBP++;
                    // Runners move only when forced. With runners on first and third, the runner
                    // on first goes to second and third stays. With the bases loaded, the runner
                    // from third scores and the batter gets the RBI.
                    if (bases[0] != null)
                    {
                        if (bases[1] != null)
                        {
                            if (bases[2] != null) Score(bases[2]!, bbox);
                            bases[2] = bases[1];
                        }
                        bases[1] = bases[0];
                    }
                    bases[0] = BatterRunner();
                    break;

                case PaOutcome.Strikeout:
                case PaOutcome.StrikeoutLooking:
                    bbox.Line.AB++;
                    bbox.Line.SO++;
                    pline.SO++;
                    pline.Outs++;
                    outs++;
                    // On a hit-and-run strikeout the runner was going. 60% of the time he is
                    // thrown out, recorded as a strikeout double play; otherwise he is credited
                    // with a steal of second.
                    if (hitAndRun && outs < 3)
                    {
                        var runner = bases[0]!;
                        bases[0] = null;
                        if (_rng.Chance(0.6))
                        {
                            runner.Box.Line.CS++;
                            outs++;
                            pline.Outs++;
                            report.DoublePlay = true;
                            report.Note = " Atrapan al corredor en segunda: doble play.";
                        }
                        else
                        {
                            bases[1] = runner;
                            runner.Box.Line.SB++;
                            report.Note = " ¡Y el corredor se roba segunda!";
                        }
                    }
                    break;

                case PaOutcome.InPlay:
                {
                    // Index 0 is the batter and 1–3 the runners on first through third.
                    // FieldResult's Final and ScoredOrder indices refer to this array.
                    var who = new Runner?[] { BatterRunner(), bases[0], bases[1], bases[2] };
                    var setup = new FieldSetup
                    {
                        Geo = _geo, Fielders = def.Fielders, DefensePenalty = def.Penalty,
                        Batter = batter, BatSide = BattedBallModel.Side(batter, pitcher),
                        Bases = new Player?[] { bases[0]?.Player, bases[1]?.Player, bases[2]?.Player },
                        Outs = outs, Inning = inning, ScoreDiff = off.Runs - def.Runs,
                        HitAndRun = hitAndRun, Pressure = IsPressure(inning, bases), Ball = batted!.Value,
                    };
                    // Headless exactly when there is no caller request to carry the play.
                    _field.Headless = request is null;
                    _field.Start(setup, _rng);
                    _field.UserOffense = userOff;
                    _field.UserDefense = userDef;
                    if (request is not null)
                    {
                        // The same request is yielded a second time with Play set, giving the
                        // caller the running field simulation. After resuming, RunToEnd finishes
                        // whatever the caller left unresolved.
                        request.Play = _field;
                        yield return request;
                        // Cleared so the request no longer exposes the shared FieldPlay, which the
                        // next ball in play restarts.
                        request.Play = null;
                    }
                    _field.RunToEnd();
                    var fr = _field.Result;
                    report.Outcome = fr.Outcome;
                    report.Field = fr;
                    report.FieldText = _field.Describe(batter.ShortName);
                    report.DoublePlay = fr.DoublePlay;
                    report.SacFly = fr.SacFly;
                    outcome = fr.Outcome;
                    var line = bbox.Line;
                    // The field's outcome decides batting stats. Outs, fielder's choices and
                    // anything else not listed count as an at-bat unless the play was a sacrifice
                    // fly.
                    switch (fr.Outcome)
                    {
                        case PaOutcome.Single:
                            line.AB++; line.H++; pline.H++;
                            break;
                        case PaOutcome.Double:
                            line.AB++; line.H++; line.D2++; pline.H++;
                            break;
                        case PaOutcome.Triple:
                            line.AB++; line.H++; line.D3++; pline.H++;
                            break;
                        case PaOutcome.HomeRun:
                            line.AB++; line.H++; line.HR++; pline.H++; pline.HR++;
                            break;
                        default:
                            if (fr.SacFly) line.SF++;
                            else line.AB++;
                            break;
                    }
                    // A double play counts as grounding into one only on a ground out or fielder's
                    // choice.
                    if (fr.DoublePlay && fr.Outcome is PaOutcome.GroundOut or PaOutcome.FieldersChoice) line.GIDP++;
                    outs += fr.OutsMade;
                    pline.Outs += fr.OutsMade;
                    // Each listed error is charged to the team and, through FielderBox, to the
                    // fielder in that slot. A slot without a box entry adds only to the team
                    // total.
                    foreach (var fielder in fr.Errors)
                    {
                        def.Box.Errors++;
                        var fbox = def.FielderBox[fielder];
                        if (fbox != null) fbox.Line.E++;
                    }
                    int rbi = fr.Rbi;
                    // RBIs go to the first fr.Rbi scorers in scoring order: with Rbi 1 and two
                    // runs in, only the first run carries an RBI. When the field marks the play
                    // unearned, every run on it is unearned.
                    foreach (var idx in fr.ScoredOrder)
                    {
                        var scorer = who[idx];
                        if (scorer != null) Score(scorer, rbi-- > 0 ? bbox : null, !fr.Unearned);
                    }
                    // Placed after outs are added, so PlaceRunners knows whether the inning has
                    // ended.
                    var placed = PlaceRunners(who, fr, outs);
                    bases[0] = placed[0];
                    bases[1] = placed[1];
                    bases[2] = placed[2];
                    if (fr.DoublePlay) report.Note = " Doble play.";
                    else if (fr.SacFly) report.Note = " Fly de sacrificio.";
                    break;
                }
            }

            // Summary fields are set for every live plate appearance, including those resolved by
            // AiDuel.
            if (live)
            {
                report.Scored = scoredNow.ToList();
                report.BasesAfter = BasesNow();
                report.OutsAfter = outs;
            }
            // Ends the half-inning at once on a walk-off, even with fewer than three outs.
            if (WalkOff()) yield break;
            // Between plate appearances the AI may pull its pitcher, but only while the inning
            // goes on and this device does not control the defense.
            if (outs < 3 && (!live || !Controls(def.Team.Id))) ConsiderChange(def, off, inning, false);
        }
    }

    /// <summary>
    /// Moves each participant to the base given by fr.Final, where 1–3 are bases and other values
    /// leave him off them. It goes from the runner on third down to the batter, so lead runners
    /// claim bases first.
    /// </summary>
    private static Runner?[] PlaceRunners(Runner?[] who, FieldResult fr, int outsAfter)
    {
        var placed = new Runner?[3];
        for (int i = 3; i >= 0; i--)
        {
            var runner = who[i];
            if (runner is null || fr.Final[i] < 1 || fr.Final[i] > 3) continue;
            int at = fr.Final[i] - 1;
            // After the third out a later runner simply takes the base, since these bases are
            // dropped when the half-inning ends.
            if (placed[at] != null && outsAfter < 3)
            {
                Interlocked.Increment(ref BaseClashes);
                Trace.TraceError($"GameSimulator: two runners end on base {at + 1} (Final {string.Join(",", fr.Final)}, {fr.Mark}); the trailing runner goes back a base.");
                int free = -1;
                // The trailing runner goes to the nearest empty base behind, then ahead: two
                // runners ending on second with first open sends the later one to first. With all
                // three bases taken, he is not placed.
                for (int k = at - 1; k >= 0 && free < 0; k--) if (placed[k] == null) free = k;
                for (int k = at + 1; k < 3 && free < 0; k++) if (placed[k] == null) free = k;
                if (free < 0) continue;
                at = free;
            }
            placed[at] = runner;
        }
        return placed;
    }

    /// <summary>
    /// Builds the request the caller answers for one plate appearance. It carries game state, a
    /// fatigue estimate, the duel context, upcoming batters and both lineups. It also carries
    /// pending AI substitutions and, when the human pitches, the available arms.
    /// </summary>
    private PaRequest MakeRequest(Side off, Side def, int inning, bool bottom, int outs, Runner?[] bases,
        Side home, Side away, bool userOff, bool userDef)
    {
        var line = def.PitcherBox.Line;
        // Fatigue on a 0–100 scale: 60 at the pitch limit, plus 2 per pitch past it, plus half of
        // carried fatigue above 45. 90 pitches against a limit of 80 gives 67.5 + 20 = 87.5, and
        // AiDuel uses the same formula.
        double fatigue = Math.Clamp(
            line.Pitches / Math.Max(1.0, def.PitchLimit) * 60
            + Math.Max(0.0, line.Pitches - def.PitchLimit) * 2
            + Math.Max(0.0, def.Pitcher.Fatigue - 45) * 0.5, 0.0, 100.0);
        var req = new PaRequest
        {
            Home = home.Team, Away = away.Team, Offense = off.Team, Defense = def.Team,
            Batter = off.Order[off.BatterIdx].Player, Pitcher = def.Pitcher,
            Bases = bases.Select(b => b?.Player).ToArray(),
            HomeBox = home.Box, AwayBox = away.Box, Inning = inning, Bottom = bottom, Outs = outs,
            HomeRuns = home.Runs, AwayRuns = away.Runs, PitcherPitches = line.Pitches,
            CatcherDefense = def.CatcherDefense, TeamDefense = def.Defense, PitcherFatigue = fatigue,
            UserBatting = userOff, UserPitching = userDef, Streak = def.Streak,
        };
        var batter = req.Batter;
        // A new context per request, unlike AiDuel's shared _ctx, since the caller keeps the
        // request.
        req.Ctx = new DuelContext
        {
            Pressure = IsPressure(inning, bases),
            BigGame = BigGame(off.Team.Id, def.Team.Id),
            BatterDay = Day(batter, off),
            PitcherDay = Day(def.Pitcher, def),
            CatcherDefense = def.CatcherDefense,
        };
        // The next three batters, wrapping around the order.
        for (int i = 1; i <= 3; i++)
            req.OnDeck.Add(off.Order[(off.BatterIdx + i) % off.Order.Count].Player);
        req.HomeLineup = Lineup(home);
        req.AwayLineup = Lineup(away);
        // Pending AI substitution reports travel with this request once, then the list is emptied.
        req.AiSubs.AddRange(_aiSubs);
        _aiSubs.Clear();
        // Unused pitchers from bullpen and rotation without duplicates, least fatigued first, with
        // ties going to higher control.
        if (userDef)
            req.Bullpen = def.Staff.Bullpen.Concat(def.Staff.Rotation).Distinct()
                .Where(id => !def.Used.Contains(id))
                .Select(_league.Player)
                .OrderBy(p => p.Fatigue)
                .ThenByDescending(p => p.Pitch?.Control ?? 0)
                .ToList();
        return req;
    }

    /// <summary>
    /// Builds the lineup view that Substitution.Check and the AI substitution code read. It holds
    /// the order with positions, the next batter, bench players who may still enter, and players
    /// already removed.
    /// </summary>
    private LiveLineup Lineup(Side side)
    {
        var view = new LiveLineup { TeamId = side.Team.Id, Next = side.BatterIdx };
        foreach (var (p, box) in side.Order)
        {
            view.Order.Add(p);
            view.Pos.Add(box.Position);
        }
        foreach (var p in _league.ActiveRoster(side.Team.Id))
        {
            // Pitchers are never offered as bench players or listed as removed.
            if (p.IsPitcher) continue;
            if (!side.Used.Contains(p.Id))
            {
                // Unused injured players are left off the bench. Used players are listed as gone
                // only once they no longer hold a batting slot.
                if (!p.IsInjured) view.Bench.Add(p);
            }
            else if (view.SlotOf(p.Id) < 0) view.Gone.Add(p);
        }
        return view;
    }

    /// <summary>
    /// Rebuilds fielder slots, penalties, and team, infield and catcher defense from the current
    /// order, using the same weighting as MakeSide. Slot 0 is left as is, so the current pitcher
    /// stays in Fielders.
    /// </summary>
    private static void RecomputeDefense(Side side)
    {
        double defSum = 0, defWeight = 0, infSum = 0;
        int infCount = 0;
        for (int i = 1; i < 9; i++)
        {
            side.Fielders[i] = null;
            side.Penalty[i] = 0;
            side.FielderBox[i] = null;
        }
        foreach (var (p, box) in side.Order)
        {
            var pos = box.Position;
            int penalty = PositionInfo.OutOfPositionPenalty(p.Position, pos);
            if (pos != Position.DH)
            {
                double w = PositionInfo.DefenseWeight(pos);
                defSum += (p.Bat.Defense - penalty) * w;
                defWeight += w;
            }
            // If no catcher remains in the order, the previous catcher rating stays.
            if (pos == Position.C) side.CatcherDefense = p.Bat.Defense;
            int fs = FieldSlot(pos);
            if (fs > 0)
            {
                side.Fielders[fs] = p;
                side.Penalty[fs] = penalty;
                side.FielderBox[fs] = box;
            }
            if (PositionInfo.IsInfield(pos))
            {
                infSum += p.Bat.Defense - penalty;
                infCount++;
            }
        }
        side.Defense = defWeight > 0 ? defSum / defWeight : 50;
        side.InfieldDefense = infCount > 0 ? infSum / infCount : 50;
    }

    /// <summary>
    /// Pressure is on from the seventh inning, with a runner on second or third, in the playoffs,
    /// or on a rivalry night.
    /// </summary>
    private bool IsPressure(int inning, Runner?[] bases) =>
        inning >= 7 || bases[1] != null || bases[2] != null || _game?.Phase == GamePhase.Playoff || _rivalNight;

    /// <summary>
    /// A big game is any playoff game or one involving a team in TopTeams.
    /// </summary>
    private bool BigGame(int offTeamId, int defTeamId) =>
        _game?.Phase == GamePhase.Playoff || TopTeams.Contains(offTeamId) || TopTeams.Contains(defTeamId);

    /// <summary>
    /// Each player's form is computed once per game from the player, the game id and the side's
    /// chemistry. It is cached in _day, which Run clears each game.
    /// </summary>
    private double Day(Player p, Side side)
    {
        if (_day.TryGetValue(p.Id, out var day)) return day;
        return _day[p.Id] = PlayerSystems.DayOffset(p, _game?.Id ?? 0, side.Chemistry);
    }

    /// <summary>
    /// Resolves a plate appearance without a human, using the same fatigue formula as MakeRequest
    /// and a refreshed context. ArcadeDuel.AutoDuel returns its pitch call through out, and the
    /// call is noted to keep the streak current.
    /// </summary>
    private ArcadeResult AiDuel(Side off, Side def, int inning, int outs, Runner?[] bases)
    {
        var line = def.PitcherBox.Line;
        double fatigue = Math.Clamp(
            line.Pitches / Math.Max(1.0, def.PitchLimit) * 60
            + Math.Max(0.0, line.Pitches - def.PitchLimit) * 2
            + Math.Max(0.0, def.Pitcher.Fatigue - 45) * 0.5, 0.0, 100.0);
        var batter = off.Order[off.BatterIdx].Player;
        // _ctx is one shared object overwritten on each call, so every field is set before use.
        _ctx.Pressure = IsPressure(inning, bases);
        _ctx.BigGame = BigGame(off.Team.Id, def.Team.Id);
        _ctx.BatterDay = Day(batter, off);
        _ctx.PitcherDay = Day(def.Pitcher, def);
        _ctx.CatcherDefense = def.CatcherDefense;
        var result = ArcadeDuel.AutoDuel(batter, def.Pitcher, fatigue, _ctx, _rng, def.Streak, out var call);
        NotePitch(def, batter, call);
        return result;
    }

    /// <summary>
    /// Pitchouts, as judged by ArcadeDuel.IsPitchout, neither fire PitchThrown nor change the
    /// streak. Subscribers receive the streak from before this pitch, since it advances only after
    /// the event.
    /// </summary>
    private void NotePitch(Side def, Player batter, PitchCall call)
    {
        if (ArcadeDuel.IsPitchout(call, batter, def.Pitcher)) return;
        PitchThrown?.Invoke(def.Pitcher, call, def.Streak);
        def.Streak = def.Streak.After(call);
    }

    /// <summary>
    /// Produces a batted ball for an outcome decided without one, so the field model can replay it.
    /// Each hit or out type gets its own fixed or randomized values, and a generic in-play ball
    /// gets the widest random spread.
    /// </summary>
    private BattedBall SyntheticBall(PaOutcome o) => o switch
    {
        PaOutcome.GroundOut => new BattedBall(33 + _rng.NextDouble() * 4, 0 + _rng.NextDouble() * 4, -20 + _rng.NextDouble() * 40),
        PaOutcome.FlyOut => new BattedBall(40, 34, -25 + _rng.NextDouble() * 50),
        PaOutcome.LineOut => new BattedBall(41, 16, -10 + _rng.NextDouble() * 20),
        PaOutcome.PopOut => new BattedBall(28, 64, -10 + _rng.NextDouble() * 20),
        PaOutcome.Double => new BattedBall(46, 17, _rng.Chance(0.5) ? -24 : 24),
        PaOutcome.Triple => new BattedBall(47, 19, 30),
        PaOutcome.HomeRun => new BattedBall(50, 28, -15 + _rng.NextDouble() * 30),
        PaOutcome.Single => new BattedBall(41, 11, -8 + _rng.NextDouble() * 16),
        _ => new BattedBall(30 + _rng.NextDouble() * 16, -10 + _rng.NextDouble() * 55, -40 + _rng.NextDouble() * 80),
    };

    /// <summary>
    /// Adds pitches for one plate appearance. Each case is a base count plus a random amount:
    /// strikeouts start at 4, walks at 5, hit-by-pitch at 2, and everything else at 1.
    /// </summary>
    private int PitchesFor(PaOutcome o) => o switch
    {
        PaOutcome.Strikeout or PaOutcome.StrikeoutLooking => 4 + _rng.Next(0, 3),
        PaOutcome.Walk => 5 + _rng.Next(0, 2),
        PaOutcome.HitByPitch => 2 + _rng.Next(0, 3),
        _ => 1 + _rng.Next(0, 6),
    };

    /// <summary>
    /// AI pitching decision at the start of an inning or after a plate appearance. It brings in the
    /// closer for a save chance; otherwise it replaces a tired pitcher with PickReliever's choice.
    /// </summary>
    private void ConsiderChange(Side def, Side off, int inning, bool startOfInning)
    {
        var line = def.PitcherBox.Line;
        int lead = def.Runs - off.Runs;
        // A reliever is tired at an inning's start once he has 3 outs and 55% of his limit, or
        // mid-inning at 10 past the limit or after 4 runs this inning. With limit 30, 17 pitches
        // after a full inning brings the change.
        bool tired;
        // A starter is tired at an inning's start at his limit, after 7 runs, or from the ninth
        // within 15 pitches of it. Mid-inning he is tired 14 past the limit, after 3 runs this
        // inning with 45+ pitches, or after 8 runs.
        if (def.PitcherIsStarter)
            tired = startOfInning
                ? line.Pitches >= def.PitchLimit || line.R >= 7 || (inning >= 9 && line.Pitches >= def.PitchLimit - 15)
                : line.Pitches >= def.PitchLimit + 14
                  || (def.RunsAllowedByPitcherThisInning >= 3 && line.Pitches >= 45)
                  || line.R >= 8;
        else
            tired = startOfInning
                ? line.Outs >= 3 && line.Pitches >= def.PitchLimit * 0.55
                : line.Pitches >= def.PitchLimit + 10 || def.RunsAllowedByPitcherThisInning >= 4;

        // A save spot is the start of the ninth or later with a 1–3 run lead. The closer enters
        // then if unused and rested enough, even when the current pitcher is not tired.
        bool saveSpot = startOfInning && inning >= 9 && lead >= 1 && lead <= 3;
        int? closer = def.Staff.Closer;
        bool closerIn = closer == def.Pitcher.Id;
        if (saveSpot && !closerIn && closer is int closerId && !def.Used.Contains(closerId)
            && _league.Player(closerId).Fatigue <= LineupAI.RelieverReadyFatigue)
        {
            EnterPitcher(def, _league.Player(closerId), false, lead);
            return;
        }
        if (!tired) return;
        // If no arm is available, the pitcher stays in.
        var reliever = PickReliever(def, inning, lead);
        if (reliever != null) EnterPitcher(def, reliever, false, lead);
    }

    /// <summary>
    /// Prefers rested, unused non-closers. If none exist, it takes the least fatigued unused
    /// pitcher from bullpen or rotation regardless of rest, and returns null only when no unused
    /// pitcher remains.
    /// </summary>
    private Player? PickReliever(Side def, int inning, int lead)
    {
        var pool = def.Staff.Bullpen
            .Where(id => !def.Used.Contains(id) && id != def.Staff.Closer)
            .Select(_league.Player)
            .Where(p => p.Fatigue <= LineupAI.RelieverReadyFatigue)
            .ToList();
        if (pool.Count == 0)
        {
            pool = def.Staff.Bullpen.Concat(def.Staff.Rotation)
                .Where(id => !def.Used.Contains(id))
                .Select(_league.Player)
                .OrderBy(p => p.Fatigue)
                .Take(1)
                .ToList();
            if (pool.Count == 0) return null;
        }
        // In close late games (seventh inning on, within 3 runs) the best stuff is chosen, and in
        // margins of 5 or more the weakest. Otherwise stamina plus a small random bonus decides.
        bool tight = inning >= 7 && Math.Abs(lead) <= 3;
        if (tight) return pool.OrderByDescending(p => p.Pitch.StuffScore).First();
        if (Math.Abs(lead) >= 5) return pool.OrderBy(p => p.Pitch.StuffScore).First();
        return pool.OrderByDescending(p => p.Pitch.Stamina + _rng.Next(0, 15)).First();
    }

    /// <summary>
    /// Awards win, loss, save and complete games from the candidates Score recorded, using each
    /// side's starter when no candidate was set.
    /// </summary>
    private void AssignDecisions(GameResult result, Side home, Side away)
    {
        var winner = home.Runs > away.Runs ? home : away;
        var loser = winner == home ? away : home;
        var win = winner.WinCandidate ?? winner.Box.Pitchers[0];
        var starter = winner.Box.Pitchers[0];
        // A starter with fewer than 15 outs cannot win when relievers followed. The win goes to
        // the reliever with the most outs minus twice his runs: 6 outs and 1 run scores 4, beating
        // 3 outs and no runs at 3.
        if (win == starter && starter.Line.Outs < 15 && winner.Box.Pitchers.Count > 1)
            win = winner.Box.Pitchers.Skip(1).OrderByDescending(p => p.Line.Outs - p.Line.R * 2).First();
        win.Line.W = 1;
        result.WinPitcherId = win.PlayerId;
        var loss = loser.LossCandidate ?? loser.Box.Pitchers[0];
        loss.Line.L = 1;
        result.LossPitcherId = loss.PlayerId;
        var last = winner.Box.Pitchers[^1];
        if (last != win && last != starter)
        {
            int entryLead = winner.EntryLead.GetValueOrDefault(last.PlayerId);
            // The last pitcher, when neither the winner nor the starter, gets a save for entering
            // with a 1–3 run lead and getting an out, or for 9 or more outs at any lead.
            bool save = (entryLead >= 1 && entryLead <= 3 && last.Line.Outs >= 1) || last.Line.Outs >= 9;
            if (save)
            {
                last.Line.SV = 1;
                result.SavePitcherId = last.PlayerId;
            }
        }
        // The winning side's only pitcher always gets a complete game; the losing side's only
        // pitcher needs at least 24 outs.
        if (winner.Box.Pitchers.Count == 1) winner.Box.Pitchers[0].Line.CG = 1;
        if (loser.Box.Pitchers.Count == 1 && loser.Box.Pitchers[0].Line.Outs >= 24) loser.Box.Pitchers[0].Line.CG = 1;
    }

    /// <summary>
    /// Adds each pitcher's game load to Fatigue. A starter gets 0.95 per pitch (100 pitches adds
    /// 95); a reliever gets 1.3 per pitch plus 8 (20 pitches adds 34).
    /// </summary>
    private void FinishFatigue(Side side)
    {
        foreach (var box in side.Box.Pitchers)
        {
            var p = _league.Player(box.PlayerId);
            p.Fatigue += box.Line.GS == 1 ? StartFatigue(box.Line.Pitches) : box.Line.Pitches * 1.3 + 8;
        }
    }

    /// <summary>
    /// Lowers every positive fatigue by the player's recovery amount, never below zero, once per
    /// call.
    /// </summary>
    public static void Recover(League league)
    {
        foreach (var p in league.Players.Values)
            if (p.Fatigue > 0) p.Fatigue = Math.Max(0, p.Fatigue - RecoveryOf(p));
    }

    /// <summary>
    /// Players without pitching ratings count as stamina 50 and recover 30 per call; stamina 80
    /// recovers 42.
    /// </summary>
    public static double RecoveryOf(Player p) => 10 + (p.Pitch?.Stamina ?? 50) * 0.4;

    /// <summary>
    /// Per-pitch load for a pitcher credited with a start; FinishFatigue applies it.
    /// </summary>
    public static double StartFatigue(int pitches) => pitches * 0.95;

    /// <summary>
    /// A runner on base. ApplySub reassigns Player and Box on a pinch run so later runs credit the
    /// substitute, while Resp keeps the pitcher box charged with the run.
    /// </summary>
    private sealed class Runner
    {
        public required Player Player;
        public required BoxBatter Box;
        public required Side PitcherSide;
        public required BoxPitcher Resp;
    }

    /// <summary>
    /// Per-game state of one team: batting order with box lines, current pitcher and limits,
    /// fielder slots, ratings, runs, and decision candidates.
    /// </summary>
    private sealed class Side
    {
        public required Team Team;
        public required BoxTeam Box;
        public required Staff Staff;
        /// <summary>
        /// 0-based slot in Order of the next batter, kept across innings.
        /// </summary>
        public int BatterIdx;
        public bool PitcherIsStarter;
        /// <summary>
        /// Set for each pitcher by EnterPitcher and compared with pitch counts by ConsiderChange,
        /// MakeRequest and AiDuel.
        /// </summary>
        public double PitchLimit;
        public int RunsAllowedByPitcherThisInning;
        public double Defense;
        public int Runs;
        /// <summary>
        /// Set by Score whenever this side takes the lead and read by AssignDecisions.
        /// </summary>
        public BoxPitcher? WinCandidate;
        public BoxPitcher? LossCandidate;
        /// <summary>
        /// AI pinch runs, pinch hits and defensive changes made this game, each checked against its
        /// AiSubs cap.
        /// </summary>
        public int AiPh;
        public int AiPr;
        public int AiDef;
        public List<(Player Player, BoxBatter Box)> Order = new();
        public Player Pitcher = null!;
        public BoxPitcher PitcherBox = null!;
        public PitchStreak Streak = PitchStreak.Empty;
        public readonly HashSet<int> Used = new();
        /// <summary>
        /// Lead at entry per pitcher id, read when deciding a save.
        /// </summary>
        public readonly Dictionary<int, int> EntryLead = new();
        public int CatcherDefense = 50;
        public double InfieldDefense = 50;
        public double Chemistry = 50;
        /// <summary>
        /// Indexed by FieldSlot; slot 0 holds the current pitcher.
        /// </summary>
        public readonly Player?[] Fielders = new Player?[9];
        public readonly int[] Penalty = new int[9];
        public readonly BoxBatter?[] FielderBox = new BoxBatter?[9];
    }
}
