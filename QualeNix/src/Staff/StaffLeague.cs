namespace QualeNix.Staff;

/// <summary>
/// El staff de toda la liga: cada persona (contratada o en el mercado) y la directiva de cada
/// equipo. Vive en <c>League.Staff</c> y lo guarda StaffStore.
/// </summary>
public sealed class StaffLeague
{
    public List<StaffMember> Members { get; set; } = new();
    public Dictionary<int, GmState> Gms { get; set; } = new();
    public int NextId { get; set; } = 1;

    readonly Dictionary<int, StaffMods> _mods = new();

    public IEnumerable<StaffMember> FreeAgents => Members.Where(m => m.Free);

    public StaffMember? Get(int id) => Members.FirstOrDefault(m => m.Id == id);

    /// <summary>La directiva del equipo; se crea la primera vez que se pide.</summary>
    public GmState Gm(int teamId)
    {
        if (!Gms.TryGetValue(teamId, out var g)) Gms[teamId] = g = new GmState { TeamId = teamId };
        return g;
    }

    /// <summary>Quien ocupa ese puesto en el equipo.</summary>
    public StaffMember? Holder(int teamId, StaffRole role) => Of(teamId).FirstOrDefault(m => m.Role == role);

    /// <summary>El staff contratado por el equipo.</summary>
    public IEnumerable<StaffMember> Of(int teamId) => Members.Where(m => !m.Free && m.TeamId == teamId);

    /// <summary>Lo que el staff del equipo hace al mundo, en caché hasta el próximo Invalidate.</summary>
    public StaffMods Mods(int teamId)
    {
        if (!_mods.TryGetValue(teamId, out var m)) _mods[teamId] = m = StaffMods.Build(Of(teamId));
        return m;
    }

    /// <summary>Tras cualquier contrato, despido o compra: los efectos se recalculan.</summary>
    public void Invalidate() => _mods.Clear();
}

/// <summary>La directiva de un equipo: sus puntos, sus metas y sus ofertas del receso.</summary>
public sealed class GmState
{
    public int TeamId { get; set; }
    public int Points { get; set; }
    public List<SeasonGoal> Goals { get; set; } = new();
    /// <summary>Las metas de la temporada anterior, ya evaluadas.</summary>
    public List<SeasonGoal> LastGoals { get; set; } = new();
    public List<StaffOffer> Offers { get; set; } = new();
}

/// <summary>Oferta de un equipo a un técnico del mercado, por unos años.</summary>
public sealed class StaffOffer
{
    public int TeamId { get; set; }
    public int StaffId { get; set; }
    public int Years { get; set; }
}
