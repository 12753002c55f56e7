using QualeNix.Models;
using QualeNix.Sim.Field;

namespace QualeNix.Sim;

/// <summary>
/// Lo que el jugador hace durante un <b>duelo de bateo</b> interactivo (el modo arcade).
/// </summary>
public readonly record struct SwingInput(bool Swung, double TimingErrMs, int Dir)
{
    /// <summary>No swing (takes the pitch).</summary>
    public static readonly SwingInput Take = new(false, 0, 0);

    /// <param name="timingErrMs">Reaction error in ms, signed: &gt;0 late, &lt;0 early.</param>
    /// <param name="dir">Steering, clamped to -1, 0 or 1.</param>
    public static SwingInput Press(double timingErrMs, int dir = 0) => new(true, timingErrMs, Math.Clamp(dir, -1, 1));
}

/// <summary>
/// The at-bat outcome plus the interactive details: the call, where the pitch crossed the plate,
/// the swing, the timing window, the miss distance, and — if it was put in play — the batted ball.
/// </summary>
public sealed class ArcadeResult
{
    /// <summary>
    /// The call that counts for the at-bat; every other member here only explains how it came
    /// about.
    /// </summary>
    public PaOutcome Outcome { get; set; }

    /// <summary>You didn't swing. Kept distinct from a miss for the descriptive text.</summary>
    public bool Took { get; set; }

    /// <summary>Where the pitch CROSSED the plate.</summary>
    public bool InZone { get; set; }

    /// <summary>Miss distance in feet.</summary>
    public double OutDist { get; set; }

    /// <summary>
    /// Holds the swing as entered; when Took is true this is expected to be SwingInput.Take, with
    /// Swung false and zero error.
    /// </summary>
    public SwingInput Swing { get; set; }

    /// <summary>Timing window in ms.</summary>
    public double WindowMs { get; set; }

    /// <summary>
    /// Kept next to WindowMs so the timing window actually applied to this swing can be shown
    /// beside the nominal one.
    /// </summary>
    public double EffWindowMs { get; set; }

    /// <summary>press − ideal release (ms; &gt; 0 late, &lt; 0 early).</summary>
    public double Error { get; set; }

    /// <summary>Contact quality 0..1.</summary>
    public double Quality { get; set; }

    /// <summary>Batted-ball summary (null on a swing-and-miss).</summary>
    public BattedBall? Batted { get; set; }

    /// <summary>The pitch's flight: what was thrown and where it crossed the plate.</summary>
    public PitchFlight Flight { get; set; } = null!;

    /// <summary>
    /// Stays Miss unless set otherwise; KindLabel reports "Swing fallido" for Miss and any kind
    /// other than Solid or Weak, and Took overrides it.
    /// </summary>
    public ContactKind Kind { get; set; } = ContactKind.Miss;

    /// <summary>Descriptive text for the call ("Sin swing" if you didn't press).</summary>
    public string KindLabel => Took ? "Sin swing" : Kind switch
    {
        ContactKind.Solid => "Contacto sólido",
        ContactKind.Weak  => "Contacto débil",
        _ => "Swing fallido",
    };
}
