using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Schedule;

/// <summary>
/// Calendario de la serie regular: todos contra todos a doble vuelta, en series de tres juegos
/// con un mismo anfitrión. Con 16 equipos son 30 series, 90 jornadas (1..90) y 8 juegos por
/// jornada; la vuelta repite la ida con los locales cambiados.
/// </summary>
public static class ScheduleBuilder
{
    public const int GamesPerSeries = 3;

    public static List<ScheduledGame> Build(List<Team> teams, Rng rng, ref int nextId)
    {
        // Sorting before shuffling makes the schedule depend only on the rng state and not on the
        // order of the team list.
        var ids = teams.Select(t => t.Id).OrderBy(x => x).ToList();
        rng.Shuffle(ids);
        // With an odd count, -1 is the bye slot and its pairings are dropped.
        if (ids.Count % 2 == 1) ids.Add(-1);
        int n = ids.Count, half = n - 1;

        // Circle method: the first id stays put while the last moves to position 1, so every pair
        // meets exactly once in n - 1 rounds.
        var ida = new List<(int Round, int Home, int Away)>();
        for (int r = 0; r < half; r++)
        {
            for (int i = 0; i < n / 2; i++)
            {
                int a = ids[i], b = ids[n - 1 - i];
                if (a < 0 || b < 0) continue;
                bool home = i == 0 ? r % 2 == 1 : (r + i) % 2 == 1;
                ida.Add((r, home ? b : a, home ? a : b));
            }
            int last = ids[n - 1]; ids.RemoveAt(n - 1); ids.Insert(1, last);
        }

        var series = ida.Concat(ida.Select(s => (Round: s.Round + half, Home: s.Away, Away: s.Home)))
            .OrderBy(s => s.Round).ToList();
        var games = new List<ScheduledGame>(series.Count * GamesPerSeries);
        // Each round of series fills three consecutive jornadas; ids follow the day order.
        foreach (var day in series.SelectMany(s => Enumerable.Range(1, GamesPerSeries)
                     .Select(k => (Jornada: s.Round * GamesPerSeries + k, s.Home, s.Away)))
                     .OrderBy(x => x.Jornada))
            games.Add(new ScheduledGame
            {
                Id = nextId++, Jornada = day.Jornada, HomeId = day.Home, AwayId = day.Away, Phase = GamePhase.Regular,
            });
        return games;
    }
}
