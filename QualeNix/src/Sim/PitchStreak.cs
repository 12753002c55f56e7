/*
 * Keeps the pitcher's last type, how many times in a row that type was thrown, and the last zone.
 * After produces the next state, and Allows and Refusal check a call against the current one. A
 * type is refused after two in a row; the previous pitch's zone is always refused.
 */
namespace QualeNix.Sim;

using System.Text.Json.Serialization;

/// <summary>Racha del lanzador: último tipo, cuántas veces seguidas y última zona.</summary>
public readonly record struct PitchStreak(PitchType? LastType, int TypeRun, int LastZone)
{
    public const int MaxSameType = 2;

    /// <summary>
    /// A null type, a run of 0 and zone -1 block nothing.
    /// </summary>
    public static readonly PitchStreak Empty = new(null, 0, -1);

    public bool TypeBlocked(PitchType type) => TypeRun >= MaxSameType && LastType == type;

    /// <summary>
    /// Zones outside 0…4 block nothing.
    /// </summary>
    [JsonIgnore]
    public int BlockedZone => TypeRun > 0 && LastZone is >= 0 and <= 4 ? LastZone : -1;

    [JsonIgnore]
    public PitchType? BlockedType => TypeRun >= MaxSameType ? LastType : null;

    /// <summary>
    /// The run restarts at 1 when the type changes. For example, slider with run 1 followed by
    /// another slider gives run 2, and a third slider is then refused.
    /// </summary>
    public PitchStreak After(PitchCall call) => new(
        call.Type,
        LastType == call.Type && TypeRun > 0 ? TypeRun + 1 : 1,
        ArcadeDuel.ZoneOf(call.TargetX));

    // La zona del lanzamiento anterior queda bloqueada para el siguiente.
    public bool ZoneBlocked(int zone) => zone >= 0 && zone == BlockedZone;

    public bool Allows(PitchCall call) => !TypeBlocked(call.Type) && !ZoneBlocked(ArcadeDuel.ZoneOf(call.TargetX));

    public const string ZoneRefusal = "Esa zona ya la usaste en el lanzamiento anterior.";

    public string? Refusal(PitchCall call) =>
        TypeBlocked(call.Type) ? "No puedes tirar " + ArcadeDuel.PitchWithArticle(call.Type) + " tres veces seguidas."
        : ZoneBlocked(ArcadeDuel.ZoneOf(call.TargetX)) ? ZoneRefusal
        : null;
}
