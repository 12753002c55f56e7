using System.Text.Json.Serialization;

namespace QualeNix.Staff;

// Roles del staff. El orden del enum es el orden de display del screen
// (Director → CoachPitcheo → CoachBateo → Scout). El save JSON serializa los
// IDs por nombre, así que sobrevive a reordenamiento del enum.
[JsonConverter(typeof(JsonStringEnumConverter<StaffRole>))]
public enum StaffRole
{
    /// <summary>
    /// Values are saved by name, so renaming a member breaks existing saves; reordering only
    /// changes the screen order.
    /// </summary>
    Director,
    CoachPitcheo,
    CoachBateo,
    Scout,
}
