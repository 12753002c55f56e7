namespace QualeNix.Sim;

// Los enums del duelo y del motor. PitchType se guarda como int en las partidas y como nombre en
// rosters.json; los demás viajan por la red como int: el orden no se toca.

/// <summary>
/// Tipo de lanzamiento. El orden es el de <see cref="PitchSpecs.All"/>: la ficha de cada tipo está
/// en la posición (int)Type.
/// </summary>
public enum PitchType { Recta, Slider, Curva, Cambio, Sinker, Cutter, Splitter, Nudillo, Tirabuzon, Bombita }

/// <summary>Resultado de una aparición al plato.</summary>
public enum PaOutcome
{
    Single, Double, Triple, HomeRun, Walk, HitByPitch, Strikeout, StrikeoutLooking,
    GroundOut, FlyOut, LineOut, PopOut, FoulOut, InPlay, ReachedOnError, FieldersChoice,
}

/// <summary>Calidad del contacto del swing; Miss es el valor por defecto.</summary>
public enum ContactKind { Miss, Weak, Solid, Barrel }

/// <summary>Cambio de alineación: un jugador de la banca entra por un puesto, o dos cambian de posición.</summary>
public enum SubKind { Replace, Swap }

/// <summary>La respuesta del humano a la petición del turno; Pitch es la de siempre.</summary>
public enum PaAction { Pitch, ChangePitcher, Substitute, Steal }

/// <summary>Rareza del tipo de lanzamiento: solo una etiqueta.</summary>
public enum PitchRarity { Comun, Medio, Raro }

/// <summary>Forma de un término de la trayectoria: quiebre, arco o vaivén.</summary>
public enum PathKind { Break, Arc, Sine }

/// <summary>Hacia dónde desvía un término: al lado del guante o al del brazo.</summary>
public enum PitchSide { Glove, Arm }

/// <summary>Cómo se reparte un quiebre en su tramo: tarde (potencia) o suave y de golpe (sale rápido).</summary>
public enum BreakShape { Late, Ease }
