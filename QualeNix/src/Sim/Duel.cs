using QualeNix.Sim.Field;

namespace QualeNix.Sim;

/// <summary>Un punto en el plano.</summary>
public readonly record struct Pt(double X, double Y)
{
    /// <summary>
    /// Euclidean distance, symmetric in its arguments; for example, (0,0) to (3,4) gives 5.
    /// </summary>
    public static double Dist(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

/// <summary>Lectura de timing del swing: calidad, etiqueta, barril y si cayó dentro de la ventana.</summary>
public readonly record struct TimingRead(double Quality, string Label, bool Barrel, bool InWindow);

/// <summary>Salida del lanzamiento: exigencia y, si la hay, precisión.</summary>
public readonly record struct PitchRelease(double Effort, double? Accuracy);

/// <summary>El contexto del momento para el duelo. <see cref="Neutral"/> usa los valores por defecto.</summary>
public sealed class DuelContext
{
    public bool Pressure;
    public bool BigGame;
    public double BatterDay;
    public double PitcherDay;
    /// <summary>
    /// Starts at 50 while the other fields start at false or 0, so a new context is not all zeros.
    /// </summary>
    public int CatcherDefense = 50;

    /// <summary>
    /// One shared instance whose fields are all public and mutable, so a change made through
    /// Neutral shows up for every caller that uses it.
    /// </summary>
    public static readonly DuelContext Neutral = new();
}

/// <summary>
/// Los números del duelo.
/// </summary>
public readonly record struct DuelNumbers(
    double Radius,
    double Window,
    double Sigma,
    double EffVelo,
    double CrossTime,
    double Eye,
    double Contact,
    double Power)
{
    /// <summary>La franja buena de la ventana.</summary>
    public double Barrel => Window * 0.35;
}

/// <summary>Adónde cae la pelota y cuándo aparece.</summary>
public readonly record struct BallShadow(Pt Center, double Radius, double AppearAt);

/// <summary>
/// Todo lo que pasó en el duelo: inputs, resultado, geometría y el lance ya terminado.
/// </summary>
public sealed class DuelResult
{
    /// <summary>
    /// Fields are plain public fields with no validation; a new result holds zeros, false and nulls
    /// until filled.
    /// </summary>
    public Pt BatAim, PitchAim, Ball;
    public double Radius, Sigma, Distance, Quality;
    public ContactKind Kind;
    public bool Took, Chase;
    public double? SwingPoint;
    public PitchRelease? Release;
    public TimingRead Timing;
    public PaOutcome Outcome;
    public BattedBall? Batted;
    public int BallCell;
    /// <summary>
    /// Any kind other than Solid or Weak, including the default value, reads as a missed swing.
    /// </summary>
    public string KindLabel => Kind switch
    {
        ContactKind.Solid => "¡Contacto sólido!",
        ContactKind.Weak => "Contacto débil",
        _ => "Swing fallido",
    };
}
