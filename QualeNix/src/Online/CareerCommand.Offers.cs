/*
 * Handles a team's commands about offers it has received and about its draft list. Each offer
 * command first finds the offer among those addressed to the calling team. Offers that
 * HumanTrades.IsHumanOffer flags are answered through HumanTrades.Respond, and all others through
 * Career's own accept or reject.
 */
namespace QualeNix.Online;

using System.Linq;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Trade;

// =========================================================================
// CareerCommand.Offers.cs — parte del split de CareerCommand por dominios.
// =========================================================================

/// <summary>Acepta una oferta recibida por el equipo humano.</summary>
public sealed record AcceptOffer(int OfferId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        // Matching on both Id and ToTeamId stops a team from acting on another team's offer, and
        // an unknown id fails with the same message.
        var o = c.State.Trades.Offers.FirstOrDefault(x => x.Id == OfferId && x.ToTeamId == teamId);
        if (o is null) return CommandResult.Fail("La oferta no es para ti.");
        return HumanTrades.IsHumanOffer(c, o)
            ? Of(HumanTrades.Respond(c, teamId, OfferId, accept: true))
            : Of(c.AcceptOffer(OfferId));
    }
}

/// <summary>Rechaza una oferta recibida.</summary>
public sealed record RejectOffer(int OfferId) : CareerCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        var o = c.State.Trades.Offers.FirstOrDefault(x => x.Id == OfferId && x.ToTeamId == teamId);
        if (o is null) return CommandResult.Fail("La oferta no es para ti.");
        if (HumanTrades.IsHumanOffer(c, o))
            return Of(HumanTrades.Respond(c, teamId, OfferId, accept: false));
        // The result of this call is not wrapped, so the command reports Done with no message.
        c.RejectOffer(OfferId);
        return CommandResult.Done(null);
    }
}

/// <summary>Ordena la lista de interés en el draft (IDs de prospecto).</summary>
public sealed record SetDraftPrefs(List<int> ProspectIds) : CareerCommand
{
    /// <summary>
    /// No check is made here; the team id and list go to Career.SetDraftPrefs as given.
    /// </summary>
    protected override CommandResult Run(Career c, int teamId)
        => Of(c.SetDraftPrefs(teamId, ProspectIds));
}
