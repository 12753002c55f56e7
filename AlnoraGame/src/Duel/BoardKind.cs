namespace Alnora.Game.Duel;

/// <summary>The park's scoreboard: a video (LED) board, a mechanical one with flip plates, or an old painted one.</summary>
public enum BoardKind { Video, Mechanical, Old }
