/*
 * Averages ratings across a league's active players: batting ratings over non-pitchers, and
 * pitching ratings over pitchers that have a Pitch block. If a group has no members, its three
 * fields stay at the default 50.
 */
namespace QualeNix.Sim;

using QualeNix.Models;

/// <summary>League-wide average ratings of active hitters and pitchers (50 when there are none).</summary>
public sealed class SimEnvironment
{
    public double Contact = 50;
    public double Power = 50;
    public double Speed = 50;
    public double Velocity = 50;
    public double Control = 50;
    public double Movement = 50;

    public static SimEnvironment From(League league)
    {
        List<Player> hitters = league.Players.Values.Where(p => p.Status == PlayerStatus.Active && !p.IsPitcher).ToList();
        // Pitchers without a Pitch block are filtered out, since the averages below read p.Pitch
        // members and would throw on null.
        List<Player> pitchers = league.Players.Values.Where(p => p.Status == PlayerStatus.Active && p.IsPitcher && p.Pitch != null).ToList();
        var env = new SimEnvironment();
        // LINQ Average throws on an empty sequence, so each group is checked before averaging.
        if (hitters.Count > 0)
        {
            env.Contact = hitters.Average(p => p.Bat.Contact);
            env.Power = hitters.Average(p => p.Bat.Power);
            env.Speed = hitters.Average(p => p.Bat.Speed);
        }
        if (pitchers.Count > 0)
        {
            env.Velocity = pitchers.Average(p => p.Pitch.Velocity);
            env.Control = pitchers.Average(p => p.Pitch.Control);
            env.Movement = pitchers.Average(p => p.Pitch.Movement);
        }
        return env;
    }
}
