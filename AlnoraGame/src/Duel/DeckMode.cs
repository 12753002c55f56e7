namespace Alnora.Game.Duel;

/// <summary>Which card deck the duel controls show: none, the pitch fan, the bat cards or the play cards.</summary>
public enum DeckMode { None, Pitch, Bat, Play }
