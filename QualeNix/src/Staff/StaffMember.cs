using System.Text.Json.Serialization;
using QualeNix.Models;

namespace QualeNix.Staff;

/// <summary>
/// Una persona del staff. En P1 trae su oficio (<see cref="Perk"/>); <see cref="Path"/> guarda
/// las casillas compradas desde P2, en orden de peldaño, y <see cref="PaidBy"/> quién pagó cada
/// una (0: guardado viejo, pagador desconocido). Se guarda como JSON, una fila por persona.
/// </summary>
public sealed class StaffMember
{
    public int Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string FullName => (FirstName + " " + LastName).Trim();
    /// <summary>Retrato 1..100.</summary>
    public int Face { get; set; }
    public StaffRole Role { get; set; }
    /// <summary>El oficio con el que llegó (P1).</summary>
    public StaffPerk Perk { get; set; }
    public Personality Personality { get; set; }
    /// <summary>La provincia de la que es (Abbr).</summary>
    public string HomeProvince { get; set; } = "";

    /// <summary>0: en el mercado.</summary>
    public int TeamId { get; set; }
    public int ContractSeasons { get; set; }
    public int? FiredBy { get; set; }
    public int? LeftTeamId { get; set; }
    public int? MaestroWithTeamId { get; set; }

    public List<StaffNodeId> Path { get; set; } = new();
    public List<int> PaidBy { get; set; } = new();
    /// <summary>Guardados anteriores al árbol: bits 1, 2 y 4 (StaffStore.FromLegacy).</summary>
    public int LegacyNodes { get; set; }

    public bool Free => TeamId == 0;
    /// <summary>Contratado y sin temporadas por delante: termina en este receso.</summary>
    public bool Expiring => !Free && ContractSeasons == 0;

    /// <summary>El peldaño en que está: P1 es el oficio, cada casilla comprada sube uno.</summary>
    public int Tier => 1 + Path.Count;
    /// <summary>Puntos gastados en su árbol: el costo de cada peldaño comprado (P2 en adelante).</summary>
    public int TreePoints => Enumerable.Range(2, Path.Count).Sum(StaffTree.Cost);
    public bool IsMaestro => Tier >= StaffTree.Tiers;

    /// <summary>Sus casillas, del oficio de P1 a la última comprada.</summary>
    [JsonIgnore]
    public IEnumerable<StaffNodeId> Owned => Path.Prepend(StaffTree.OficioOf(Perk));
    public bool Has(StaffNodeId id) => id == StaffTree.OficioOf(Perk) || Path.Contains(id);

    /// <summary>El oficio que tomó en P4, si ya llegó.</summary>
    public StaffPerk? SecondPerk => Path.Where(StaffTree.Known).Select(StaffTree.Def)
        .FirstOrDefault(d => d.Side == StaffSide.Oficio)?.Perk;
    /// <summary>La Maestría de P10, o None.</summary>
    public StaffNodeId Maestria => Path.Where(StaffTree.Known).Select(StaffTree.Def)
        .FirstOrDefault(d => d.Side == StaffSide.Maestria)?.Id ?? StaffNodeId.None;

    /// <summary>Peldaños que le pagó ese equipo.</summary>
    public int PaidTiers(int teamId) => PaidBy.Count(t => t == teamId);
}
