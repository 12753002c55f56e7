using QualeNix.Models;

namespace QualeNix.History;

/// <summary>Un traspaso tal como se guarda en el historial: temporada, jornada, fase, los dos equipos y sus piezas.</summary>
public sealed class TradeRow
{
    public int Id { get; init; }
    public int Season { get; init; }
    public int Jornada { get; init; }
    public SeasonPhase Phase { get; init; }
    public int TeamA { get; init; }
    public int TeamB { get; init; }
    public TradeKind Kind { get; init; }
    public List<TradePieceRow> Pieces { get; init; } = [];
    /// <summary>
    /// Settable on its own, unlike the other fields, so a veto can be marked on a trade already
    /// read back.
    /// </summary>
    public bool Vetoed { get; set; }

    /// <summary>
    /// A trade counts for a team only as one of its two sides; a team that appears only on some
    /// piece's PickTeamId does not match.
    /// </summary>
    public bool Involves(int teamId) => TeamA == teamId || TeamB == teamId;

    public IEnumerable<TradePieceRow> To(int teamId) => Pieces.Where(p => p.ToTeamId == teamId);
}
