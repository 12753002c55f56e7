/*
 * Holds the league's fixed reference data: one definition per province with its names, colors,
 * strength and uniform colors, a grouping of abbreviations into regions, birthplace towns per
 * province, and pools of first and last names. The province abbreviation is the key shared by all
 * of it: RegionOf switches on it, Birthplaces is indexed by it, and LeagueGenerator.NewTeams
 * copies each ProvinceDef into a Team in list order. The list and dictionary are exposed through
 * read-only interfaces, and the name pools are plain arrays.
 */
using QualeNix.Models;

namespace QualeNix.Generation;

/// <summary>
/// Primary and Secondary are hex color strings that NewTeams copies into the team's PrimaryColor
/// and SecondaryColor, and Strength is copied to Team.Strength unchanged. Abbr has to match the
/// keys used by RegionOf and Birthplaces.
/// </summary>
public sealed record ProvinceDef(
    string Abbr, string Province, string Nickname, string Ballpark, Zone Zone,
    string Primary, string Secondary, int Strength, UniformDef Uniform);

public static class LeagueData
{
    /// <summary>
    /// Maps an abbreviation to a region by fixed lists: six abbreviations go to Occidente, five to
    /// Centro, and everything else, including unknown or null strings, falls through to Oriente.
    /// This grouping is separate from each ProvinceDef's Zone: CFG and SSP are Zone.Occidental
    /// while VCL, CAV and CMG are Zone.Oriental, yet all five map to Centro here.
    /// </summary>
    public static Region RegionOf(string abbr) => abbr switch
    {
        "PRI" or "ART" or "IND" or "MAY" or "MTZ" or "IJV" => Region.Occidente,
        "CFG" or "VCL" or "SSP" or "CAV" or "CMG"          => Region.Centro,
        _                                                   => Region.Oriente,
    };

    /// <summary>
    /// Sixteen provinces, eight in Zone.Occidental and eight in Zone.Oriental. Order matters
    /// because NewTeams numbers teams from 1 in this order, so PRI becomes team 1 and GTM team 16,
    /// and inserting or moving an entry shifts every later team Id. Strength values here run from
    /// 38 for IJV to 70 for IND.
    /// </summary>
    public static readonly IReadOnlyList<ProvinceDef> Provinces = new List<ProvinceDef>
    {
        new("PRI", "Pinar del Río", "Vegueros", "Capitán San Luis", Models.Zone.Occidental,
            "#1E7B3C", "#F2C230", 68, new UniformDef("#1E6B34", "#1E6B34", "#F2C230")),
        new("ART", "Artemisa", "Cazadores", "26 de Julio", Models.Zone.Occidental,
            "#1F3A8A", "#D8101E", 52, new UniformDef("#D8101E", "#D8101E", "#2149B8")),
        new("IND", "Industriales", "Leones", "Latinoamericano", Models.Zone.Occidental,
            "#0B3D91", "#FFFFFF", 70, new UniformDef("#2A5BC4", "#2A5BC4", "#2A5BC4")),
        new("MAY", "Mayabeque", "Huracanes", "Nelson Fernández", Models.Zone.Occidental,
            "#D62828", "#1C2440", 50, new UniformDef("#D62828", "#F4F1EA", "#D62828")),
        new("MTZ", "Matanzas", "Cocodrilos", "Victoria de Girón", Models.Zone.Occidental,
            "#C8102E", "#F2B21B", 64, new UniformDef("#D0202E", "#D0202E", "#F2B21B")),
        new("IJV", "Isla de la Juventud", "Piratas", "Cristóbal Labra", Models.Zone.Occidental,
            "#008181", "#F4F1EA", 38, new UniformDef("#2AA597", "#2AA597", "#F4F1EA")),
        new("CFG", "Cienfuegos", "Elefantes", "5 de Septiembre", Models.Zone.Occidental,
            "#007A33", "#1A1A1A", 55, new UniformDef("#1E8A3E", "#1E8A3E", "#1A1A1A")),
        new("SSP", "Sancti Spíritus", "Gallos", "José Antonio Huelga", Models.Zone.Occidental,
            "#1F3FA0", "#F05A0A", 60, new UniformDef("#1F3FA0", "#F05A0A", "#1F3FA0")),
        new("VCL", "Villa Clara", "Naranjas", "Augusto César Sandino", Models.Zone.Oriental,
            "#F05A0A", "#1A1A1A", 66, new UniformDef("#1A1A1A", "#F05A0A", "#1A1A1A")),
        new("CAV", "Ciego de Ávila", "Tigres", "José Ramón Cepero", Models.Zone.Oriental,
            "#1F5BC6", "#C8102E", 63, new UniformDef("#8EC5E8", "#C8102E", "#8EC5E8")),
        new("CMG", "Camagüey", "Toros", "Cándido González", Models.Zone.Oriental,
            "#1C2A5B", "#D0202E", 56, new UniformDef("#1C2A5B", "#1C2A5B", "#D0202E")),
        new("LTU", "Las Tunas", "Leñadores", "Julio Antonio Mella", Models.Zone.Oriental,
            "#2E8B3E", "#D62828", 57, new UniformDef("#2E9E52", "#2E8B3E", "#D62828")),
        new("HOL", "Holguín", "Cachorros", "Calixto García", Models.Zone.Oriental,
            "#1F8FE0", "#1C2A55", 55, new UniformDef("#1C2A55", "#E9E7E2", "#1C2A55")),
        new("GRA", "Granma", "Alazanes", "Mártires de Barbados", Models.Zone.Oriental,
            "#1A3A8F", "#C8102E", 64, new UniformDef("#C8102E", "#1F4FB5", "#C8102E")),
        new("SCU", "Santiago de Cuba", "Avispas", "Guillermón Moncada", Models.Zone.Oriental,
            "#C8102E", "#1A1A1A", 69, new UniformDef("#C8102E", "#C8102E", "#1A1A1A")),
        new("GTM", "Guantánamo", "Indios", "Nguyen Van Troi", Models.Zone.Oriental,
            "#3A3816", "#F5CE1A", 45, new UniformDef("#1A1A1A", "#F5CE1A", "#1A1A1A")),
    };

    /// <summary>
    /// Towns per province, keyed by the same abbreviations as Provinces and covering all sixteen of
    /// them; IJV lists four towns and every other key lists five. Reading an abbreviation that is
    /// not listed here through the indexer throws KeyNotFoundException, so keys that do not come
    /// from Provinces need TryGetValue.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Birthplaces =
        new Dictionary<string, string[]>
        {
            ["PRI"] = new[] { "Pinar del Río", "Consolación del Sur", "San Juan y Martínez", "Viñales", "Sandino" },
            ["ART"] = new[] { "Artemisa", "San Antonio de los Baños", "Bauta", "Guanajay", "Mariel" },
            ["IND"] = new[] { "Cerro", "Centro Habana", "Marianao", "Guanabacoa", "San Miguel del Padrón" },
            ["MAY"] = new[] { "San José de las Lajas", "Güines", "Madruga", "Jaruco", "Bejucal" },
            ["MTZ"] = new[] { "Matanzas", "Cárdenas", "Colón", "Jovellanos", "Jagüey Grande" },
            ["IJV"] = new[] { "Nueva Gerona", "La Fe", "La Demajagua", "Cocodrilo" },
            ["CFG"] = new[] { "Cienfuegos", "Cruces", "Palmira", "Rodas", "Aguada de Pasajeros" },
            ["VCL"] = new[] { "Santa Clara", "Placetas", "Sagua la Grande", "Camajuaní", "Remedios" },
            ["SSP"] = new[] { "Sancti Spíritus", "Trinidad", "Cabaiguán", "Yaguajay", "Jatibonico" },
            ["CAV"] = new[] { "Ciego de Ávila", "Morón", "Florencia", "Chambas", "Baraguá" },
            ["CMG"] = new[] { "Camagüey", "Florida", "Nuevitas", "Vertientes", "Guáimaro" },
            ["LTU"] = new[] { "Las Tunas", "Puerto Padre", "Amancio", "Jobabo", "Colombia" },
            ["HOL"] = new[] { "Holguín", "Banes", "Gibara", "Mayarí", "Moa" },
            ["GRA"] = new[] { "Bayamo", "Manzanillo", "Jiguaní", "Niquero", "Media Luna" },
            ["SCU"] = new[] { "Santiago de Cuba", "Palma Soriano", "Contramaestre", "San Luis", "Songo-La Maya" },
            ["GTM"] = new[] { "Guantánamo", "Baracoa", "Yateras", "Manuel Tames", "El Salvador" },
        };

    /// <summary>
    /// Pool of given names; some entries, such as Pedro Luis and Juan Carlos, are two words joined
    /// by a space, so splitting a full name on spaces cannot assume the first token is the whole
    /// first name.
    /// </summary>
    public static readonly string[] FirstNames = new[]
    {
        "Yulieski", "Yoandy", "Alexei", "Osmani", "Yadier", "Raúl", "Ariel", "Pedro Luis", "Lázaro",
        "Yordan", "Yasmani", "Liván", "Orlando", "Norge", "Vladimir", "Yunieski", "Erisbel", "Dayán",
        "Yander", "Rusney", "Frank", "Alfredo", "Michel", "Yoelkis", "Yosvany", "Roel", "Andy", "Luis",
        "Carlos", "José", "Jorge", "Danel", "Yoan", "Yoennis", "Alain", "Yurisbel", "Reinier", "Oscar",
        "Eduardo", "Leonardo", "Yuniesky", "Guillermo", "Ismel", "Yasiel", "Odrisamer", "Raidel", "Yordanis",
        "Dainer", "Ernesto", "Armando", "Yoslan", "Dariel", "Yariel", "Héctor", "Rafael", "Juan Carlos",
        "Ángel", "Yunior", "Wilber", "Frederich", "Yulexis", "Yoel", "Adrián", "Brayan", "Denis", "Rodolfo",
        "Yasser", "Yandy", "Eriel", "Yoanni", "Leandro", "Jefferson", "César", "Maikel", "Yeniel",
        "Alexander", "Javier", "Joan", "Yohandy", "Ramón", "Arnaldo",
    };

    /// <summary>
    /// Pool of surnames; Montes de Oca spans three space-separated words, so a surname cannot be
    /// taken as the last token of a full name.
    /// </summary>
    public static readonly string[] LastNames = new[]
    {
        "Pérez", "González", "Rodríguez", "Hernández", "Martínez", "García", "Díaz", "Fernández", "López",
        "Sánchez", "Ramírez", "Castillo", "Cepeda", "Mesa", "Linares", "Álvarez", "Torres", "Morales",
        "Reyes", "Cruz", "Ortiz", "Gutiérrez", "Rivero", "Valdés", "Suárez", "Delgado", "Romero", "Herrera",
        "Medina", "Castro", "Vargas", "Rojas", "Quintana", "Paredes", "Arencibia", "Borrero", "Lahera",
        "Saavedra", "Benítez", "Campos", "Cabrera", "Ibáñez", "Alarcón", "Peña", "Bell", "Olivera", "Sosa",
        "Pacheco", "Acosta", "Varona", "Tamayo", "Céspedes", "Marrero", "Zamora", "Aguilera", "Hechavarría",
        "Guerra", "Navarro", "Blanco", "Fuentes", "Machado", "Iglesias", "Abreu", "Jiménez", "Viera",
        "Enríquez", "Vera", "Montes de Oca", "Batista", "Castañeda", "Bravo",
    };
}
