using System.Text.Json.Serialization;

namespace QualeNix.Staff;

// Lados del árbol de perks.
//
// El save JSON serializa por nombre, así que sobrevive a reordenamiento del enum.
[JsonConverter(typeof(JsonStringEnumConverter<StaffSide>))]
public enum StaffSide
{
    /// <summary>
    /// Saved by name. Renaming a member breaks saves that hold the old name, while adding or
    /// reordering members is harmless.
    /// </summary>
    Oficio,
    Left,
    Right,
    Maestria,
}
