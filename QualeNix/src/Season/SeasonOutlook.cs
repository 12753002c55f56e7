using System.Globalization;
using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>
/// La mirada de un equipo a su temporada de 90 juegos. JUEGOS ATRÁS, no decimales:
/// 0,5 es medio juego. Pitágoras con exponente 1,83.
/// </summary>
public sealed class SeasonOutlook
{
    /// <summary>Exponente de Pitágoras.</summary>
    public const double PythagExponent = 1.83;

    /// <summary>Tantos equipos de cada zona juegan postemporada.</summary>
    public const int PlayoffSpots = 4;

    /// <summary>Partidos fantasma a .500 que se suman al ritmo y a la anotación para encoger las muestras chicas.</summary>
    public const int Phantom = 10;

    public int TeamId { get; init; }
    public int W { get; init; }
    public int L { get; init; }
    public int RS { get; init; }
    public int RA { get; init; }
    /// <summary>Partidos que le faltan.</summary>
    public int Left { get; init; }
    /// <summary>Posición en su zona.</summary>
    public int Rank { get; init; }
    /// <summary>El ritmo: el cierre proyectado desde su récord.</summary>
    public (int W, int L) Ritmo { get; init; }
    /// <summary>Su win% de Pitágoras, con los partidos fantasma a la anotación media de la liga.</summary>
    public double Pythag { get; init; }
    public (int W, int L) Esperado { get; init; }

    /// <summary>Está hoy dentro del corte de su zona.</summary>
    public bool InSpot { get; init; }

    /// <summary>El cuarto de la zona: el último del corte.</summary>
    public StandingRow? Fourth { get; init; }
    /// <summary>El quinto — el primero afuera del corte.</summary>
    public StandingRow? Fifth { get; init; }
    /// <summary>El 4º a su propio ritmo.</summary>
    public (int W, int L) FourthRitmo { get; init; }
    /// <summary>Distancia al corte, en juegos: &gt;0, por encima del 5º; &lt;0, debajo del 4º.</summary>
    public double VsCut { get; init; }
    /// <summary>Número mágico contra el corte.</summary>
    public int Magic { get; init; }
    public bool Clinched { get; init; }
    /// <summary>Ya hay tantos equipos de la zona por encima de su máximo posible como puestos.</summary>
    public bool Eliminated { get; init; }
    /// <summary>Win% medio de los rivales que le quedan en la temporada regular.</summary>
    public double RivalPct { get; init; }
    public int RivalGames { get; init; }

    public static SeasonOutlook Compute(IReadOnlyList<ScheduledGame> schedule,
                                        IReadOnlyList<StandingRow> standings, int teamId)
    {
        // Throws when teamId is not in the standings; the caller must pass a team that has a row.
        var me = standings.First(r => r.Team.Id == teamId);
        var zone = standings.Where(r => r.Team.Zone == me.Team.Zone)
                            .OrderBy(r => r.Rank).ToList();
        // A 90-game season; clamped at zero so a team with extra games never gets a negative
        // remainder.
        var left = Math.Max(0, 90 - me.W - me.L);
        var ritmo = Pace(me.W, me.L);

        // Anotación media por juego de la liga, para los partidos fantasma.
        var lgRs = 0; var lgPj = 0;
        foreach (var r in standings) { lgRs += r.RS; lgPj += r.W + r.L; }
        // With no games played in the league the mean is zero, so the phantom games add no runs
        // and Pythagorean falls back to .500 on 0-0.
        double mediaEq = lgPj == 0 ? 0 : (double)lgRs / lgPj;
        // The ten phantom games add the league mean runs per game to both sides, which pulls a
        // small sample toward .500. At 4.5 runs per game, 20-10 becomes 65-55.
        var p = Pythagorean(me.RS + Phantom * mediaEq, me.RA + Phantom * mediaEq);
        // Only the remaining games are projected at the Pythagorean rate; wins already banked stay
        // as they are.
        var esperadoW = me.W + (int)Math.Round(p * left, MidpointRounding.AwayFromZero);

        var fourth = zone.Count >= 4 ? zone[3] : null;
        var fifth = zone.Count > 4 ? zone[4] : null;
        var inSpot = me.Rank <= PlayoffSpots;
        double vsCut = 0;
        // Ahead, the distance is measured against the fifth team; behind, against the fourth. With
        // no such team it stays 0.
        if (inSpot && fifth != null)
            vsCut = (me.W - fifth.W + (fifth.L - me.L)) / 2.0;
        else if (!inSpot && fourth != null)
            vsCut = -((fourth.W - me.W + (me.L - fourth.L)) / 2.0);

        // Quiénes todavía pueden alcanzarlo y quiénes ya lo dejaron atrás para siempre.
        int canReach = 0, passed = 0;
        foreach (var r in zone)
        {
            if (r.Team.Id == teamId) continue;
            var rLeft = Math.Max(0, 90 - r.W - r.L);
            // A rival counts as able to reach unless its maximum possible wins falls strictly
            // below my current wins, so a tie still counts.
            if (!(r.W + rLeft < me.W)) canReach++;
            // Passed means the rival already has more wins than my maximum possible.
            if (r.W > me.W + left) passed++;
        }
        // Fewer than four rivals able to reach me means a spot is secured; the guard keeps a 0-0
        // team from clinching while everyone is still tied.
        var clinched = canReach < PlayoffSpots && me.W + me.L > 0;
        var eliminated = passed >= PlayoffSpots;

        int magic;
        if (inSpot)
        {
            // Measured against the fewest losses among teams outside the cut; with nobody outside,
            // 90 stands in and the magic number goes negative before the clamp.
            var minL = zone.Where(r => r.Rank > PlayoffSpots).Select(r => r.L).DefaultIfEmpty(90).Min();
            // 91 is the season length plus one, the usual magic number form: 60 wins against a
            // trailer with 25 losses gives 6.
            magic = 91 - me.W - minL;
        }
        else magic = fourth == null ? 0 : 91 - me.W - fourth.L;
        // Clinched overrides the arithmetic, and Max(0, ...) below clamps any negative result.
        if (clinched) magic = 0;

        // Fuerza del calendario restante: win% de cada rival pendiente.
        var pct = standings.ToDictionary(r => r.Team.Id, r => r.W + r.L == 0 ? 0.5 : r.Pct);
        double rivalSum = 0;
        int rivalGames = 0;
        foreach (var g in schedule)
        {
            if (g.Played || g.Phase != GamePhase.Regular || !g.Involves(teamId)) continue;
            // Throws if the opponent has no standings row.
            rivalSum += pct[g.HomeId == teamId ? g.AwayId : g.HomeId];
            rivalGames++;
        }

        return new SeasonOutlook {
            TeamId = teamId, W = me.W, L = me.L, RS = me.RS, RA = me.RA, Left = left,
            Rank = me.Rank, Ritmo = ritmo, Pythag = p, Esperado = (esperadoW, 90 - esperadoW),
            InSpot = inSpot, Fourth = fourth, Fifth = fifth,
            FourthRitmo = fourth == null ? (0, 0) : Pace(fourth.W, fourth.L),
            VsCut = vsCut,
            Magic = Math.Max(0, magic),
            Clinched = clinched,
            Eliminated = eliminated && !clinched,
            RivalPct = rivalGames == 0 ? 0 : rivalSum / rivalGames,
            RivalGames = rivalGames
        };
    }

    /// <summary>El cierre a ritmo: los partidos que faltan se ganan al win% del récord con los fantasma a .500.</summary>
    public static (int W, int L) Pace(int w, int l)
    {
        var left = Math.Max(0, 90 - w - l);
        // Five phantom wins out of ten phantom games put .500 into the rate. At 6-0 that gives
        // 11/16 instead of 1.000.
        var pw = (w + 5.0) / (w + l + Phantom);
        var realW = w + (int)Math.Round(left * pw, MidpointRounding.AwayFromZero);
        return (realW, 90 - realW);
    }

    /// <summary>Pitágoras con el exponente de béisbol (1.83).</summary>
    public static double Pythagorean(int rs, int ra) => Pythagorean((double)rs, (double)ra);
    /// <summary>
    /// A 0-0 run total returns .500 and avoids 0/0.
    /// </summary>
    public static double Pythagorean(double rs, double ra) => rs + ra == 0 ? .5
        : Math.Pow(rs, PythagExponent) / (Math.Pow(rs, PythagExponent) + Math.Pow(ra, PythagExponent));

    /// <summary>Record JUGADO entre dos equipos (temporada regular).</summary>
    public static (int W, int L) HeadToHead(IEnumerable<ScheduledGame> schedule, int a, int b)
    {
        int w = 0, l = 0;
        foreach (var g in schedule)
            if (g.Played && g.Phase == GamePhase.Regular && g.Involves(a) && g.Involves(b))
            {
                // Any played game between the two that a did not win counts as a loss for a, so a
                // null winner also adds a loss.
                if (g.WinnerId == a) w++; else l++;
            }
        return (w, l);
    }

    /// <summary>
    /// El bateador caliente: el mejor promedio (H/AB) entre los activos del equipo con
    /// al menos <paramref name="minAb"/> turnos. Si nadie llega al mínimo, el mejor
    /// entre los que tienen algún hit. Empates por hits, jonrones e Id.
    /// </summary>
    public static HotBatter? Hot(League league, IEnumerable<GameResult> results, int teamId, int minAb = 8)
    {
        var line = new Dictionary<int, (int H, int AB, int HR)>();
        foreach (var res in results)
        {
            // The home side is checked first; a game between the team and itself would only count
            // the home box.
            var side = res.Home.TeamId == teamId ? res.Home : res.Away.TeamId == teamId ? res.Away : null;
            if (side == null) continue;
            foreach (var b in side.Batters)
            {
                line.TryGetValue(b.PlayerId, out var prev);
                line[b.PlayerId] = (prev.H + b.Line.H, prev.AB + b.Line.AB, prev.HR + b.Line.HR);
            }
        }
        HotBatter? best = null;
        // Primero con el mínimo de turnos; si nadie lo alcanzó, sin él.
        foreach (var gated in new[] { true, false })
        {
            foreach (var (id, l) in line)
            {
                // The player must be in the league, still be on this team and be active, so traded
                // or released players do not count.
                if (!(league.Players.TryGetValue(id, out var pl) && pl.TeamId == teamId) || pl.Status != PlayerStatus.Active) continue;
                // The gated pass needs the minimum at-bats; the fallback pass only drops hitless
                // batters, which also keeps AB zero out of Avg.
                if (gated ? l.AB < minAb : l.H == 0) continue;
                var h = new HotBatter(id, l.H, l.AB, l.HR);
                if (best == null || h.Avg > best.Value.Avg || h.Avg == best.Value.Avg && (h.H > best.Value.H
                    || h.H == best.Value.H && (h.HR > best.Value.HR || h.HR == best.Value.HR && h.PlayerId < best.Value.PlayerId)))
                    best = h;
            }
            // If the gated pass found someone, the fallback never runs.
            if (best != null) break;
        }
        return best;
    }

    /// <summary>El lesionado principal del roster activo: el de mayor global; el empate lo gana el Id menor.</summary>
    public static (Player player, int left)? MainInjury(League league, int teamId)
    {
        Player? best = null;
        foreach (var p in league.ActiveRoster(teamId))
            if (p.IsInjured && (best == null || p.Overall > best.Overall
                                || (p.Overall == best.Overall && p.Id < best.Id)))
                best = p;
        return best == null ? null : (best, best.InjuredJornadas);
    }

    /// <summary>Juegos con el medio juego como ½ y el signo delante.</summary>
    public static string FormatGames(double v)
    {
        var a = Math.Abs(v); int f = (int)Math.Floor(a);
        // Any fraction of .25 or more shows as a half; 0.5 becomes "½" with no leading zero and
        // 2.5 becomes "2½".
        var half = a - f >= 0.25 ? f == 0 ? "½" : $"{f}½" : f.ToString();
        return $"{(v > 0 ? "+" : v < 0 ? "−" : "")}{half}";
    }

    /// <summary>
    /// Values of 1 and above print as "1.000"; below that the format drops the leading zero, as in
    /// ".625".
    /// </summary>
    public static string FormatPct(double v) => v >= 1 ? "1.000"
        : v.ToString(".000", CultureInfo.InvariantCulture);
}
