using QualeNix.Models;

namespace QualeNix.Awards;

/// <summary>
/// Cómo se ordena cada carrera: el Más Valioso por valor en carreras, el Mejor Lanzador por valor
/// más 0.8 por victoria entre los abridores, el Novato por valor en su primera Serie, el Relevista
/// por carreras salvadas más salvamentos y cada Bate de Plata por OPS entre los calificados de su
/// plaza.
/// </summary>
public static class AwardScoring
{
    /// <summary>Peso de cada victoria en la carrera del Mejor Lanzador.</summary>
    public const double WinWeight = 0.8;

    /// <summary>Las carreras en su orden de presentación.</summary>
    public static readonly RaceKind[] Races =
    [
        RaceKind.Mvp, RaceKind.Pitcher, RaceKind.Rookie, RaceKind.Reliever,
        RaceKind.BateC, RaceKind.Bate1B, RaceKind.Bate2B, RaceKind.Bate3B, RaceKind.BateSS, RaceKind.BateOF, RaceKind.BateDH,
    ];

    /// <summary>Cuántos ganan la carrera: tres jardineros; uno en las demás.</summary>
    public static int Winners(RaceKind k) => (int)k >= 4 ? BateDePlata.Winners(BateDePlata.SpotOf(k)) : 1;

    /// <summary>Los elegibles de la carrera, del mejor al peor (criterio y desempate).</summary>
    public static List<AwardCandidate> Rank(RaceKind k, AwardContext ctx)
    {
        var list = new List<AwardCandidate>();
        switch (k)
        {
            case RaceKind.Mvp:
                foreach (var (id, v) in ctx.Values)
                    if (ctx.League.Players.ContainsKey(id)) list.Add(Major(ctx, id, v, ctx.TeamPct(ctx.ValueTeam[id])));
                break;
            case RaceKind.Rookie:
                foreach (var (id, v) in ctx.Values)
                    if (ctx.League.Players.TryGetValue(id, out var p) && p.DebutSeason == ctx.Season)
                        list.Add(Major(ctx, id, v, ctx.TeamPct(ctx.ValueTeam[id])));
                break;
            case RaceKind.Pitcher:
                foreach (var (id, (l, _)) in ctx.Pit)
                    if (ctx.League.Players.ContainsKey(id) && l.Outs > 0 && AwardContext.IsStarter(l))
                        list.Add(Major(ctx, id, ctx.Values[id] + WinWeight * l.W, l.IP));
                break;
            case RaceKind.Reliever:
                foreach (var (id, (l, _)) in ctx.Pit)
                    if (ctx.League.Players.ContainsKey(id) && l.Outs > 0 && !AwardContext.IsStarter(l))
                        list.Add(Major(ctx, id, AwardContext.ReliefValue(l, ctx.LeagueEra) + l.SV, l.IP));
                break;
            default:
                var spot = BateDePlata.SpotOf(k);
                foreach (var (id, (l, team)) in ctx.Bat)
                {
                    if (!ctx.League.Players.TryGetValue(id, out var p) || p.IsPitcher || ctx.SpotOf(id) != spot) continue;
                    // The same minimum as the batting title, on the games his team has played.
                    if (l.PA == 0 || l.PA < AwardCalculator.QualPAPerGame * ctx.TeamGames(team)) continue;
                    list.Add(new AwardCandidate
                    {
                        PlayerId = id, TeamId = team, Score = l.Ops, Tie = l.PA,
                        ScoreText = $"{l.Ops:0.000} OPS",
                        Line = $"{l.Ops:0.000} OPS, {l.Avg:.000}/{l.Obp:.000}/{l.Slg:.000}, {l.HR} HR",
                        Pace = Pace(ctx, team) is { } f ? $"{l.Ops:0.000} OPS · ritmo de {Math.Round(l.HR * f)} HR" : $"{l.Ops:0.000} OPS",
                    });
                }
                break;
        }
        return list.OrderByDescending(c => c.Score).ThenByDescending(c => c.Tie).ThenBy(c => c.PlayerId).ToList();
    }

    /// <summary>Un candidato de los premios mayores: el valor como puntos y la línea de su temporada.</summary>
    private static AwardCandidate Major(AwardContext ctx, int id, double score, double tie)
    {
        int team = ctx.ValueTeam[id];
        return new AwardCandidate
        {
            PlayerId = id, TeamId = team, Score = score, Tie = tie,
            ScoreText = AwardContext.Points(score),
            Line = AwardCalculator.Describe(ctx.Stats, ctx.League, id),
            Pace = Pace(ctx, team) is { } f ? PaceText(ctx, id, f) : "",
        };
    }

    /// <summary>El factor que lleva lo hecho a una temporada completa; null si no se sabe cuánto jugó su equipo.</summary>
    private static double? Pace(AwardContext ctx, int teamId)
    {
        int games = ctx.TeamGames(teamId);
        return games > 0 ? AwardCalculator.TeamGames / (double)Math.Min(games, AwardCalculator.TeamGames) : null;
    }

    /// <summary>El ritmo de cierre: victorias y ponches del abridor, salvamentos del relevista, jonrones e impulsadas del bateador.</summary>
    private static string PaceText(AwardContext ctx, int id, double f)
    {
        // Whoever pitched outs, or only pitched, is paced by his pitching.
        if (ctx.Pit.TryGetValue(id, out var pit) && (pit.Line.Outs > 0 || !ctx.Bat.ContainsKey(id)))
            return AwardContext.IsStarter(pit.Line)
                ? $"ritmo de {Math.Round(pit.Line.W * f)} G y {Math.Round(pit.Line.SO * f)} K"
                : $"ritmo de {Math.Round(pit.Line.SV * f)} SV";
        var bat = ctx.Bat[id].Line;
        return $"ritmo de {Math.Round(bat.HR * f)} HR y {Math.Round(bat.RBI * f)} CI";
    }
}
