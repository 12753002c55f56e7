/*
 * LineupSlot pairs a player with a fielding position; Team carries club identity, colours,
 * strength and budget, plus nullable lineup, rotation and closer overrides.
 */
namespace QualeNix.Models;

public sealed class LineupSlot
{
    public int PlayerId { get; set; }
    public Position Position { get; set; }
}

public sealed class Team
{
    public int Id { get; set; }
    public string Abbr { get; set; } = "";
    public string Province { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Ballpark { get; set; } = "";
    public Zone Zone { get; set; }
    public string PrimaryColor { get; set; } = "#333333";
    public string SecondaryColor { get; set; } = "#FFFFFF";
    public int Strength { get; set; } = 50;
    public int Budget { get; set; }
    public List<LineupSlot>? LineupOverride { get; set; }
    public List<int>? RotationOverride { get; set; }
    public int? CloserOverride { get; set; }
    public int RotationIndex { get; set; }

    /// <summary>
    /// The shown name is the province, not the nickname or abbreviation.
    /// </summary>
    public string DisplayName => Province;
}
