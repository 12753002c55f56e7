using QualeNix.Models;

namespace Alnora.Game.Duel;

/// <summary>Data of the pitcher's card screen.</summary>
public sealed record FichaPit(Player P, Team T, int Ctl, int Vel, int Mov, bool Lefty,
    int Pitches, double Fatigue, string Season, string SeasonShort);

/// <summary>Data of the batter's card screen.</summary>
public sealed record FichaBat(Player P, Team T, int Con, int Pod, int Vel, bool Lefty,
    System.Collections.Generic.IReadOnlyList<(string, int)> Today, string Season, string H2h);
