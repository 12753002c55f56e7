using QualeNix.Models;

namespace QualeNix.History;

/// <summary>
/// Ficha de un jugador en el Salón: huella de carrera, equipos en los que jugó, dorsales vestidos,
/// métricas acumuladas y menciones por premio.
/// </summary>
public sealed class HallOfFamePlaque
{
    public string Name { get; set; } = "";
    public Position Position { get; set; }
    // Huella global
    public int? DebutSeason { get; set; }      // temporada de debut
    public int? RetiredSeason { get; set; }    // null = aún en activo
    // Equipos en orden de aparición, cada uno con sus temporadas vestidas
    public List<PlaqueTeam> Teams { get; set; } = [];
    /// <summary>
    /// Nullable, so a plaque can carry no owning team for the retired jersey.
    /// </summary>
    public int? UniformTeamId { get; set; }    // de quién es la casaca retirada
    // Números vestidos: temporada→dorsal
    public List<PlaqueNumber> Numbers { get; set; } = [];
    public int Seasons { get; set; }           // temporadas reales jugadas
    public int Titles { get; set; }            // campeonatos
    public double CareerValue { get; set; }    // ΣVAL (valor marginal acumulado)
    public double AwardPoints { get; set; }
    public double TitlePoints { get; set; }
    /// <summary>
    /// Keyed by award name, holding how many times each was won.
    /// </summary>
    public Dictionary<string, int> Awards { get; set; } = [];  // menciones por premio
}

/// <summary>
/// Seasons is stored apart from the FirstSeason–LastSeason span, so a team with gaps can show fewer
/// seasons than its span, e.g. 2010–2014 with 3.
/// </summary>
public sealed record PlaqueTeam(int TeamId, int FirstSeason, int LastSeason, int Seasons);
/// <summary>
/// Both parts are plain text, so a label may hold a season→number pair or a single number.
/// </summary>
public sealed record PlaqueNumber(string Label, string Value);              // "2011→1", "264"
