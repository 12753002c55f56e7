using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>Una elección del draft.</summary>
public sealed record DraftPick(int Round, int Number, int TeamId, int PlayerId);

/// <summary>
/// Estado del draft en curso: orden de elección, elecciones hechas y
/// prospectos pendientes.
/// </summary>
public sealed class DraftState
{
	public int Year { get; set; }
	/// <summary>
	/// Has one entry per pick across all rounds, so a team can appear more than once.
	/// </summary>
	public List<int> Order { get; set; } = new();      // teamIds en orden de toma
	public List<int> OriginalOrder { get; set; } = new();
	public List<DraftPick> Picks { get; set; } = new();
	public List<int> Pool { get; set; } = new();       // playerIds pendientes
	public Dictionary<int, List<int>> Prefs { get; set; } = new();

	/// <summary>
	/// Index in Order of the next pick to make.
	/// </summary>
	public int Next => Picks.Count;
	/// <summary>
	/// The draft is over once there is one pick for each entry in Order.
	/// </summary>
	public bool Done => Picks.Count >= Order.Count;
	/// <summary>
	/// Null once the draft is over. Otherwise this is the team whose entry in Order matches the
	/// next pick.
	/// </summary>
	public int? OnTheClock => Done ? null : Order[Picks.Count];
}

/// <summary>Resultado del draft + poda + adiciones del roster.</summary>
public sealed record DraftReport(
	List<DraftPick> Picks, int Undrafted,
	List<Player> Trimmed,
	List<Player> Refilled);
