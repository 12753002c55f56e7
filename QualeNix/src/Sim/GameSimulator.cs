using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Sim.Field;
using QualeNix.Util;

namespace QualeNix.Sim;

/// <summary>
/// Motor de simulación de un partido. Implementa el viaje de ida y vuelta con <see cref="PaRequest"/>:
/// el motor itera innings; en cada plato sale una petición y la respuesta se lee al reanudar
/// el iterador. Tres modos:
/// <para>· <b>Play</b> — todos son manager computadora (watch / temporada a sim).</para>
/// <para>· <b>RunLive</b> — equipos humanos sentados en el mismo dispositivo.</para>
/// <para>· <b>RunOnline</b> — varios equipos humanos; cada dispositivo decide solo por los
/// equipos que controla.</para>
/// </summary>
public sealed partial class GameSimulator
{
    private readonly League _league;
    private readonly Rng _rng;
    private readonly SimEnvironment _env;

    // Cambios que la computadora hizo sola; viajan en la próxima petición.
    private readonly List<SubReport> _aiSubs = [];

    private readonly FieldPlay _field = new();

    // Forma del día de cada jugador en este partido: se calcula una vez por jugador.
    private readonly Dictionary<int, double> _day = [];
    private FieldGeometry _geo = new("IND");
    private int? _liveTeamId;
    private HashSet<int>? _liveTeams; // en línea: todos los equipos con manager humano
    private Func<int, bool>? _control; // quién manda en cada dispositivo (solo en línea)
    private bool _allAi; // todo computadora (watch / temporada a sim)
    public HashSet<int> TopTeams { get; set; } = [];
    public int Year { get; set; } = 2026;
    private readonly DuelContext _ctx = new();
    private ScheduledGame? _game; // juego en curso
    private bool _rivalNight;

    public GameSimulator(League league, Rng rng, SimEnvironment? env = null)
    {
        // A null environment is built from the league, so every later use of _env can assume a
        // value.
        _league = league; _rng = rng; _env = env ?? SimEnvironment.From(league);
    }

    /// <summary>Parque (abreviatura) donde se juega; null = el del local.</summary>
    public string? ParkAbbr { get; set; }

    public Func<int, bool>? HumanTeam { get; set; } // equipo → es del humano

    /// <summary>
    /// A team counts as human-managed if any of the three sources says so. Online mode also sets
    /// _liveTeamId to -1, which never matches a real team id, so only _liveTeams decides there.
    /// </summary>
    private bool HumanManaged(int teamId) =>
        _liveTeamId == teamId || (_liveTeams?.Contains(teamId) ?? false) || (HumanTeam?.Invoke(teamId) ?? false);

    /// <summary>¿Este dispositivo decide por el equipo?</summary>
    private bool Controls(int teamId)
    {
        // Once HandToAi has run, no device decides for any team, even in a live or online run.
        if (_allAi) return false;
        // Online, the team must be human-managed and also assigned to this device. With no control
        // function (several humans on one device), every human team is controlled here.
        if (_liveTeams is not null) return _liveTeams.Contains(teamId) && (_control?.Invoke(teamId) ?? true);
        return _liveTeamId == teamId;
    }

    /// <summary>Modo watch: desde aquí todas las jugadas las juega la computadora
    /// y el campo deja la defensa manual.</summary>
    public void HandToAi()
    {
        _allAi = true;
        _field.ManualDefense = false;
    }

    private SubReport ApplySub(Side side, bool batting, LineupSub sub, Runner?[] bases)
    {
        // The outgoing player's box line is kept; a swap changes only Position, and a replacement
        // gets a new BoxBatter.
        var (outgoing, oldBox) = side.Order[sub.Slot];
        // Intercambio: los dos jugadores cambian de posición y siguen en su lugar del orden.
        if (sub.Kind == SubKind.Swap)
        {
            var (other, otherBox) = side.Order[sub.OtherSlot];
            (oldBox.Position, otherBox.Position) = (otherBox.Position, oldBox.Position);
            var swapSub = new SubReport
            {
                In = outgoing, Out = other, Kind = SubKind.Swap, TeamId = side.Team.Id,
                Slot = sub.Slot, Pos = oldBox.Position, OtherPos = otherBox.Position,
            };
            // Fielders, penalties and the team defense average depend on positions, so they must
            // be rebuilt after any change.
            RecomputeDefense(side);
            swapSub.Text = Substitution.Describe(swapSub);
            return swapSub;
        }

        var newPlayer = _league.Player(sub.InId);
        var newBox = new BoxBatter
        {
            PlayerId = newPlayer.Id, Position = oldBox.Position,
            Order = oldBox.Order, SubFor = outgoing.Id,
        };
        newBox.Line.G = 1;
        // Entra antes del siguiente renglón del mismo turno: sigue, no se cuela.
        var after = side.Box.Batters.FindLastIndex(b => b.Order == oldBox.Order) + 1;
        side.Box.Batters.Insert(after, newBox);
        side.Order[sub.Slot] = (newPlayer, newBox);
        // Marking the player as used takes him off the bench in Lineup, so he cannot be brought in
        // again.
        side.Used.Add(newPlayer.Id);
        // Un corredor en base se mueve con el sustituto: la carrera le cuenta a él.
        var pinchRun = false;
        foreach (var b in bases)
            if (b is not null && b.Player.Id == outgoing.Id) { b.Player = newPlayer;
                b.Box = newBox; pinchRun = true; }
        var report = new SubReport
        {
            In = newPlayer, Out = outgoing, Kind = SubKind.Replace, TeamId = side.Team.Id,
            Slot = sub.Slot, Pos = newBox.Position, PinchRun = batting && pinchRun,
            PinchHit = batting && !pinchRun && sub.Slot == side.BatterIdx,
        };
        RecomputeDefense(side);
        report.Text = Substitution.Describe(report);
        return report;
    }

    // ————————————————————— Cambios de computadora —————————————————————

    private bool AiApply(Side side, bool batting, LineupSub sub, Runner?[] bases, LiveLineup view, int tally)
    {
        // Check returns an error text or null. A rejected move is dropped quietly, and the
        // caller's counter is not bumped.
        if (Substitution.Check(view, batting, sub) is not null) return false; // no debería pasar, pero igual robustez
        var report = ApplySub(side, batting, sub, bases);
        // AI moves are queued only in live or online games, where MakeRequest hands them to the
        // human side and then empties the list.
        if (_liveTeamId is not null) _aiSubs.Add(report);
        // Interlocked is used because AiSubs.Tally is shared and games may run on several threads.
        // The tally index picks the kind of move (0 pinch hit, 1 pinch run, 2 defense, 3 and 4
        // fix).
        Interlocked.Increment(ref AiSubs.Tally[tally]);
        return true;
    }

    private void AiOffenseSubs(Side off, Side def, int inning, Runner?[] bases)
    {
        // This runs only from AiSubs.LateInning on and with exactly nine in the order. A side with
        // any other count is never touched.
        if (inning < AiSubs.LateInning || off.Order.Count != 9) return;
        int lead = off.Runs - def.Runs;
        int baseCount = (bases[0] != null ? 1 : 0) + (bases[1] != null ? 1 : 0) + (bases[2] != null ? 1 : 0);
        // Partido cerrado (de -3 a +1) o abajo con el empate en base o al bate.
        bool close = (lead >= -3 && lead <= 1) || (lead < 0 && baseCount + 1 >= -lead);
        if (!close) return;
        if (off.AiPr >= AiSubs.MaxPinchRun && off.AiPh >= AiSubs.MaxPinchHit) return;
        LiveLineup? view = null;
        if (off.AiPr < AiSubs.MaxPinchRun && lead <= 0)
        {
            // Third base is checked before second. First base is never replaced by a runner here.
            for (int b = 2; b >= 1; b--)
            {
                var runner = bases[b];
                if (runner is null || runner.Player.Bat.Speed > AiSubs.RunSlowMax) continue;
                int forced = 0;
                // This counts runners from this base up to third. A runner is swapped in only if
                // those runs tie the game or put his side ahead by one.
                for (int k = b; k < 3; k++) if (bases[k] != null) forced++; // contando este corredor
                if (forced != -lead && forced != -lead + 1) continue;
                // A player who already came in as a sub (SubFor != 0) is never replaced again by
                // the AI.
                int slot = SlotOf(off, runner.Player.Id); if (slot < 0 || off.Order[slot].Box.SubFor != 0) continue;
                view ??= Lineup(off);
                var pos = off.Order[slot].Box.Position;
                Player? best = null;
                foreach (var c in view.Bench)
                    if (c.Bat.Speed >= Math.Max(AiSubs.RunMinSpeed, runner.Player.Bat.Speed + AiSubs.RunGain)
                        && AiSubs.DefCost(pos, runner.Player, c, view.Bench) <= AiSubs.RunMaxDefCost
                        && (best is null || c.Bat.Speed > best.Bat.Speed)) best = c;
                if (best is not null && AiApply(off, true, new LineupSub(off.Team.Id, SubKind.Replace, slot, best.Id), bases, view, AiSubs.TPinchRun))
                { off.AiPr++; view = null; break; }
            }
        }
        if (off.AiPh >= AiSubs.MaxPinchHit) return;
        int bi = off.BatterIdx; var (batter, bbox) = off.Order[bi];
        // A batter who is already a sub is never pinch-hit for, and neither is a premium fielder
        // while the side leads.
        if (bbox.SubFor != 0 || (lead > 0 && AiSubs.Premium(bbox.Position))) return;
        view ??= Lineup(off);
        Hand throwsP = def.Pitcher.Throws;
        // The candidate must beat the current batter by PinchHitMargin. Candidates are scored by
        // bat value against the pitcher's throwing hand, less the defensive loss at the batter's
        // position.
        double kept = AiSubs.BatValue(batter, throwsP) + AiSubs.PinchHitMargin;
        double bestScore = double.MinValue; Player? bestB = null;
        foreach (var c in view.Bench)
        {
            double score = AiSubs.BatValue(c, throwsP) - AiSubs.DefCost(bbox.Position, batter, c, view.Bench);
            if (score < kept || score <= bestScore) continue;
            bestScore = score; bestB = c;
        }
        if (bestB is not null && AiApply(off, true, new LineupSub(off.Team.Id, SubKind.Replace, bi, bestB.Id), bases, view, AiSubs.TPinchHit))
            off.AiPh++;
    }

    private void AiDefenseSubs(Side def, Side off, int inning)
    {
        if (def.Order.Count != 9) return;
        bool fix = false;
        // If any starter has been replaced, positions may be out of place and are checked for a
        // fix first.
        foreach (var (p, box) in def.Order)
            if (box.SubFor != 0) { fix = true; break; }
        int lead = def.Runs - off.Runs;
        bool defFlag = inning >= AiSubs.DefInning && lead >= 1 && lead <= AiSubs.DefLeadMax && def.AiDef < AiSubs.MaxDefensive;
        if (!fix && !defFlag) return;

        // Defensive moves happen between half-innings with nobody on base, so an empty base array
        // is passed and no runner is moved.
        var dummy = new Runner?[3];
        var view = Lineup(def);

        if (fix)
        {
            for (int slot = 0; slot < 9; slot++)
            {
                var (p, box) = def.Order[slot];
                // Only subs whose out-of-position penalty is at or beyond AiSubs.FixPenalty are
                // moved.
                if (box.SubFor == 0 || box.Position == Position.DH) continue; // titular o DH: no se toca
                int penalty = PositionInfo.OutOfPositionPenalty(p.Position, box.Position);
                if (penalty < AiSubs.FixPenalty) continue; // en su lugar natural (o cerca de él)
                double cur = AiSubs.Glove(p, box.Position);
                double bestGain = AiSubs.FixMinGain; LineupSub? bestSub = null; int bestMode = 0;
                for (int other = 0; other < 9; other++)
                {
                    if (other == slot) continue;
                    var (p2, box2) = def.Order[other];
                    if (box2.Position == Position.DH) continue;
                    // Net glove change of a swap: both players at their new spots, minus both at
                    // their current spots. The swap must beat FixMinGain.
                    double gain = AiSubs.Glove(p, box2.Position) + AiSubs.Glove(p2, box.Position) - cur
                        - AiSubs.Glove(p2, box2.Position);
                    if (gain > bestGain) { bestGain = gain; bestSub = new LineupSub(def.Team.Id, SubKind.Swap, slot, 0, other); bestMode = AiSubs.TFixSwap; }
                }
                foreach (var bp in view.Bench)
                {
                    double gain = AiSubs.Glove(bp, box.Position) - cur;
                    // A bench player wins over the best swap only with a strictly higher gain.
                    if (gain <= bestGain) continue;
                    bestGain = gain; bestSub = new LineupSub(def.Team.Id, SubKind.Replace, slot, bp.Id);
                    bestMode = AiSubs.TFixSub;
                }
                if (bestSub is not null && AiApply(def, false, bestSub, dummy, view, bestMode))
                    view = Lineup(def); // la banca cambió: se recalcula
            }
        }

        if (!defFlag) return;
        // A bestScore of 0 means only a positive weighted gain can pick a defensive replacement.
        int fielderSlot = -1; Player? tightener = null; double bestScore = 0;
        for (int slot = 0; slot < 9; slot++)
        {
            var (p, box) = def.Order[slot];
            if (!AiSubs.Premium(box.Position)) continue;
            int cost = p.Bat.Defense - PositionInfo.OutOfPositionPenalty(p.Position, box.Position);
            foreach (var bp in view.Bench)
            {
                int gain = bp.Bat.Defense - PositionInfo.OutOfPositionPenalty(bp.Position, box.Position) - cost;
                // The replacement must add at least DefGain of defense and lose no more than
                // DefBatLossMax of offense score.
                if (gain < AiSubs.DefGain || p.Bat.OffenseScore - bp.Bat.OffenseScore > AiSubs.DefBatLossMax) continue;
                double score = gain * PositionInfo.DefenseWeight(box.Position);
                if (score <= bestScore) continue;
                bestScore = score; fielderSlot = slot; tightener = bp;
            }
        }
        if (tightener is not null && AiApply(def, false, new LineupSub(def.Team.Id, SubKind.Replace, fielderSlot, tightener.Id), dummy, view, AiSubs.TDefensive))
            def.AiDef++;
    }

    /// <summary>Lugar del jugador en el orden al bate; -1 si no está.</summary>
    private static int SlotOf(Side side, int playerId)
    {
        for (int slot = 0; slot < side.Order.Count; slot++)
            if (side.Order[slot].Player.Id == playerId) return slot;
        return -1;
    }
}
