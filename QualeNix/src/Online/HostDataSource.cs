/*
 * Holds a team's lineup state and player choices as records, and turns a pick into a pitch call
 * for a given pitcher.
 */
using System.Text.Json.Serialization;
using QualeNix.Models;
using QualeNix.Sim;

namespace QualeNix.Online;

public sealed record NetLineup(int TeamId, List<int> Order, List<Position> Pos,
    List<int> Bench, List<int> Gone, int Next, bool SubUsed = false);
public sealed record NetPick(int Seq, string Kind, double X = 0, double Y = 0,
    bool HitAndRun = false, int NewPitcherId = 0, int Slot = -1, int InId = 0, int Other = -1,
    double? Effort = null, double? Accuracy = null, PitchType? Type = null, double? TargetX = null)
{
    /// <summary>
    /// Null unless Effort is a real number. Effort is clamped to 0..1, so 1.4 becomes 1. Accuracy
    /// is clamped to -1..1, or is null if missing or NaN.
    /// </summary>
    [JsonIgnore]
    public PitchRelease? Release => Effort is { } effort && !double.IsNaN(effort)
        ? new PitchRelease(Math.Clamp(effort, 0, 1), Accuracy is { } acc && !double.IsNaN(acc)
            ? Math.Clamp(acc, -1, 1) : (double?)null)
        : null;

    public PitchCall Call(Player pitcher)
    {
        // If neither Type nor TargetX is set, X is read as a legacy zone. Otherwise TargetX is
        // used, or 0 if it is null.
        double target = ArcadeDuel.ClampTarget(Type is null && TargetX is null
            ? ArcadeDuel.FromLegacyZone(X)
            : TargetX.GetValueOrDefault());
        PitchType type = ArcadeDuel.LegalType(pitcher, Type ?? default);
        // Without a usable release, the call comes from ArcadeDuel.Neutral.
        return Release is { } release
            ? new PitchCall(type, target, release.Effort, release.Accuracy)
            : ArcadeDuel.Neutral(type, target, pitcher);
    }
}
