/*
 * Defines the staff skill trees: four roles with 20 nodes each, 80 in all, built once into a flat
 * table where a node's position gives its id. The code also holds the rules for climbing ten
 * rungs. Role assembles each role's block from name/text pairs. Def, ForRole, OficioOf and
 * MaestriaOf find nodes by arithmetic on that layout rather than by searching. A member's progress
 * is read through its Role, Tier, Perk, SecondPerk and Has: CannotTake judges one node, Options
 * filters a rung's offers through it, Closed lists what past choices ruled out, and Next proposes
 * a default path.
 */
namespace QualeNix.Staff;

/// <summary>
/// Las 80 casillas: 4 roles × 20 (3 home + 14 + 3). El Director entrena a los dos coaches; los
/// coaches, a los jugadores; el Scout pre-conoce y juzga. Sin bonos de juego: todo efecto mira la
/// madurez, el roster y la moral.
/// </summary>
/// <param name="Star">★: los peldaños P4, P7 y P10.</param>
public sealed record StaffNodeDef(
    StaffNodeId Id, StaffRole Role, int Tier, StaffSide Side, string Name, string Text, StaffPerk? Perk = null)
{
    /// <summary>
    /// Besides P4 and P10, where Role places the oficios and Maestrías, P7 also counts as a star
    /// even though it holds an ordinary Left/Right fork.
    /// </summary>
    public bool Star => Tier is 4 or 7 or 10;
    /// <summary>
    /// For oficio nodes this reads Tier 4, so it gives 1 even for the oficio a member holds as P1;
    /// Cost(TierIn(m, id)) gives the member-relative 0 instead.
    /// </summary>
    public int Cost => StaffTree.Cost(Tier);
}

/// <summary>
/// Los cuatro árboles del staff y sus reglas. Costo por peldaño
/// (P1 0 · P2-P9 1 · P10 2). En P1 está su oficio; P2-P3 y P5-P9 tienen <b>dos laterales</b>
/// (izquierdo y derecho); en P4 toma su segundo oficio; en P10, la Maestría de uno de sus dos oficios.
/// Reparto fijo: perks 0-2 = Director, 3-5 = Coach de Pitcheo, 6-8 = de Bateo, 9-11 = Scout.
/// </summary>
public static class StaffTree
{
    /// <summary>
    /// Rungs run from 1 to 10. A member whose Tier equals this value is finished, and CannotTake,
    /// Options and Next all stop there.
    /// </summary>
    public const int Tiers = 10;
    /// <summary>
    /// Worked: Cost gives 0 for P1, 1 for each of P2 to P9 (8 in all) and 2 for P10, so 0 + 8 + 2 =
    /// 10; changing Cost or Tiers means updating this by hand.
    /// </summary>
    public const int FullCost = 10;  // La suma de los costos de P1 a P10.

    /// <summary>Costo de subir al peldaño <paramref name="tier"/>: 0 · 1 · 2.</summary>
    public static int Cost(int tier) => tier <= 1 ? 0 : tier >= Tiers ? 2 : 1;

    // Los peldaños con laterales (Izq + Der).
    static readonly int[] ForkTiers = { 2, 3, 5, 6, 7, 8, 9 };

    // Las 20 casillas de un rol: 3 oficios (P4) · 14 laterales, dos por peldaño de ForkTiers
    // · 3 maestrías (P10).
    static StaffNodeDef[] Role(StaffRole role, (string Name, string Text)[] oficios, (string Name, string Text)[] forks, (string Name, string Text)[] maestrias)
    {
        // Each role owns the id block b+1 to b+20, with b = role value × 20, so ids are 1-based
        // and role value 1 starts at 21. The input arrays must hold at least 3, 14 and 3 entries
        // or indexing throws, and any extra entries are ignored.
        int b = (int)role * 20;
        var list = new List<StaffNodeDef>();
        // Oficio i gets perk role×3+i, the same number its Maestría gets below, which is what lets
        // OficioOf and MaestriaOf map one perk to both nodes.
        for (int i = 0; i < 3; i++)   // P4: los 3 oficios
            list.Add(new((StaffNodeId)(b + 1 + i), role, 4, StaffSide.Oficio, oficios[i].Name, oficios[i].Text, (StaffPerk)((int)role * 3 + i)));
        // Entries i and i+1 share the rung ForkTiers[i/2], with even i on the Left and odd i on
        // the Right. So forks[0] and forks[1] are P2's two sides, and forks[12] and forks[13] are
        // P9's; these nodes carry no perk.
        for (int i = 0; i < 14; i++)   // 14 laterales, dos por peldaño
            list.Add(new((StaffNodeId)(b + 4 + i), role, ForkTiers[i / 2], i % 2 == 0 ? StaffSide.Left : StaffSide.Right, forks[i].Name, forks[i].Text, null));
        // Maestrías take ids b+18 to b+20 in the same perk order as the oficios; for example, for
        // role value 1 the perk 4 Maestría is id 39.
        for (int i = 0; i < 3; i++)   // P10: 3 maestría
            list.Add(new((StaffNodeId)(b + 18 + i), role, 10, StaffSide.Maestria, maestrias[i].Name, maestrias[i].Text, (StaffPerk)((int)role * 3 + i)));
        // All concatenates these arrays in role order, so within a block the list order is also
        // the id order.
        return list.ToArray();
    }

    // Los cuatro roles en orden: 3 oficios + 14 laterales + 3 maestrías por rol.
    public static readonly IReadOnlyList<StaffNodeDef> All = new[]
    {
        Role(StaffRole.Director,
            new[]
            {
                ("Vestuario unido", "+5 a la química del equipo."),
                ("Mano dura", "Los Boncheros crecen casi como los demás."),
                ("Promesa es promesa", "Romper una promesa de titular no baja la moral."),
            },
            new[]
            {
                ("Charla de novatos", "Los novatos de primer año crecen un 5 % más."),
                ("Sin estrellas", "El choque entre Estrellas resta la mitad de química."),
                ("Paciencia", "Los jugadores de 22 a 27 años crecen un 5 % más."),
                ("Puertas abiertas", "Jugar lejos de su región no baja la moral."),
                ("Escuela de novatos", "Los novatos de primer año crecen un 15 % más."),
                ("Café con el equipo", "La moral del equipo se asienta 2 puntos más alta."),
                ("Rutina", "Todo el equipo se lesiona un 10 % menos."),
                ("Charla en el dugout", "Las derrotas bajan la moral un 15 % menos."),
                ("Horario fijo", "Los jugadores de 25 a 27 años crecen un 20 % más."),
                ("Puño de hierro", "Las derrotas bajan la moral la mitad."),
                ("Plan de receso", "Los jugadores de 27 años o menos crecen un 3 % más."),
                ("Química de grupo", "+3 a la química del equipo."),
                ("Cuerpo sano", "Las lesiones de todo el equipo duran un 15 % menos."),
                ("Banca tranquila", "Los suplentes pierden un 20 % menos de moral por poco juego."),
            },
            new[]
            {
                ("Padre del equipo", "La química nunca baja de Normal."),
                ("El que manda", "La moral de nadie baja de Normal."),
                ("Palabra de director", "La moral de todo el equipo se asienta 6 puntos más alta."),
            }),
        Role(StaffRole.CoachPitcheo,
            new[]
            {
                ("Taller de lanzadores", "Los lanzadores de 24 años o menos crecen un 10 % más."),
                ("Brazo de goma", "Los lanzadores se lesionan un 25 % menos."),
                ("Brazo eterno", "Los lanzadores de 31 o más envejecen un 25 % más lento."),
            },
            new[]
            {
                ("Control fino", "Los lanzadores de 27 o menos ganan Control extra cada receso."),
                ("Rol claro", "Romper una promesa de rotación no baja la moral."),
                ("Agarre", "Los lanzadores de 27 o menos ganan algo de Movimiento cada receso."),
                ("Hielo en el brazo", "Los lanzadores se lesionan un 10 % menos."),
                ("Escuela de veteranos", "Los lanzadores de 25 a 27 años crecen un 12 % más."),
                ("Respeto", "La moral de los lanzadores de 30 o más se asienta 5 puntos más alta."),
                ("Piernas de lanzador", "Los lanzadores de 32 o más pierden la mitad de Resistencia por la edad."),
                ("Charla de bullpen", "Las derrotas bajan la moral de los lanzadores un 15 % menos."),
                ("Cantera de brazos", "Los lanzadores de 24 o menos crecen un 17 % más (no se suma a Taller de lanzadores)."),
                ("Bullpen unido", "Las derrotas bajan la moral de los lanzadores la mitad."),
                ("Recta viva", "Los lanzadores de 31 o más envejecen un 10 % más lento."),
                ("Reposo", "Las lesiones de los lanzadores duran un 15 % menos."),
                ("Bullpen de práctica", "Los lanzadores de 24 o menos crecen un 3 % más."),
                ("Confianza", "La moral de los lanzadores se asienta 2 puntos más alta."),
            },
            new[]
            {
                ("Fábrica de brazos", "Cada receso, un lanzador de 24 o menos sube su techo (Potencial +2, como mucho una letra)."),
                ("Hierro", "Los lanzadores se lesionan la mitad y sus lesiones duran la mitad."),
                ("Brazo de hierro", "Los lanzadores de 31 o más envejecen la mitad de rápido y no pierden Resistencia por la edad."),
            }),
        Role(StaffRole.CoachBateo,
            new[]
            {
                ("Jaula de bateo", "Los bateadores de 24 años o menos crecen un 10 % más."),
                ("Piernas frescas", "Los bateadores pierden la mitad de Velocidad por la edad."),
                ("Escuela de poder", "Los bateadores de 24 o menos ganan Poder extra cada receso."),
            },
            new[]
            {
                ("Guante y brazo", "Los bateadores de 27 o menos ganan Fildeo y Brazo extra cada receso."),
                ("Estrellas contentas", "Las Estrellas pierden la mitad de moral en la banca."),
                ("Tee de contacto", "Los bateadores de 27 o menos ganan algo de Contacto cada receso."),
                ("Buen ambiente", "La moral del equipo se asienta 3 puntos más alta."),
                ("Fuerza", "Más Poder extra cada receso, hasta los 27 años."),
                ("Charla de cajón", "Las derrotas bajan la moral de los bateadores un 15 % menos."),
                ("Piernas de atleta", "Los bateadores de 31 o más envejecen un 10 % más lento."),
                ("Turnos para todos", "Los suplentes pierden un 20 % menos de moral por poco juego."),
                ("Jaula llena", "Los bateadores de 24 o menos crecen un 17 % más (no se suma a Jaula de bateo)."),
                ("Banca viva", "Los suplentes pierden la mitad de moral por poco juego."),
                ("Brazo de jardinero", "Los bateadores pierden la mitad de Brazo por la edad."),
                ("Dugout encendido", "La moral de los bateadores se asienta 2 puntos más alta."),
                ("Swing de verano", "Los bateadores de 24 o menos crecen un 3 % más."),
                ("Camerino", "+2 a la química del equipo."),
            },
            new[]
            {
                ("Profe de veteranos", "Los bateadores de 31 o más envejecen la mitad de rápido."),
                ("Atleta completo", "Sin pérdida de Velocidad ni Brazo por la edad; envejecen un 25 % más lento."),
                ("Fábrica de jonrones", "Cada receso, un bateador de 24 o menos sube su techo (Potencial +2, como mucho una letra)."),
            }),
        Role(StaffRole.Scout,
            new[]
            {
                ("Red de provincias", "Los prospectos de otras provincias llegan al draft conocidos al 30 % (no al 20 %)."),
                ("Libreta de rivales", "Cada juego contra un rival enseña un 50 % más de él."),
                ("Olfato", "El Sub-23 crece un 10 % más."),
            },
            new[]
            {
                ("Mapa de la isla", "Los prospectos de otras provincias llegan 5 puntos más conocidos."),
                ("Los míos", "Los novatos de primer año no pierden moral por poco juego."),
                ("Cuaderno", "Cada juego contra un rival enseña un 25 % más."),
                ("Charla con los chamacos", "La moral de los de 23 o menos se asienta 2 puntos más alta."),
                ("Video", "Cada juego contra un rival enseña el doble."),
                ("Promesas contentas", "Las derrotas bajan la mitad la moral de los de 23 o menos del Roster."),
                ("Archivo de rivales", "Cada receso, los jugadores rivales quedan conocidos al menos al 35 %."),
                ("Informe al vestuario", "+3 a la química del equipo."),
                ("Gira de draft", "Los prospectos de otras provincias llegan conocidos al 45 %."),
                ("Ojo clínico", "El Sub-23 crece un 20 % más (no se suma a Olfato)."),
                ("Contactos en la EIDE", "Los prospectos de tu provincia llegan conocidos al 70 % (no al 60 %)."),
                ("Entrenador del Sub-23", "El Sub-23 crece un 3 % más."),
                ("Segunda gira", "Los prospectos de otras provincias, 5 puntos más."),
                ("Fogueo", "Los jugadores de 23 o menos del Roster crecen un 3 % más."),
            },
            new[]
            {
                ("Ojo de águila", "Ves la letra de Potencial de todo el pool y de todos los rivales; los atributos siguen en rango."),
                ("Archivo completo", "Cada receso, todos los jugadores rivales quedan conocidos al menos al 60 %."),
                ("Diamante en bruto", "Cada receso, un prospecto del Sub-23 sube su techo (Potencial +2, como mucho una letra)."),
            }),
    }.SelectMany(x => x).ToArray();

    /// <summary>Nombre corto del peldaño (la columna).</summary>
    public static string SideName(StaffRole role, StaffSide side) => (role, side) switch
    {
        (_, StaffSide.Oficio) => "Oficio",
        (StaffRole.Director, StaffSide.Left) => "Disciplina", (StaffRole.Director, StaffSide.Right) => "Vestuario",
        (StaffRole.CoachPitcheo, StaffSide.Left) => "Taller", (StaffRole.CoachPitcheo, StaffSide.Right) => "Bullpen",
        (StaffRole.CoachBateo, StaffSide.Left) => "Jaula", (StaffRole.CoachBateo, StaffSide.Right) => "Dugout",
        (StaffRole.Scout, StaffSide.Left) => "Ojo", (StaffRole.Scout, StaffSide.Right) => "Cantera",
        _ => "Maestría",
    };

    /// <summary>Qué mira cada franja (el contrato de juego que explica el fork).</summary>
    public static string SideWhat(StaffRole role, StaffSide side) => (role, side) switch
    {
        (StaffRole.Director, StaffSide.Left) => "crecimiento y lesiones",
        (StaffRole.Director, StaffSide.Right) => "moral y química",
        (StaffRole.CoachPitcheo, StaffSide.Left) => "crecimiento y edad",
        (StaffRole.CoachPitcheo, StaffSide.Right) => "moral y lesiones",
        (StaffRole.CoachBateo, StaffSide.Left) => "crecimiento y edad",
        (StaffRole.CoachBateo, StaffSide.Right) => "moral y química",
        (StaffRole.Scout, StaffSide.Left) => "draft y rivales",
        (StaffRole.Scout, StaffSide.Right) => "Sub-23 y jóvenes",
        _ => "",
    };

    /// <summary>
    /// Index id - 1 matches Role's numbering only while All lists the roles in ascending order of
    /// their numeric values, since Role places each role at value × 20. Ids outside 1 to 80 throw
    /// instead of returning a node.
    /// </summary>
    public static StaffNodeDef Def(StaffNodeId id) => (int)id is <= 0 or > 80 ? throw new ArgumentOutOfRangeException(nameof(id)) : All[(int)id - 1];

    /// <summary>
    /// This is the non-throwing form of Def's range check; CannotTake calls it first so that Def is
    /// never reached with a bad id.
    /// </summary>
    public static bool Known(StaffNodeId id) => (int)id is > 0 and <= 80;

    /// <summary>
    /// Relies on the same 20-per-role layout and returns the role's block in id order: 3 oficios,
    /// then 14 forks, then 3 Maestrías.
    /// </summary>
    public static IEnumerable<StaffNodeDef> ForRole(StaffRole r) => All.Skip((int)r * 20).Take(20);
    /// <summary>
    /// Example: perk 4 gives role 4 / 3 = 1 and slot 4 % 3 = 1, so the id is 1 × 20 + 1 + 1 = 22,
    /// the second oficio of the second block.
    /// </summary>
    public static StaffNodeId OficioOf(StaffPerk p) => (StaffNodeId)(PerkRole(p) * 20 + 1 + (int)p % 3);
    /// <summary>
    /// Same arithmetic, shifted to the Maestría slots: perk 4 maps to 20 + 18 + 1 = 39.
    /// </summary>
    public static StaffNodeId MaestriaOf(StaffPerk p) => (StaffNodeId)(PerkRole(p) * 20 + 18 + (int)p % 3);
    /// <summary>
    /// Integer division groups perks in threes, matching Role's role×3+i numbering.
    /// </summary>
    static int PerkRole(StaffPerk p) => (int)p / 3;

    /// <summary>Los ofertados en un peldaño (en P1, los 3 oficios del rol).</summary>
    public static IReadOnlyList<StaffNodeDef> At(StaffRole role, int tier) => tier is 1
        ? ForRole(role).Where(d => d.Side == StaffSide.Oficio).ToList()
        : ForRole(role).Where(d => d.Tier == tier).ToList();

    /// <summary>
    /// A member's own primary oficio counts as rung 1, where At offers it, even though its
    /// definition sits at Tier 4 like the other oficios. Every other node, including a second
    /// oficio, reports its defined tier.
    /// </summary>
    public static int TierIn(StaffMember m, StaffNodeId id) => id == OficioOf(m.Perk)?1 :
        Def(id).Tier;

    /// <summary>Por qué no puede tomar la casilla (nombre de la regla que la cierra), o null si puede.
    /// Un lado cerrado es <b>elección</b>; la Maestría requiere uno de sus dos oficios.</summary>
    public static string? CannotTake(StaffMember m, StaffNodeId id)
    {
        // The checks run in a fixed order, so the reason returned is the first rule broken;
        // unknown ids are caught here before Def, which would throw.
        if (!Known(id)) return "Casilla desconocida.";
        var d = Def(id);
        if (d.Role != m.Role) return "Esa casilla no es de su rol.";
        if (m.Has(id)) return "Ya la tiene.";
        // A member at rung 10 can take nothing further, whatever the node.
        if (m.Tier >= StaffTree.Tiers) return "Ya es Maestro: su árbol está completo.";
        // Only nodes on the rung just above the member's current tier are open; anything on a
        // lower rung was passed by.
        int next = m.Tier + 1;
        // Example: at Tier 5, the unchosen Left or Right of P3 lands here as a closed side, and
        // any untaken oficio (defined at Tier 4) lands here as a second oficio already chosen.
        if (d.Tier < next) return d.Side == StaffSide.Oficio ? "Su segundo oficio ya está elegido." : "Ese lado se cerró.";
        // Example: at Tier 3, a P5 fork is refused with a message naming P4.
        if (d.Tier > next) return $"Primero el peldaño P{next}.";
        // On P10, only the two Maestrías tied to the member's Perk or SecondPerk pass; the third
        // is refused.
        if (d.Side == StaffSide.Maestria && d.Perk != m.Perk && d.Perk != m.SecondPerk) return "La Maestría es de uno de sus dos oficios.";
        return null;
    }
    /// <summary>Las casillas que puede tomar AHORA (1-2 en el tope de un lado abierto).</summary>
    public static IReadOnlyList<StaffNodeDef> Options(StaffMember m) => m.Tier >= StaffTree.Tiers
        ? Array.Empty<StaffNodeDef>()
        : At(m.Role, m.Tier + 1).Where(d => CannotTake(m, d.Id) == null).ToList();
    /// <summary>Lo que cerró cada elección: los lados no tomados y, desde P4, las Maestrías de los oficios que no tiene.</summary>
    public static IEnumerable<StaffNodeDef> Closed(StaffMember m) =>
        ForRole(m.Role).Where(d => !m.Has(d.Id) && (d.Tier <= m.Tier
            || d.Side == StaffSide.Maestria && m.Tier >= 4 && d.Perk != m.Perk && d.Perk != m.SecondPerk));

    /// <summary>Casilla por defecto: el lado izquierdo.</summary>
    public static StaffNodeId DefaultNext(StaffMember m) => Next(m, StaffSide.Left);
    /// <summary>
    /// Picks a default node for the next rung without consulting CannotTake: None past P10, a fixed
    /// oficio at P4, the primary Maestría at P10, and otherwise the requested fork side.
    /// </summary>
    public static StaffNodeId Next(StaffMember m, StaffSide side)
    {
        int next = m.Tier + 1;
        // A finished member gets None rather than an exception.
        if (next > Tiers) return StaffNodeId.None;
        // The default second oficio is the next one in the role's cycle of three. For example,
        // perk 5 (role 1, slot 2) becomes 3 + (2 + 1) % 3 = 3, giving id 21; slot 2 wraps to slot
        // 0.
        if (next == 4) return OficioOf((StaffPerk)((int)m.Perk / 3 * 3 + ((int)m.Perk % 3 + 1) % 3));
        // At P10 it proposes the Maestría of the primary perk, never the one tied to SecondPerk.
        if (next == Tiers) return MaestriaOf(m.Perk);
        // Any side other than Right, including Oficio or Maestria, is treated as Left. First
        // throws if the rung offers no node on that side, as at P1, where At returns only oficios.
        return At(m.Role, next).First(d => d.Side == (side == StaffSide.Right ? StaffSide.Right : StaffSide.Left)).Id;
    }
}
