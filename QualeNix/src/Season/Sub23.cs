using System.Text.Json.Serialization;
using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>Un juego Sub 23. Ronda mayor que 30 = final.</summary>
public sealed class Sub23Game
{
    /// <summary>
    /// The short JSON names keep each saved game compact.
    /// </summary>
    [JsonPropertyName("r")] public int Round { get; set; }
    [JsonPropertyName("h")] public int HomeId { get; set; }
    [JsonPropertyName("a")] public int AwayId { get; set; }
    [JsonPropertyName("hr")] public int HomeRuns { get; set; }
    [JsonPropertyName("ar")] public int AwayRuns { get; set; }
    [JsonPropertyName("i")] public int Innings { get; set; }
    [JsonPropertyName("p")] public bool Played { get; set; }

    [JsonIgnore] public bool IsFinal => Round > 30;
    /// <summary>
    /// A tie gives the win to the away team, the same as in the regular standings.
    /// </summary>
    [JsonIgnore] public int? WinnerId => Played ? (HomeRuns > AwayRuns ? HomeId : AwayId) : null;
    [JsonIgnore] public int? LoserId => Played ? (HomeRuns > AwayRuns ? AwayId : HomeId) : null;
    public bool Involves(int teamId) => HomeId == teamId || AwayId == teamId;
}

/// <summary>Estado del Sub 23: todos contra todos + Final High vs Low.</summary>
public sealed class Sub23State
{
    public int Season { get; set; }
    public List<Sub23Game> Games { get; set; } = new();

    public int? FinalHighId { get; set; }
    public int? FinalLowId { get; set; }
    public int HighWins { get; set; }
    public int LowWins { get; set; }
    public List<Sub23Game> Final { get; set; } = new();
    public int? ChampionId { get; set; }
    public int? RunnerUpId { get; set; }

    /// <summary>Última ronda pasada por el motor.</summary>
    public int LastRound { get; set; }

    /// <summary>
    /// The tournament is finished exactly when a champion has been set.
    /// </summary>
    [JsonIgnore] public bool Done => ChampionId.HasValue;
}

/// <summary>Línea del standing Sub 23 (G, W, L, PCT, RS, RA, DIF, DC).</summary>
public sealed record Sub23Row(int TeamId, Zone Zone, int W, int L, int RS, int RA, int Rank, double GamesBehind)
{
    /// <summary>
    /// G is derived from W and L rather than stored, so it cannot disagree with them.
    /// </summary>
    public int G => W + L;
    /// <summary>
    /// A team with no games has a percentage of 0 instead of a division by zero.
    /// </summary>
    public double Pct => W + L == 0 ? 0.0 : (double)W / (W + L);
    public int Diff => RS - RA;
}
