using QualeNix.Models;
using QualeNix.Sim.Field;

namespace QualeNix.Sim;

/// <summary>Lo que pasó en la última petición resuelta: bases y outs antes y después, resultado,
/// carreras, robo, cambio y la jugada en el campo.</summary>
public sealed class PlayReport
{
    public Player?[] BasesBefore { get; set; } = new Player?[3];
    public Player?[] BasesAfter { get; set; } = new Player?[3];
    public int OutsBefore { get; set; }
    public int OutsAfter { get; set; }
    public PaOutcome? Outcome { get; set; }
    public Player? Batter { get; set; }
    /// <summary>Los que anotaron en esta aparición, en orden.</summary>
    public List<Player> Scored { get; set; } = new();
    /// <summary>Nota para la narración (doble play, fly de sacrificio, robo en el bateo y corrido).</summary>
    public string? Note { get; set; }
    public string? FieldText { get; set; }
    /// <summary>Por qué no se aceptó el cambio pedido; null si se aplicó.</summary>
    public string? SubError { get; set; }
    public StealReport? Steal { get; set; }
    public Player? NewPitcher { get; set; }
    public bool DoublePlay { get; set; }
    public bool SacFly { get; set; }
    public FieldResult? Field { get; set; }
    public SubReport? Sub { get; set; }
    public ArcadeResult? Arcade { get; set; }
}

/// <summary>Un intento de robo de segunda.</summary>
public sealed class StealReport
{
    public Player Runner { get; set; } = null!;
    public bool Success { get; set; }
    /// <summary>La defensa tiró pitchout.</summary>
    public bool Pitchout { get; set; }
    /// <summary>Lo intentó la computadora contra la defensa humana.</summary>
    public bool ByAi { get; set; }
}
