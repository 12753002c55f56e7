using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>La figura de un juego aparece en su nota: la línea más determinante.</summary>
public sealed record Figura(int PlayerId, int TeamId, bool IsPitcher, Position Position, string Line, double Score);

/// <summary>Selección y formato de la figura del juego, desde la caja. El desenlace no decide; sí el
/// desempate: a igual influencia, gana el del equipo ganador.</summary>
public static class GameFigura
{
    // Un bateador pesa su producción; un lanzador, los outs y los ponches (menos las carreras).
    public static double BatterScore(BattingLine l) => 2 * l.H + (l.TB - l.H) + 1.5 * l.RBI + l.HR + l.R;
    /// <summary>
    /// A pitcher scores half a point per out and one per strikeout, losing two per run; for example
    /// 21 outs, 9 K, 2 R gives 10.5 + 9 - 4 = 15.5.
    /// </summary>
    public static double PitcherScore(PitchingLine l) => 0.5 * l.Outs + l.SO - 2 * l.R;

    public static Figura? Pick(GameResult r)
    {
        // A tie leaves winner null, so no box counts as won and the tie-break falls through to the
        // lowest player id.
        var winner = r.Home.Runs != r.Away.Runs ? (r.Home.Runs > r.Away.Runs ? r.Home.TeamId : r.Away.TeamId) : (int?)null;
        Figura? best = null; bool bestWon = false;
        foreach (var box in new[] { r.Away, r.Home })
        {
            bool won = box.TeamId == winner;
            // Un mismo jugador puede aparecer varias veces en la caja: se suman sus líneas.
            var batters = new Dictionary<int, (BattingLine L, Position Pos)>();
            foreach (var x in box.Batters)
            {
                // The position kept is the one from the player's first appearance in the box.
                if (!batters.TryGetValue(x.PlayerId, out var a)) batters[x.PlayerId] = a = (new BattingLine(), x.Position);
                a.L.Add(x.Line);
            }
            foreach (var (pid, (line, pos)) in batters) Consider(new Figura(pid, box.TeamId, false, pos, BatLine(line), BatterScore(line)), won, ref best, ref bestWon);
            foreach (var p in box.Pitchers)
                Consider(new Figura(p.PlayerId, box.TeamId, true, Position.P, PitLine(p.Line), PitcherScore(p.Line)), won, ref best, ref bestWon);
        }
        return best;
    }

    /// <summary>"1-4, 2 CI, 2B": hits-turnos, impulsadas, jonrón/triples/dobles (o carreras anotadas).</summary>
    public static string BatLine(BattingLine l)
    {
        var s = $"{l.H}-{l.AB}";
        if (l.RBI > 0) s += $", {l.RBI} CI";
        // Only one extra-base mention is shown: home runs win over triples, triples over doubles.
        if (l.HR > 0) s += $", {l.HR} HR";
        else if (l.D3 > 0) s += ", " + (l.D3 > 1 ? l.D3 + " " : "") + "3B";
        else if (l.D2 > 0) s += ", " + (l.D2 > 1 ? l.D2 + " " : "") + "2B";
        else if (l.RBI == 0 && l.R > 0) s += $", {l.R} CA";
        return s;
    }

    /// <summary>"7 EL, 9 K, 2 CL".</summary>
    public static string PitLine(PitchingLine l) => $"{l.IPDisplay} EL, {l.SO} K, {l.R} CL";

    // El desenlace no decide; sí el desempate: a igual influencia, gana el del equipo ganador, y entre
    // iguales el de menor id (determinista).
    static void Consider(Figura f, bool won, ref Figura? best, ref bool bestWon)
    {
        // Ties on score prefer the winning team's player, then the lower id, so the pick does not
        // depend on iteration order.
        if (best is null || f.Score > best.Score || (f.Score == best.Score && ((won && !bestWon) || (won == bestWon && f.PlayerId < best.PlayerId))))
        {
            best = f; bestWon = won;
        }
    }
}
