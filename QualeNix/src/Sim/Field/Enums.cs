namespace QualeNix.Sim.Field;

// Los enums de la jugada en el campo. Mode y Ball viajan por la red como int (RunnerFrame,
// FieldFrame): el orden no se toca.

/// <summary>Tipo de batazo según el ángulo de salida.</summary>
public enum BallKind { Grounder, LineDrive, FlyBall, Popup }

/// <summary>Lo que hace un fildeador en la jugada.</summary>
public enum FieldRole { Idle, Chase, Cover, Cutoff, Backup, Hold, Down }

/// <summary>Eventos del registro de la jugada.</summary>
public enum FieldEventKind
{
    Fielded, Run, Dive, Catch, Throw, WideThrow, ThrowError, Error, Wall, Safe, Out, HomeRun,
    GroundRuleDouble, Drop, Bounce,
}

/// <summary>Calidad de un tiro: limpio, estirando al receptor, fuera de la base o descontrolado.</summary>
public enum ThrowMiss { Clean, Stretch, OffBase, Wild }

/// <summary>Estado de un corredor. Corren (Moving) Run, Trot y Return.</summary>
public enum RunMode { Stand, Lead, Run, Return, Halfway, Trot, Wait, TagUp }

/// <summary>Dónde está la pelota: bateada, en un guante, en un tiro o muerta.</summary>
public enum BallState { Batted, Held, Thrown, Dead }
