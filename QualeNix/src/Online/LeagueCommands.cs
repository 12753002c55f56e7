using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Trade;

namespace QualeNix.Online;

/// <summary>Marca noticias como leídas (todas, o las indicadas).</summary>
public sealed record MarkNewsRead(List<int> NewsIds) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        foreach (var n in c.NewsFor(teamId))
            if (NewsIds.Count == 0 || NewsIds.Contains(n.Id)) n.MarkRead(teamId);
        return CommandResult.Done();
    }
}

/// <summary>Contraoferta a una oferta recibida.</summary>
public sealed record CounterOffer(int OfferId, List<TradePiece> Give, List<TradePiece> Get) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        var err = HumanTrades.Counter(c, teamId, OfferId, Give, Get);
        return err == null ? CommandResult.Done("Contraoferta enviada.") : CommandResult.Fail(err);
    }
}

/// <summary>Retira una oferta propia.</summary>
public sealed record WithdrawOffer(int OfferId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
        => CareerCommand.Of(HumanTrades.Withdraw(c, teamId, OfferId));
}

/// <summary>Veto de un traspaso aceptado.</summary>
public sealed record VetoTrade(int OfferId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        var err = HumanTrades.Veto(c, teamId, OfferId);
        return err == null ? CommandResult.Done("Cambio vetado.") : CommandResult.Fail(err);
    }
}

/// <summary>Avance de la liga: resultado + autoarreglos de planillas (por id).</summary>
public sealed record AdvanceReport(int Games, Dictionary<int, List<string>> Fixed,
    SeasonPhase Phase, int Jornada);

/// <summary>
/// Avance de la liga (jornada/serie/fase) en línea: antes de cada jornada se hacen
/// los autoarreglos de planilla para todos los humanos. Reusa el negocio del Career,
/// sin conocer HTTP.
/// </summary>
public static class LeagueAdvance
{
    /// <summary>
    /// Closes the veto window before any simulation, so a veto can't be placed after the league has
    /// moved on. This runs even when the step simulates no games.
    /// </summary>
    public static AdvanceReport Run(Career c, AdvanceStep step)
    {
        HumanTrades.CloseVetoWindow(c);     // la ventana de veto corre con la liga
        var fixedLines = new Dictionary<int, List<string>>();
        void AutoFixAll()
        {
            // Iterates over a copy of Humans, so the loop doesn't depend on the live collection
            // while AutoFix runs.
            foreach (var id in c.Humans.ToList())
            {
                var lines = c.AutoFix(id);
                // A team is left out of the report only when nothing was changed and no issues
                // remain. A team with leftover issues gets an entry, even an empty one.
                if (lines.Count == 0 && c.IssuesOf(id).Count == 0) continue;   // completa
                if (!fixedLines.TryGetValue(id, out var acc))
                    fixedLines[id] = acc = new List<string>();
                acc.AddRange(lines);
            }
        }

        var games = 0;
        // Human rosters are always auto-fixed right before each matchday is simulated, not once
        // per advance.
        void SimAfterFix()
        {
            AutoFixAll();
            games += c.SimJornada().Count;
        }

        var startPhase = c.State.Phase;
        switch (startPhase)
        {
            case SeasonPhase.Regular:
                // For a phase advance, int.MaxValue is only a bound. The loop ends when the phase
                // changes, so it never actually runs that many matchdays.
                var steps = step switch
                {
                    AdvanceStep.Jornada => 1,
                    AdvanceStep.Serie => c.JornadasLeftInSeries,
                    _ => int.MaxValue,
                };
                for (var i = 0; i < steps && c.State.Phase == startPhase; i++) SimAfterFix();
                break;
            case SeasonPhase.Playoffs:
                // Se simula hasta completar la ronda en juego (serie) o cambiar
                // de fase — con tope de seguridad.
                var round = c.State.Series.Where(s => !s.Done)
                    .Select(s => s.Round).DefaultIfEmpty().Min();
                // At least one matchday is always simulated. The guard stops the loop after 41
                // matchdays even if the round or phase never finishes.
                for (var guard = 0; ; guard++)
                {
                    SimAfterFix();
                    // A Jornada step simulates exactly one matchday. A phase change ends any step.
                    if (step == AdvanceStep.Jornada || c.State.Phase != startPhase || guard >= 40) break;
                    if (step == AdvanceStep.Serie
                        && !c.State.Series.Any(s => s.Round == round && !s.Done)) break;
                }
                break;
            case SeasonPhase.Offseason:
                c.ProcessOffseason();
                break;
            case SeasonPhase.Draft:
                c.DraftSimRest(); c.FinishDraft();
                break;
            case SeasonPhase.Preseason:
                AutoFixAll();      // arreglo final antes de la temporada
                c.StartSeason();
                break;
        }
        return new AdvanceReport(games, fixedLines, c.State.Phase, c.State.Jornada);
    }

    /// <summary>Si el avance pedido se rechaza en línea y por qué (null = procede):
    /// «serie» siempre; «fase» en playoffs, o en temporada regular mientras quede más
    /// de una jornada.</summary>
    public static string? Refusal(Career c, AdvanceStep step) => step switch
    {
        AdvanceStep.Serie => "En línea se avanza una jornada a la vez: usa «Avanzar jornada».",
        AdvanceStep.Fase => c.State.Phase switch
        {
            SeasonPhase.Regular => c.RegularJornadasLeft > 1
                ? "En línea se avanza una jornada a la vez: usa «Avanzar jornada»."
                : null,
            SeasonPhase.Playoffs => "En línea se avanza una jornada a la vez: usa «Avanzar jornada».",
            _ => null,
        },
        _ => null,
    };
}
