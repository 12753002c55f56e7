/*
 * Holds a fixed table of stadium profiles keyed by abbreviation. For returns the listed profile
 * or, for any other abbreviation, a blank placeholder. All is built first, ByAbbr indexes it, and
 * For reads only that index.
 */
namespace QualeNix.Generation;

public static class StadiumData
{
    /// <summary>
    /// Turns (A, D) tuples into FenceVertex values in the same order. Every Fence written in All
    /// starts at A = -45, ends at A = 45 and rises in between.
    /// </summary>
    private static FenceVertex[] F(params (double A, double D)[] v) =>
        Array.ConvertAll(v, x => new FenceVertex(x.A, x.D));
    /// <summary>
    /// Five nulls, matching the five-entry int?[] that each listed profile passes. This one array
    /// is shared by every fallback profile.
    /// </summary>
    private static readonly int?[] Unknown = { null, null, null, null, null };
    /// <summary>
    /// Note list for fallback profiles, in the same form as the per-stadium note lists. It is also
    /// shared by every fallback.
    /// </summary>
    private static readonly string[] AllPending = { "inauguración", "capacidad", "cercas" };

    /// <summary>
    /// Sixteen profiles, each under a distinct abbreviation. In the five-entry arrays a null marks
    /// a value not given: thirteen entries give only the first, middle and last, IJV only the
    /// middle, and IND and HOL all five. IND and LTU set no Fence, so theirs is whatever
    /// StadiumProfile defaults to.
    /// </summary>
    public static readonly IReadOnlyList<StadiumProfile> All = new List<StadiumProfile>
    {
        new("PRI", "Capitán San Luis", "", "Pinar del Río", 1969, 9534,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Arc, null,
           new[] { "capacidad (9 534 / 8 000 / 15 000)", "callejones", "tipo de gradas", "torres de luz" })
           { Fence = F((-45, 327), (-10.4, 394), (9.6, 400), (45, 317)) },
        new("ART", "26 de Julio", "", "Artemisa", 1978, 6000,
           new int?[] { 326, null, 405, null, 326 }, StandsShape.Arc, null,
           new[] { "callejones", "tipo de gradas", "torres de luz (reconstrucción tras Rafael)" })
           { Fence = F((-45, 326), (-10, 405), (8, 405), (45, 326)) },
        new("IND", "Latinoamericano", "El Coloso del Cerro", "La Habana", 1946, 55000,
           new int?[] { 325, 345, 400, 345, 325 }, StandsShape.Horseshoe, null,
           new[] { "torres de luz actuales (8 en 1946)", "fuente primaria de callejones 345", "capacidad (55 000 / 45 047)" }),
        new("MAY", "Nelson Fernández", "", "San José de las Lajas", 1960, 3000,
           new int?[] { 325, null, 410, null, 325 }, StandsShape.Arc, null,
           new[] { "callejones", "tipo de gradas", "torres de luz" })
           { Fence = F((-45, 331), (-7.8, 419), (8, 412), (45, 343)) },
        new("MTZ", "Victoria de Girón", "El Palacio de los Cocodrilos", "Matanzas", 1977, 22000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Horseshoe, 10,
           new[] { "capacidad (22 000 / 25 000 / 30 000)", "jardín central (397 / 400)", "callejones" })
           { Fence = F((-45, 303), (-12.5, 388), (7.5, 388), (45, 315)) },
        new("IJV", "Cristóbal Labra", "El paraíso de los jonrones", "Nueva Gerona", 1957, 5000,
           new int?[] { null, null, 400, null, null }, StandsShape.Arc, null,
           new[] { "cercas actuales (antes de 2003: 320/390/310)", "capacidad (3 500 / 5 000)", "tipo de gradas", "torres de luz" })
           { Fence = F((-45, 332), (-29, 371), (-17.5, 397), (-7.5, 400), (2.7, 394), (17.5, 361), (25, 338), (45, 325)) },
        new("CFG", "5 de Septiembre", "El Coloso de Cienfuegos", "Cienfuegos", 1977, 30000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Horseshoe, null,
           new[] { "capacidad (30 000 / 15 600)", "callejones", "torres de luz" })
           { Fence = F((-45, 326), (-14.3, 386), (-10.6, 396), (-1.2, 404), (5.6, 398), (12.5, 387), (45, 317)) },
        new("SSP", "José Antonio Huelga", "El Coloso de los Olivos", "Sancti Spíritus", 1991, 15000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Grandstand, 6,
           new[] { "capacidad (7 505 / 15 000)", "día de inauguración (19 / 21 julio)", "callejones" })
           { Fence = F((-45, 336), (-12.5, 395), (0, 400), (12.5, 395), (45, 331)) },
        new("VCL", "Augusto César Sandino", "", "Santa Clara", 1966, 18000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Grandstand, 10,
           new[] { "capacidad (18 000 / 20 000)", "tipo de gradas", "callejones" })
           { Fence = F((-45, 336), (-11.2, 399), (-1.6, 406), (9.6, 402), (45, 324)) },
        new("CAV", "José Ramón Cepero", "El Cepero", "Ciego de Ávila", 1964, 12000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Grandstand, null,
           new[] { "capacidad (12 000 / 13 000)", "tipo de gradas", "torres de luz", "callejones" })
           { Fence = F((-45, 322), (-7, 401), (5, 400), (45, 327)) },
        new("CMG", "Cándido González", "El Cándido", "Camagüey", 1965, 15000,
           new int?[] { 325, null, 405, null, 325 }, StandsShape.Grandstand, null,
           new[] { "cercas (bandas 325 / 334 / 346; centro 405 / 407)", "tipo de gradas", "torres de luz" })
           { Fence = F((-45, 324), (-9.5, 402), (10, 402), (45, 318)) },
        new("LTU", "Julio Antonio Mella", "", "Las Tunas", 1945, 13000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Grandstand, null,
           new[] { "año del estadio actual", "tipo de gradas", "torres de luz", "callejones" }),
        new("HOL", "Calixto García", "", "Holguín", 1979, 30000,
           new int?[] { 325, 380, 400, 380, 325 }, StandsShape.Horseshoe, 10,
           new[] { "segunda fuente para callejones 380", "confirmar gradas en jardines", "capacidad (30 000 / 18 000)", "estado de las torres" })
           { Fence = F((-45, 318), (-20, 364), (-12.5, 384), (7.5, 381), (45, 315)) },
        new("GRA", "Mártires de Barbados", "", "Bayamo", 1956, 15000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Arc, null,
           new[] { "bandas (325 / 330)", "torres de luz", "callejones" })
           { Fence = F((-45, 323), (-40, 329), (-30, 350), (-18, 359), (-10, 371), (-4.3, 379), (6.5, 382), (12, 376), (20, 363), (30, 357), (40, 340), (45, 331)) },
        new("SCU", "Guillermón Moncada", "El Guillermón", "Santiago de Cuba", 1964, 25000,
           new int?[] { 330, null, 405, null, 330 }, StandsShape.Grandstand, 8,
           new[] { "año de inauguración (1961 / 1962 / 1964)", "capacidad (15 000 / 25 000)", "callejones" })
           { Fence = F((-45, 319), (-8.4, 404), (7.2, 410), (45, 323)) },
        new("GTM", "Nguyen Van Troi", "", "Guantánamo", 1965, 14000,
           new int?[] { 325, null, 400, null, 325 }, StandsShape.Grandstand, null,
           new[] { "capacidad (12 000 / 14 000)", "tipo de gradas", "torres de luz", "callejones" })
           { Fence = F((-45, 309), (-10.1, 387), (6.9, 384), (45, 308)) }
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All or it would read a
    /// null list. ToDictionary throws on a repeated abbreviation, which would stop the type from
    /// initializing.
    /// </summary>
    private static readonly Dictionary<string, StadiumProfile> ByAbbr = All.ToDictionary(s => s.Abbr);
    /// <summary>
    /// A known abbreviation returns the same shared profile object from All. Any other abbreviation
    /// gets a new profile with that abbreviation, empty text, null in the nullable slots, Arc
    /// stands, Unknown and AllPending. A null abbr throws from TryGetValue.
    /// </summary>
    public static StadiumProfile For(string abbr) =>
        ByAbbr.TryGetValue(abbr, out var s) ? s :
        new StadiumProfile(abbr, "", "", "", null, null, Unknown, StandsShape.Arc, null, AllPending);
}
