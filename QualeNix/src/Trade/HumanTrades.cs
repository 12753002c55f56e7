using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Trade;

/// <summary>
/// Cambios entre propietarios humanos: ofertas, respuestas, contraofertas y el veto del
/// comisionado. Las piezas de un cambio que aún puede vetarse quedan bloqueadas hasta que el
/// avance cierra la ventana: no se pueden poner en ningún otro cambio.
/// </summary>
public static class HumanTrades
{
    /// <summary>
    /// A piece is locked while any vetoable trade holds a piece with the same Key, on either side.
    /// </summary>
    public static bool Locked(Career c, TradePiece x)
        => c.State.Trades.Vetoable.Any(v => v.Give.Concat(v.Get).Any(y => y.Key == x.Key));

    /// <summary>Oferta entre dos equipos humanos.</summary>
    public static bool IsHumanOffer(Career c, TradeOffer o) => c.IsHuman(o.FromTeamId) && c.IsHuman(o.ToTeamId);

    private static string Name(Career c, int team) => c.League.Team(team).Province;

    /// <summary>Oferta entre esos dos equipos, en cualquier sentido.</summary>
    private static bool IsPair(TradeOffer o, int a, int b)
        => (o.FromTeamId == a && o.ToTeamId == b) || (o.FromTeamId == b && o.ToTeamId == a);

    /// <summary>
    /// El primero gana: una respuesta tardía (ya aceptada, retirada o caducada) se queda en nada.
    /// </summary>
    private static TradeOffer? Open(Career c, int offerId)
        => c.State.Trades.Offers.FirstOrDefault(o => o.Id == offerId && o.Status == OfferStatus.Nueva && IsHumanOffer(c, o));

    /// <summary>
    /// Manda tu oferta al otro propietario humano. Una pendiente por pareja: la anterior, si
    /// seguía viva, se cierra como caducada.
    /// </summary>
    public static string? Propose(Career c, int from, int to, List<TradePiece> give, List<TradePiece> get)
    {
        if (from == to || !c.IsHuman(from) || !c.IsHuman(to)) return "Las ofertas entre GMs son entre dos equipos humanos.";
        if (give.Count == 0 || get.Count == 0) return "Arma la oferta: elige qué ofreces y qué pides.";
        TradeCheck check = Trades.Check(c, from, to, give, get);
        if (!check.Ok) return check.Errors[0];
        // Earlier new offers between the pair expire in either direction, so only the latest stays
        // pending.
        foreach (TradeOffer o in c.State.Trades.Offers.Where(o => o.Status == OfferStatus.Nueva && IsPair(o, from, to)))
            o.Status = OfferStatus.Caducada;
        TradeOffer offer = new()
        {
            Id = c.State.Trades.NextOfferId++, FromTeamId = from, ToTeamId = to,
            Give = give.ToList(), Get = get.ToList(), Jornada = c.State.Jornada, Phase = c.State.Phase,
            Status = OfferStatus.Nueva,
        };
        // Newest first; the list is trimmed to 60 entries, so the oldest offers are dropped.
        c.State.Trades.Offers.Insert(0, offer);
        if (c.State.Trades.Offers.Count > 60) c.State.Trades.Offers.RemoveRange(60, c.State.Trades.Offers.Count - 60);
        c.AddNews($"Oferta de {Name(c, from)}",
            $"{Name(c, from)} te ofrece {Trades.Describe(c, give)} por {Trades.Describe(c, get)}. "
            + "Ábrela en Cambios para aceptarla, rechazarla o contraofertar.", "CAMBIOS", teamId: to);
        return null;
    }

    /// <summary>
    /// Responde a una oferta recibida. Al aceptar se ejecuta el cambio y la oferta queda
    /// aceptada; si el comisionado no es parte, el cambio se puede vetar hasta el próximo
    /// avance y se guarda la moral que perdió cada jugador.
    /// </summary>
    public static string? Respond(Career c, int team, int offerId, bool accept)
    {
        TradeOffer? offer = Open(c, offerId);
        if (offer is null || offer.ToTeamId != team) return "La oferta ya no está disponible.";
        if (!accept)
        {
            offer.Status = OfferStatus.Rechazada;
            c.AddNews($"{Name(c, team)} rechaza tu oferta",
                $"{Name(c, team)} no aceptó {Trades.Describe(c, offer.Give)} por {Trades.Describe(c, offer.Get)}.",
                "CAMBIOS", teamId: offer.FromTeamId);
            return null;
        }
        // The trade is checked again on accept, because rosters may have changed since the offer;
        // if it is no longer valid the offer expires.
        TradeCheck check = Trades.Check(c, offer.FromTeamId, offer.ToTeamId, offer.Give, offer.Get);
        if (!check.Ok) { offer.Status = OfferStatus.Caducada; return check.Errors[0]; }
        string summary = $"{Name(c, offer.FromTeamId)} envía {Trades.Describe(c, offer.Give)} a {Name(c, offer.ToTeamId)} " +
            $"por {Trades.Describe(c, offer.Get)}.";
        // Morale is read before Execute so the loss caused by the trade can be measured and given
        // back on a veto.
        Dictionary<int, double> before = MoraleOf(c, offer.FromTeamId, offer.ToTeamId);
        Trades.Execute(c, offer.FromTeamId, offer.ToTeamId, offer.Give, offer.Get);
        // This assumes Execute has just taken a trade id by incrementing NextTradeId.
        int tradeId = c.State.Trades.NextTradeId - 1;
        offer.Status = OfferStatus.Aceptada;
        // When the commissioner is a party there is no veto entry, so the pieces are never locked.
        bool commissioner = c.State.CommissionerTeamId == offer.FromTeamId || c.State.CommissionerTeamId == offer.ToTeamId;
        if (!commissioner)
        {
            Dictionary<int, double> lost = new();
            foreach (var (id, was) in before)
            {
                double drop = was - c.League.Player(id).Morale;
                // Only falls in morale are stored; gains are not undone on a veto.
                if (drop > 0) lost[id] = drop;
            }
            c.State.Trades.Vetoable.Add(new() { OfferId = offer.Id, TradeId = tradeId, FromTeamId = offer.FromTeamId,
                ToTeamId = offer.ToTeamId, Give = offer.Give.ToList(), Get = offer.Get.ToList(), MoraleLost = lost });
        }
        string note = commissioner ? "\n\nAprobado: el comisionado es parte del cambio, no hay veto."
            : "\n\nEl comisionado puede vetarlo hasta el próximo avance; mientras tanto esas piezas no se pueden liberar ni volver a cambiar.";
        foreach (int t in new[] { offer.FromTeamId, offer.ToTeamId })
            c.AddNews($"Cambio: {c.League.Team(offer.FromTeamId).Abbr} y {c.League.Team(offer.ToTeamId).Abbr}",
                summary + note, "CAMBIOS", teamId: t);
        if (!commissioner && c.State.CommissionerTeamId is int boss && c.IsHuman(boss))
            c.AddNews($"Cambio por revisar: {c.League.Team(offer.FromTeamId).Abbr} y {c.League.Team(offer.ToTeamId).Abbr}",
                summary + "\n\nPuedes vetarlo en Cambios hasta el próximo avance: el veto lo deshace.",
                "CAMBIOS", teamId: boss);
        c.InvalidateEnvironment();
        return null;
    }

    /// <summary>
    /// Moral de los jugadores activos y de cantera de esos equipos antes del cambio, para saber
    /// cuánta perdió cada uno.
    /// </summary>
    private static Dictionary<int, double> MoraleOf(Career c, params int[] teams)
        => c.League.Players.Values.Where(p => teams.Contains(p.TeamId) && p.Status is PlayerStatus.Active or PlayerStatus.Cantera)
            .ToDictionary(p => p.Id, p => p.Morale);

    /// <summary>Contraoferta: marca la recibida como contraofertada y manda tu propuesta.</summary>
    public static string? Counter(Career c, int team, int offerId, List<TradePiece> give, List<TradePiece> get)
    {
        TradeOffer? offer = Open(c, offerId);
        if (offer is null || offer.ToTeamId != team) return "La oferta ya no está disponible.";
        // The counter is checked before the received offer is marked, so a rejected counter leaves
        // the received offer open.
        TradeCheck check = Trades.Check(c, team, offer.FromTeamId, give, get);
        if (!check.Ok) return check.Errors[0];
        offer.Status = OfferStatus.Contraofertada;
        // Propose also expires any other new offer between the pair before sending the counter.
        return Propose(c, team, offer.FromTeamId, give, get);
    }

    /// <summary>Retira la tuya.</summary>
    public static string? Withdraw(Career c, int team, int offerId)
    {
        TradeOffer? offer = Open(c, offerId);
        if (offer is null || offer.FromTeamId != team) return "La oferta ya no está disponible.";
        offer.Status = OfferStatus.Retirada;
        return null;
    }

    /// <summary>
    /// Veto del comisionado: deshace el cambio entero. Cada pieza vuelve a su equipo de origen,
    /// los jugadores recuperan la moral que perdieron con el cambio y el cambio deja de contar
    /// en el historial.
    /// </summary>
    public static string? Veto(Career c, int team, int offerId)
    {
        if (c.State.CommissionerTeamId != team) return "Solo el comisionado puede vetar un cambio.";
        VetoableTrade? v = c.State.Trades.Vetoable.FirstOrDefault(x => x.OfferId == offerId);
        if (v is null) return "Ese cambio ya no se puede vetar.";
        League league = c.League;
        // Give goes from the receiver back to the sender and Get the other way, which is the
        // reverse of the trade.
        foreach ((int from, int to, List<TradePiece> pieces) in new[] { (v.FromTeamId, v.ToTeamId, v.Give), (v.ToTeamId, v.FromTeamId, v.Get) })
        {
            foreach (TradePiece x in pieces)
            {
                if (!x.IsPlayer)
                {
                    // A pick returning to its original team loses its owner entry, so an absent
                    // entry means the original owner.
                    if (from == x.OriginalTeamId) c.State.Trades.PickOwners.Remove(x.Key);
                    else c.State.Trades.PickOwners[x.Key] = from;
                    continue;
                }
                Player p = league.Player(x.PlayerId);
                Team recvTeam = league.Team(to);
                // Lo que el equipo receptor tenía colgado de ese jugador, fuera antes de soltarlo.
                recvTeam.LineupOverride?.RemoveAll(s => s.PlayerId == p.Id);
                recvTeam.RotationOverride?.Remove(p.Id);
                if (recvTeam.CloserOverride == p.Id) recvTeam.CloserOverride = null;
                // Players go back to their old team after the receiver's lineup, rotation and
                // closer references are cleared.
                p.TeamId = from;
                p.Benched = 0;
                league.History?.Log(QualeNix.History.PlayerEventKind.TradeVetoed, p, from, to, 0,
                    "El comisionado veta el cambio: vuelve a " + league.Team(from).Abbr);
            }
        }
        // Devuelve la moral que perdió cada jugador con el cambio.
        foreach ((int playerId, double lost) in v.MoraleLost)
            if (league.Players.TryGetValue(playerId, out Player? p)) p.Morale = Math.Clamp(p.Morale + lost, 0, 100);
        // Removal releases the lock on these pieces.
        c.State.Trades.Vetoable.Remove(v);
        // Un cambio vetado deja de contar en el historial.
        if (v.TradeId > 0) c.History.VetoTrade(v.TradeId);
        TradeOffer? trace = c.State.Trades.Offers.FirstOrDefault(o => o.Id == offerId);
        if (trace is not null) trace.Status = OfferStatus.Vetada;
        string summary = $"El comisionado vetó el cambio: {Trades.Describe(c, v.Give)} vuelve" +
            $"{(v.Give.Count > 1 ? "n" : "")} a {Name(c, v.FromTeamId)} " +
            $"y {Trades.Describe(c, v.Get)} a {Name(c, v.ToTeamId)}. Revisa tu alineación y tu rotación.";
        foreach (int t in new[] { v.FromTeamId, v.ToTeamId })
            c.AddNews($"Cambio vetado: {league.Team(v.FromTeamId).Abbr} y {league.Team(v.ToTeamId).Abbr}",
                summary, "CAMBIOS", teamId: t);
        c.InvalidateEnvironment();
        return null;
    }

    /// <summary>Al avanzar en el calendario se cierra la ventana: los cambios dejan de poder vetarse.</summary>
    public static void CloseVetoWindow(Career c) => c.State.Trades.Vetoable.Clear();
}
