using QualeNix.Models;

namespace QualeNix.Sim;

/// <summary>A batting order: each slot is a player and the field position he plays.</summary>
public sealed class Lineup
{
    public List<LineupSlot> Slots { get; } = new();
}

public sealed class Staff
{
    public List<int> Rotation { get; } = new();
    public List<int> Bullpen { get; } = new();
    public int? Closer { get; set; }
}

/// <summary>Who fields what each day. Deliberately simple — the human picks the important ones; the AI deals with the rest.</summary>
public static class LineupAI
{
    /// <summary>A starter at or under this fatigue is ready to take his turn.</summary>
    public const double StarterReadyFatigue = 15;
    public const double RelieverReadyFatigue = 45;

    public static Lineup BuildLineup(IEnumerable<Player> roster)
    {
        var hitters = roster.Where(p => !p.IsPitcher).ToList();
        var assigned = new Dictionary<Position, Player>();
        var used = new HashSet<int>();

        // Defense first, filling the most demanding positions before the easier ones.
        foreach (var pos in new[] { Position.C, Position.SS, Position.CF, Position.B2, Position.B3, Position.RF, Position.LF, Position.B1 })
        {
            var p = hitters.Where(h => !used.Contains(h.Id))
                .OrderByDescending(h => h.PlayerValueAt(pos) + (h.Position == pos ? 5 : 0)) // a natural edges out a converted player
                .FirstOrDefault();
            // With fewer hitters than positions the rest are left open rather than failing.
            if (p == null) continue;
            assigned[pos] = p; used.Add(p.Id);
        }

        // DH: best remaining bat.
        var dh = hitters.Where(h => !used.Contains(h.Id)).OrderByDescending(h => h.Bat.OffenseScore).FirstOrDefault();
        if (dh != null) { assigned[Position.DH] = dh; used.Add(dh.Id); }

        // The player map is built from the assigned players only, which is every id the ordering
        // will look up.
        return OrderLineup(assigned.Select(kv => new LineupSlot { PlayerId = kv.Value.Id, Position = kv.Key }).ToList(), assigned.Values.ToDictionary(p => p.Id));
    }

    /// <summary>Sequence the lineup: best power bats 4th, a power/contact blend 3rd, contact and speed leading off, pure contact 2nd, a second power bat 5th, then the rest by overall offense.</summary>
    public static Lineup OrderLineup(List<LineupSlot> slots, IReadOnlyDictionary<int, Player> players)
    {
        var pool = new List<LineupSlot>(slots);
        var lineup = new Lineup();
        var ordered = new LineupSlot?[9];
        // With an empty pool there is nothing to pick; Pick would throw on First() otherwise. Each
        // later pick re-checks the count, so a short list fills only the leading spots it can.
        if (pool.Count == 0) return lineup;

        // Best power → cleanup; best blend → 3rd; contact with speed → 1st; rest → 6/7/8/9.
        ordered[3] = Pick(s => players[s.PlayerId].Bat.Power * 0.6 + players[s.PlayerId].Bat.Contact * 0.4);
        // Third-spot score is an even mix of the cleanup formula and the two-hole formula, so a
        // hitter with both power and contact outranks a pure slugger or a pure slap hitter.
        if (pool.Count > 0) ordered[2] = Pick(s => (players[s.PlayerId].Bat.Power * 0.6 + players[s.PlayerId].Bat.Contact * 0.4) * 0.5 + (players[s.PlayerId].Bat.Contact * 0.85 + players[s.PlayerId].Bat.Speed * 0.15) * 0.5);
        if (pool.Count > 0) ordered[0] = Pick(s => players[s.PlayerId].Bat.Contact * 0.65 + players[s.PlayerId].Bat.Speed * 0.35);
        if (pool.Count > 0) ordered[1] = Pick(s => players[s.PlayerId].Bat.Contact * 0.85 + players[s.PlayerId].Bat.Speed * 0.15);
        if (pool.Count > 0) ordered[4] = Pick(s => players[s.PlayerId].Bat.Power * 0.6 + players[s.PlayerId].Bat.Contact * 0.4); // a second power bat in the 5-spot
        for (int i = 5; i < 9 && pool.Count > 0; i++) ordered[i] = Pick(s => players[s.PlayerId].Bat.OffenseScore);

        // Spots left unfilled by a short pool stay null and are dropped, so the result keeps
        // batting order but may hold fewer than nine.
        lineup.Slots.AddRange(ordered.Where(s => s != null)!);
        return lineup;

        LineupSlot Pick(Func<LineupSlot, double> score)
        {
            var best = pool.OrderByDescending(score).First();
            pool.Remove(best);
            return best;
        }
    }

    public static Staff BuildStaff(IEnumerable<Player> roster)
    {
        var pitchers = roster.Where(p => p.IsPitcher && p.Pitch != null).ToList();
        var staff = new Staff();
        // Rotation: the best five by a blend of stuff and stamina.
        var rotation = pitchers.OrderByDescending(p => p.Pitch!.StuffScore + (p.Pitch.Stamina - 50) * 1.0).Take(5).ToList();
        staff.Rotation.AddRange(rotation.Select(p => p.Id));
        var rest = pitchers.Except(rotation).OrderByDescending(p => p.Pitch!.StuffScore).ToList();
        staff.Bullpen.AddRange(rest.Select(p => p.Id));
        // The closer is the best-stuff arm outside the rotation; it stays null when there are five
        // or fewer pitchers.
        staff.Closer = rest.FirstOrDefault()?.Id;
        return staff;
    }

    /// <summary>The lineup a team would actually run, in one place. Prefers the hand-made one, subbing for injured hitters; otherwise builds one from the active roster.</summary>
    public static Lineup LineupFor(Team team, League league)
    {
        var roster = league.ActiveRoster(team.Id).ToList();
        var healthy = roster.Where(p => !p.IsInjured).ToList();
        // The override is used only when it still validates against the current active roster;
        // otherwise the order is rebuilt from scratch.
        if (team.LineupOverride is { Count: 9 } myOrder && IsValidLineup(myOrder, roster))
        {
            // A hitter who got hurt since they set this is replaced by the best healthy bench hitter at that position.
            var lineup = new Lineup();
            // Starts with every id in the saved order, injured ones included, so a sub is never
            // someone already batting.
            var used = myOrder.Select(s => s.PlayerId).ToHashSet();
            foreach (var slot in myOrder)
            {
                var pid = slot.PlayerId;
                if (league.Player(pid).IsInjured)
                {
                    var sub = healthy.Where(h => !h.IsPitcher && !used.Contains(h.Id))
                        .OrderByDescending(h => h.PlayerValueAt(slot.Position)).FirstOrDefault();
                    // With no healthy bench hitter left, the injured player keeps the slot.
                    if (sub != null) { used.Add(sub.Id); pid = sub.Id; }
                }
                lineup.Slots.Add(new LineupSlot { PlayerId = pid, Position = slot.Position });
            }
            return lineup;
        }
        return AutoLineup(team, league);
    }

    public static Lineup AutoLineup(Team team, League league)
    {
        var roster = league.ActiveRoster(team.Id).ToList();
        var healthy = roster.Where(p => !p.IsInjured).ToList();
        // Falls back to the full roster, injured included, when fewer than nine healthy hitters
        // remain, so the lineup can still be filled.
        return BuildLineup(healthy.Count(p => !p.IsPitcher) >= 9 ? healthy : roster);
    }

    /// <summary>True when the saved order still fills nine different field positions with hitters the team actually has.</summary>
    public static bool IsValidLineup(List<LineupSlot> slots, List<Player> roster)
    {
        var ids = roster.Where(p => !p.IsPitcher).Select(p => p.Id).ToHashSet();
        // Nine distinct ids; callers check the count of nine themselves, so this also rejects a
        // repeated player.
        if (slots.Select(s => s.PlayerId).Distinct().Count() != 9) return false;
        if (!slots.All(s => ids.Contains(s.PlayerId))) return false;
        return PositionInfo.LineupPositions.All(pos => slots.Count(s => s.Position == pos) == 1);
    }

    /// <summary>The pitching staff a team would actually run. Prefers its hand-made rotation, stepping around arms that are unavailable; otherwise builds one automatically, falling back to the whole staff when it's badly thin.</summary>
    public static Staff StaffFor(Team team, League league) => StaffFor(team, league, null);

    /// <summary>Same, but stepping around arms who aren't available today on top of the injured — for a doubleheader's second game, with yesterday's starter cooked.</summary>
    public static Staff StaffFor(Team team, League league, Func<Player, bool>? injured)
    {
        injured ??= p => p.IsInjured;
        var roster = league.ActiveRoster(team.Id).ToList();
        // Below six available pitchers the unavailable are kept in, so the rotation and bullpen
        // aren't left short.
        var healthy = roster.Count(p => p.IsPitcher && !injured(p)) >= 6 ? roster.Where(p => !injured(p)).ToList() : roster;   // with too few healthy arms, use the whole staff
        var auto = BuildStaff(healthy);
        var autoIds = roster.Where(p => p.IsPitcher).Select(p => p.Id).ToHashSet();
        var healthyIds = healthy.Where(p => p.IsPitcher).Select(p => p.Id).ToHashSet();

        // The override needs at least four distinct arms, all pitchers on the active roster;
        // otherwise the automatic staff is used.
        if (team.RotationOverride is { Count: >= 4 } myRotation && myRotation.All(autoIds.Contains) && myRotation.Distinct().Count() == myRotation.Count)
        {
            var rotation = new Staff();
            // A set arm who's no longer available steps aside; if none is left, the first one stays so the rotation isn't empty.
            rotation.Rotation.AddRange(myRotation.Where(healthyIds.Contains).DefaultIfEmpty(myRotation[0]));
            rotation.Bullpen.AddRange(healthyIds.Except(myRotation).OrderByDescending(id => league.Player(id).Pitch!.StuffScore));
            // A user closer counts only if he is in today's bullpen; otherwise the top-stuff
            // reliever. FirstOrDefault gives 0 on an empty bullpen.
            rotation.Closer = team.CloserOverride is int id && rotation.Bullpen.Contains(id) ? id : rotation.Bullpen.FirstOrDefault();
            return rotation;
        }
        if (team.CloserOverride is int c && auto.Bullpen.Contains(c)) auto.Closer = c;
        return auto;
    }

    /// <summary>Today's starter: the first arm in rotation order who's cool, advancing the slot even past a tired one.</summary>
    public static Player PickStarter(Team team, Staff staff, League league)
    {
        // The live fatigue value is used here; NextStarter also accepts a forecast.
        var (chosen, next) = NextStarter(staff, team.RotationIndex, league, x => x.Fatigue);
        team.RotationIndex = next;
        return chosen;
    }

    /// <summary>Pure form of <see cref="PickStarter"/>: the first cool arm in rotation order starting at <paramref name="rotationIndex"/>, with the index to store; falls back to the freshest arm anywhere. <paramref name="fatigue"/> picks whose fatigue to go by — the live one or a forecast.</summary>
    public static (Player Starter, int NextRotationIndex) NextStarter(Staff staff, int rotationIndex, League league, Func<Player, double> fatigue)
    {
        var n = staff.Rotation.Count;
        for (int step = 0; step < n; step++)
        {
            int i = (rotationIndex + step) % n;
            var candidate = league.Player(staff.Rotation[i]);
            // The stored index points past the chosen arm, so a rotation of five that starts
            // Rotation[3] next tries Rotation[4].
            if (fatigue(candidate) <= StarterReadyFatigue) return (candidate, (i + 1) % n);
        }
        // Everyone's spent — go with the freshest arm you have anywhere.
        var fallback = staff.Rotation.Concat(staff.Bullpen).Select(league.Player).OrderBy(fatigue).First();
        // The slot still advances by one so a spent arm's turn is skipped. Max(1, n) avoids modulo
        // by zero with an empty rotation; First() throws if rotation and bullpen are both empty.
        return (fallback, (rotationIndex + 1) % Math.Max(1, n));
    }
}
