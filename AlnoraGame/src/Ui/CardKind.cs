using System.Collections.Generic;

namespace Alnora.Game.Ui;

/// <summary>Género de ficha: qué leyenda informativa lleva al fondo del
/// marco (el título nombra al sujeto; la leyenda, qué objeto es).</summary>
public enum CardKind { Player, Staff, Team, Game, Award, Record }
/// <summary>Tablero de récords: los tres tableros.</summary>
public enum RecordBoard { Career, Season, Game }
/// <summary>Estado de un nodo del árbol: poseído, comprable,
/// caro, de temporada, bloqueado por otro, bloqueado por él mismo, cerrado.</summary>
public enum TreeNodeState { Owned, Buyable, Expensive, Season, Blocked, Locked, Closed, Expiring }
/// <summary>Armado por pasos: el host avanza un paso por frame.</summary>
public interface IStagedBuild { IEnumerator<bool> StagedSteps(); }
