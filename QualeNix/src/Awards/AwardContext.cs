using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Awards;

/// <summary>
/// La foto de la temporada regular contra la que se ordenan todas las carreras de premios: la
/// línea de cada jugador, su valor en carreras sobre el promedio de la liga y los juegos de su
/// equipo.
/// </summary>
public sealed class AwardContext
{
    public League League { get; private init; } = new();
    public SeasonStats Stats { get; private init; } = new();
    public int Season { get; private init; }
    /// <summary>Carreras creadas por aparición de la liga y su PCL, la vara del valor.</summary>
    public double RunsPerPA { get; private init; }
    public double LeagueEra { get; private init; }

    /// <summary>Valor de cada jugador en carreras sobre el promedio (la fórmula del Salón).</summary>
    public Dictionary<int, double> Values { get; } = new();
    /// <summary>El equipo al que se acredita el valor.</summary>
    public Dictionary<int, int> ValueTeam { get; } = new();
    public Dictionary<int, (BattingLine Line, int TeamId)> Bat { get; } = new();
    public Dictionary<int, (PitchingLine Line, int TeamId)> Pit { get; } = new();

    private Dictionary<int, double> _pct = new();
    private Func<int, int>? _teamGames;
    private readonly Dictionary<int, Spot?> _spots = new();

    public static AwardContext Build(League league, SeasonStats stats, int season,
        IEnumerable<StandingRow> standings, Func<int, int>? teamGames)
    {
        var ctx = new AwardContext
        {
            League = league, Stats = stats, Season = season,
            RunsPerPA = AwardCalculator.LeagueRunsPerPA(stats),
            LeagueEra = AwardCalculator.LeagueEra(stats),
            _teamGames = teamGames,
            _pct = standings.ToDictionary(s => s.Team.Id, s => s.Pct),
        };
        // A player's lines for several teams are summed; the credited team is the one of his
        // last line, as in the leaders of AwardCalculator.
        foreach (var (k, l) in stats.Batting.Where(kv => kv.Key.Phase == GamePhase.Regular))
        {
            var (sum, _) = ctx.Bat.GetValueOrDefault(k.PlayerId, (new BattingLine(), 0));
            sum.Add(l);
            ctx.Bat[k.PlayerId] = (sum, k.TeamId);
        }
        foreach (var (k, l) in stats.Pitching.Where(kv => kv.Key.Phase == GamePhase.Regular))
        {
            var (sum, _) = ctx.Pit.GetValueOrDefault(k.PlayerId, (new PitchingLine(), 0));
            sum.Add(l);
            ctx.Pit[k.PlayerId] = (sum, k.TeamId);
        }
        foreach (var id in ctx.Bat.Keys.Union(ctx.Pit.Keys))
        {
            var bat = ctx.Bat.TryGetValue(id, out var b) ? b : default;
            var pit = ctx.Pit.TryGetValue(id, out var p) ? p : default;
            ctx.Values[id] = HallOfFame.SeasonValue(bat.Line, pit.Line, ctx.RunsPerPA, ctx.LeagueEra);
            // Whoever pitched is credited where he pitched, as his value is his pitching.
            ctx.ValueTeam[id] = pit.Line is { Outs: > 0 } ? pit.TeamId : bat.Line != null ? bat.TeamId : pit.TeamId;
        }
        return ctx;
    }

    /// <summary>Juegos jugados por el equipo; 0 si no se sabe.</summary>
    public int TeamGames(int teamId) => _teamGames?.Invoke(teamId) ?? 0;

    /// <summary>Porcentaje de victorias del equipo en la tabla dada; 0 si no figura.</summary>
    public double TeamPct(int teamId) => _pct.GetValueOrDefault(teamId);

    /// <summary>La plaza del Bate de Plata en que el jugador reúne méritos; null si no defendió ninguna.</summary>
    public Spot? SpotOf(int playerId)
    {
        if (_spots.TryGetValue(playerId, out var s)) return s;
        s = League.Players.TryGetValue(playerId, out var p) ? BateDePlata.SpotOf(Stats, p) : null;
        _spots[playerId] = s;
        return s;
    }

    /// <summary>Abridor: al menos la mitad de sus salidas fueron aperturas.</summary>
    public static bool IsStarter(PitchingLine l) => l.GS > 0 && l.GS * 2 >= l.G;

    /// <summary>Carreras que ahorró un lanzador frente a la PCL de la liga en sus entradas.</summary>
    public static double ReliefValue(PitchingLine l, double leagueEra) => leagueEra * l.IP / 9.0 - l.ER;

    /// <summary>Una diferencia de OPS como texto: ".045".</summary>
    public static string Rate(double gap) => gap.ToString(".000");

    /// <summary>Una diferencia de puntos como texto: "3.4 ptos".</summary>
    public static string Points(double gap) => $"{gap:0.0} ptos";
}
