using System.Text.Json.Serialization;

namespace QualeNix.Staff;

/// <summary>
/// Identifica una perk del árbol de perks del screen Staff.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StaffPerk>))]
public enum StaffPerk
{
    // ── Rama Director ────────────────────────────────────────────
    VestuarioUnido,
    /// <summary>
    /// Each branch lists three perks, and each one shares its name with a StaffNodeId member.
    /// Renaming one here and not there splits the pairing. Saves store the name, so a rename also
    /// stops old saves from loading.
    /// </summary>
    ManoDura,
    PromesaEsPromesa,

    // ── Rama Coach Pitcheo ───────────────────────────────────────
    TallerLanzadores,
    BrazoDeGoma,
    BrazoEterno,

    // ── Rama Coach Bateo ─────────────────────────────────────────
    JaulaDeBateo,
    PiernasFrescas,
    EscuelaDePoder,

    // ── Rama Scout ───────────────────────────────────────────────
    RedDeProvincias,
    LibretaDeRivales,
    Olfato,
}
