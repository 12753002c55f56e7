namespace QualeNix.Sim;


/// <summary>Un tipo de lanzamiento, desde que el lanzador suelta la bola hasta que llega al plato.</summary>
public sealed class PitchSpec
{
    /// <summary>
    /// Index into PitchSpecs.All and into the fixed-curve cache, so a spec's Type must equal its
    /// position in All.
    /// </summary>
    public PitchType Type { get; init; }

    /// <summary>Identificador estable.</summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Display name; Nick and Trail are further labels and carry no logic in these files.
    /// </summary>
    public string Name { get; init; } = "";
    public string Nick { get; init; } = "";
    public string Trail { get; init; } = "";

    /// <summary>Rango de velocidad, en mph.</summary>
    public double MphMin { get; init; }
    /// <summary>
    /// Upper end of the speed range; MphMin holds the lower end.
    /// </summary>
    public double MphMax { get; init; }

    /// <summary>
    /// The rarity label alone does not steer the repertoire draw; RarityWeight does.
    /// </summary>
    public PitchRarity Rarity { get; init; } = PitchRarity.Comun;

    /// <summary>Punto de suelta lateral propio del tipo; null = el de siempre.</summary>
    public double? ReleaseX { get; init; }

    /// <summary>Término de desviación (la forma). Vacío = recta.</summary>
    public PathTerm[] Path { get; init; } = System.Array.Empty<PathTerm>();

    /// <summary>Perfil de velocidad normalizada (nudos U, Mult). Vacío = constante.</summary>
    public SpeedKnot[] Speed { get; init; } = System.Array.Empty<SpeedKnot>();

    /// <summary>Nudillo: overlay de cambio de dirección, aparte de Path.</summary>
    public ZigzagSpec? Zigzag { get; init; }

    /// <summary>Nudillo: pista de velocidad aleatoria según la semilla.</summary>
    public SpeedJitterSpec? Jitter { get; init; }

    /// <summary>Multiplicador de dispersión.</summary>
    public double Scatter { get; init; } = 1.0;

    /// <summary>Ventana de engaño en ms.</summary>
    public double DeceptionMs;

    /// <summary>Descripción larga del tipo (ficha/catálogo).</summary>
    public string Desc { get; init; } = "";

    /// <summary>Frase corta de la velocidad, para la ficha.</summary>
    public string SpeedText { get; init; } = "";

    /// <summary>Peso para el CPU.</summary>
    public double AiWeight = 1.0;

    /// <summary>Peso en la tirada del repertorio; la recta va aparte (0).</summary>
    public double RarityWeight = 1.0;

    /// <summary>Coste de contacto.</summary>
    public double BreakCost;

    /// <summary>
    /// Only the Bombita sets this, at 0.5; every other spec keeps 0.
    /// </summary>
    public double HangBonus;
}

/// <summary>Pista de velocidad aleatoria: número de nudos y rango del multiplicador.</summary>
public sealed record SpeedJitterSpec(int Knots, double MultMin, double MultMax);
