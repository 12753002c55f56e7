using QualeNix.Models;

namespace QualeNix.Development;

public enum TradePieceKind { Player, Pick }
public enum OfferStatus { Nueva, Aceptada, Rechazada, Caducada, Contraofertada, Retirada, Vetada }

public sealed class TradePiece
{
    public TradePieceKind Kind { get; set; }
    public int PlayerId { get; set; }
    public int Year { get; set; }
    public int Round { get; set; }
    /// <summary>
    /// OriginalTeamId names the club the pick first belonged to; together with year and round it
    /// identifies the pick.
    /// </summary>
    public int OriginalTeamId { get; set; }

    public static TradePiece Of(Player p) => new() { Kind = TradePieceKind.Player, PlayerId = p.Id };
    public static TradePiece Pick(int year, int round, int originalTeamId) =>
        new() { Kind = TradePieceKind.Pick, Year = year, Round = round, OriginalTeamId = originalTeamId };

    public bool IsPlayer => Kind == TradePieceKind.Player;
    /// <summary>
    /// The key prefix p separates player keys from pick keys, which are built by Trades.PickKey.
    /// </summary>
    public string Key => IsPlayer ? $"p{PlayerId}" : Trades.PickKey(Year, Round, OriginalTeamId);
}

/// <summary>
/// Oferta de traspaso entre dos equipos: lo que da uno y lo que pide al otro.
/// </summary>
public sealed class TradeOffer
{
    public int Id { get; set; }
    public int FromTeamId { get; set; }
    public int ToTeamId { get; set; }
    public List<TradePiece> Give { get; set; } = new();
    /// <summary>
    /// Get lists what the offering team asks from ToTeamId; Give lists what it hands over.
    /// </summary>
    public List<TradePiece> Get { get; set; } = new();
    public int Jornada { get; set; }
    public SeasonPhase Phase { get; set; }
    public OfferStatus Status { get; set; }
}

/// <summary>
/// Un trade ya cerrado que aún puede vetarse: guarda qué dio cada parte y la Moral que perdió
/// cada jugador, para poder deshacerlo.
/// </summary>
public sealed class VetoableTrade
{
    public int OfferId { get; set; }
    /// <summary>Número del trade.</summary>
    public int TradeId { get; set; }
    public int FromTeamId { get; set; }
    public int ToTeamId { get; set; }
    public List<TradePiece> Give { get; set; } = new();
    public List<TradePiece> Get { get; set; } = new();
    /// <summary>Cuánta Moral perdió cada jugador con el cambio.</summary>
    public Dictionary<int, double> MoraleLost { get; set; } = new();
}

public sealed class TradeState
{
    /// <summary>
    /// Pick owners are keyed by the pick key.
    /// </summary>
    public Dictionary<string, int> PickOwners { get; set; } = new();
    public List<TradeOffer> Offers { get; set; } = new();
    /// <summary>
    /// Offer and trade numbers start at 1 and are counted separately.
    /// </summary>
    public int NextOfferId { get; set; } = 1;
    /// <summary>Trades cerrados que aún pueden vetarse.</summary>
    public List<VetoableTrade> Vetoable { get; set; } = new();
    public int NextTradeId { get; set; } = 1;
}
