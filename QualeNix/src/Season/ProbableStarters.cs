using QualeNix.Models;
using QualeNix.Sim;

namespace QualeNix.Season;

/// <summary>Quién abre cada jornada a partir de la actual, para que el cliente lo muestre antes de jugar.
/// Se calcula con el estado actual.</summary>
public readonly record struct ProbableStart(int Jornada, int PlayerId, double Fatigue);

public static class ProbableStarters
{
    public const int DefaultPitches = 90;

    /// <summary>Proyecta los abridores del equipo a partir de <paramref name="fromJornada"/> (inclusive)
    /// hasta la última de <paramref name="startJornadas"/> (jornadas sin partido incluidas).</summary>
    public static Dictionary<int, ProbableStart> Project(League league, Team team, int fromJornada, IReadOnlyCollection<int> startJornadas, SeasonStats? stats = null)
    {
        var result = new Dictionary<int, ProbableStart>();
        // With no start days there is no last day to project to, so an empty result is returned.
        if (startJornadas.Count == 0) return result;
        var starts = startJornadas.ToHashSet();
        int last = starts.Max();

        var fatigue = new Dictionary<int, double>();
        foreach (var p in league.ActiveRoster(team.Id)) if (p.IsPitcher) fatigue[p.Id] = p.Fatigue;
        double Load(Player p) => fatigue.TryGetValue(p.Id, out var f) ? f : p.Fatigue;

        int rotationIndex = team.RotationIndex;
        // Al vencer la lesión de un lanzador cambia el personal disponible desde esa jornada.
        var injured = new HashSet<int>();
        foreach (var p in league.ActiveRoster(team.Id)) if (p.IsPitcher && p.InjuredJornadas > 0) injured.Add(p.InjuredJornadas);
        Sim.Staff? chart = null;

        for (int j = fromJornada; j <= last; j++)
        {
            int d = j - fromJornada;
            // The offset d counts days from fromJornada, matching InjuredJornadas as days
            // remaining, so the chart is rebuilt on the day an injury ends.
            if (injured.Contains(d)) chart = null;   // cambio real: recalcular carta de personal

            if (starts.Contains(j))
            {
                // The filter excludes pitchers still injured d days from now, so the chart
                // reflects availability on that day.
                chart ??= LineupAI.StaffFor(team, league, p => p.InjuredJornadas - d > 0);
                // With no pitchers available, projection stops and later days get no entry.
                if (chart.Rotation.Count + chart.Bullpen.Count == 0) break;
                var (starter, next) = LineupAI.NextStarter(chart, rotationIndex, league, Load);
                rotationIndex = next;
                result[j] = new ProbableStart(j, starter.Id, Load(starter));
                // The starter's projected fatigue grows by the load of an average start, so later
                // picks see the accumulated wear.
                fatigue[starter.Id] = Load(starter) + GameSimulator.StartFatigue(PitchesPerStart(starter.Id, stats));
            }

            // Al cerrar cada jornada, todos los lanzadores con fatiga recuperan.
            var ids = fatigue.Keys.ToList();
            // Recovery runs every day, including days without a game, and fatigue never drops
            // below zero.
            foreach (var id in ids) if (fatigue[id] > 0) fatigue[id] = Math.Max(0, fatigue[id] - GameSimulator.RecoveryOf(league.Player(id)));
        }
        return result;
    }

    /// <summary>Pitcheos promedio de <paramref name="playerId"/> en sus aperturas acumuladas.</summary>
    static int PitchesPerStart(int playerId, SeasonStats? stats)
    {
        if (stats is null) return DefaultPitches;
        int games = 0, pitches = 0;
        foreach (var (key, line) in stats.Pitching)
            if (key.PlayerId == playerId && key.Phase == GamePhase.Regular && line.GS > 0)
            { games += line.GS; pitches += line.Pitches; }
        // Integer division truncates the average, which is then held within 60 to 120; for example
        // 500 pitches over 6 starts gives 83.
        return games == 0 ? DefaultPitches : Math.Clamp(pitches / games, 60, 120);
    }
}

/// <summary>Bateador que viene muy caliente en algún equipo (lo más reciente): señal para la tendencia.</summary>
public readonly record struct HotBatter(int PlayerId, int H, int AB, int HR)
{ public double Avg => AB == 0 ? 0 : (double)H / AB; }
