namespace Alnora.Game.Duel;

/// <summary>Una acción de la franja de control: los platos de la banca y los botones de la repetición.</summary>
public enum BenchAct { Next, SimRest, Leave, Subs, Pitcher, Pitchout, Steal, HitRun, Pause }
