namespace QualeNix.Online;

using System.Linq;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Trade;

// =========================================================================
// CareerCommand.Roster.cs — parte del split de CareerCommand por dominios.
// =========================================================================

/// <summary>Fija la alineación del equipo humano.</summary>
public sealed record SetLineup(List<LineupSlot> Slots) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
        => Of(c.SetLineup(Slots));
}

/// <summary>Fija las rotaciones de SP y la posición de cerrador del equipo humano.</summary>
public sealed record SetRotation(List<int> Rotation, int? Closer) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
        => Of(c.SetRotation(Rotation, Closer));
}

/// <summary>Sube un jugador desde Triple‑A al roster de 25.</summary>
public sealed record Promote(int PlayerId) : CareerCommand
{
    /// <summary>
    /// Unknown player IDs fail here with a message, so Promote only ever receives an ID present in
    /// the league.
    /// </summary>
    protected override CommandResult Run(Career c, int teamId)
        => c.League.Players.ContainsKey(PlayerId) ? Of(c.Promote(PlayerId))
           : CommandResult.Fail("El jugador no existe.");
}

/// <summary>Baja un jugador del roster de 25 a Triple‑A.</summary>
public sealed record SendDown(int PlayerId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
        => c.League.Players.ContainsKey(PlayerId) ? Of(c.SendDown(PlayerId))
           : CommandResult.Fail("El jugador no existe.");
}

/// <summary>Ficha a un agente libre.</summary>
public sealed record Sign(int PlayerId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
        => c.League.Players.ContainsKey(PlayerId) ? Of(c.SignFreeAgent(PlayerId))
           : CommandResult.Fail("El jugador no existe.");
}

/// <summary>Rescinde un contrato al instante (coste de baja).</summary>
public sealed record Release(int PlayerId) : CareerCommand
{
    /// <summary>
    /// Same existence check as the other roster commands; any release cost is left to
    /// Career.Release.
    /// </summary>
    protected override CommandResult Run(Career c, int teamId)
        => c.League.Players.ContainsKey(PlayerId) ? Of(c.Release(PlayerId))
           : CommandResult.Fail("El jugador no existe.");
}

/// <summary>Propone un cambio a un equipo rival (aceptación según su estrategia).</summary>
public sealed record ProposeTradeToAi(int RivalId, List<TradePiece> Give, List<TradePiece> Get)
    : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        // Rejects both an unknown rival and the caller's own team, so a franchise can never
        // propose a trade to itself.
        if (c.League.Teams.All(t => t.Id != RivalId) || RivalId == teamId)
            return CommandResult.Fail("Ese equipo no existe.");
        // Offers to another human franchise are only queued for that team to answer; the null
        // message from Propose means the offer was sent.
        if (c.IsHuman(RivalId))                                  // oferta a franquicia humana
        {
            string? msg = HumanTrades.Propose(c, teamId, RivalId, Give, Get);
            return msg is null ? CommandResult.Done("Oferta enviada.") : CommandResult.Fail(msg);
        }
        // Validation runs before ProposeTrade so a malformed package fails with its first error
        // and never reaches the rival's evaluation.
        var check = Trades.Check(c, teamId, RivalId, Give, Get);
        if (!check.Ok) return CommandResult.Fail(check.Errors[0]);
        // For computer rivals the decision is immediate; on refusal the evaluation phrase is shown
        // to the player as the reason.
        var (ok, eval, _) = c.ProposeTrade(RivalId, Give, Get);
        return ok ? CommandResult.Done("Cambio aceptado.")
                  : CommandResult.Fail(eval.Phrase);
    }
}
