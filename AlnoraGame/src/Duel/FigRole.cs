namespace Alnora.Game.Duel;

/// <summary>Papel de una figura sobre el campo.</summary>
public enum FigRole { Fielder, Pitcher, Catcher, FirstBase, Batter, Runner }
