using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.History;

/// <summary>Consultas del historial de drafts y traspasos: junta lo guardado en la base con lo pendiente del log.</summary>
public static class TransactionHistory
{
    public static List<DraftHistoryRow> DraftHistory(this Career c, int? season = null, int? teamId = null)
    {
        var hist = CareerHistory.HistoryDb(c);
        var drafts = hist?.Drafts(season, teamId) ?? [];

        // Lo recién sorteado aún no está en la base: junta lo del log pendiente.
        foreach (var d in c.History.PendingDrafts)
        {
            // A null filter lets every value through; && binds tighter than ||, so each filter is
            // tested on its own.
            if (season != null && d.Season != season || teamId != null && d.TeamId != teamId) continue;
            // A row already in the database wins over the pending copy with the same season and
            // number.
            if (!drafts.Any(x => x.Season == d.Season && x.Number == d.Number)) drafts.Add(d);
        }

        drafts = drafts.OrderByDescending(d => d.Season).ThenBy(d => d.Number).ToList();

        // Players with no outcome, or with no database, get the tuple's default values.
        var outcomes = hist?.CareerOutcomes(drafts.Select(d => d.PlayerId).ToList()) ?? [];
        var rows = new List<DraftHistoryRow>(drafts.Count);
        foreach (var d in drafts)
        {
            var (reg, playoffs, winPct) = outcomes.GetValueOrDefault(d.PlayerId);
            var p = c.League.Players.GetValueOrDefault(d.PlayerId);
            // A team is shown only for active or Sub-23 players; for anyone else the team string
            // is empty. An id no longer in the league shows as "?".
            int? teamAt = p is { Status: PlayerStatus.Active or PlayerStatus.Cantera } ? p.TeamId : null;
            var team = teamAt is { } t ? c.League.Teams.FirstOrDefault(x => x.Id == t)?.Abbr ?? "?" : "";
            var outcome = p is null ? "Fuera del béisbol"
                : p.Status switch
                {
                    PlayerStatus.Active => $"Roster de {team}",
                    PlayerStatus.Cantera => $"Sub-23 de {team}",
                    PlayerStatus.Retired => p.RetiredSeason is { } rs ? $"Retirado ({rs} SN)" : "Retirado",
                    _ => "Agente libre"
                };
            rows.Add(new DraftHistoryRow(d, reg, playoffs, Math.Round(winPct, 1))
                { Status = p?.Status, CurrentTeamId = teamAt, Outcome = outcome });
        }

        return rows;
    }

    /// <summary>Traspasos guardados y pendientes, filtrados por equipo y temporada, del más reciente al más antiguo.
    /// Los vetos aún pendientes se aplican a lo leído de la base.</summary>
    public static List<TradeRow> TradeHistory(
        this Career c, int? teamId = null, int? season = null, bool includeVetoed = true)
    {
        var trades = CareerHistory.HistoryDb(c)?.Trades(teamId, season, includeVetoed) ?? [];

        var vetoed = c.History.PendingTradeVetoes.ToHashSet();
        // Vetoes not yet saved are applied to the rows read back, so the result is current before
        // Save runs.
        foreach (var t in trades) if (vetoed.Contains(t.Id)) t.Vetoed = true;

        foreach (var t in c.History.PendingTrades)
        {
            if (teamId != null && !t.Involves(teamId.Value)) continue;
            if (season != null && t.Season != season) continue;
            // Pending trades are added only when their id is not already among those loaded.
            if (trades.All(x => x.Id != t.Id)) trades.Add(t);
        }
        // Vetoed rows are filtered again here, because pending trades and pending vetoes skip the
        // database filter.
        if (!includeVetoed) trades.RemoveAll(r => r.Vetoed);

        // Newest first, ordered by id, which assumes ids grow over time.
        return trades.OrderByDescending(r => r.Id).ToList();
    }
}
