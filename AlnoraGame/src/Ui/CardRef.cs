using QualeNix.History;
using QualeNix.Season;

namespace Alnora.Game.Ui;

/// <summary>Target of a link: a card kind and id; Key and Aux carry extra data for some kinds.</summary>
public readonly record struct CardRef(CardKind Kind, int Id, string Key = "", int Aux = 0) {
    /// <summary>
    /// For Player, Staff, Team and Game, Id is the entity's id and Key and Aux keep their defaults.
    /// </summary>
    public static CardRef Player(int playerId) => new(CardKind.Player, playerId);
    /// Coaches and scouts come from the staff list, not the player roster.
    public static CardRef Staff(int staffId) => new(CardKind.Staff, staffId);
    public static CardRef Team(int teamId) => new(CardKind.Team, teamId);
    public static CardRef Game(int gameId) => new(CardKind.Game, gameId);
    /// <summary>
    /// Award has no numeric id; the award name goes in Key and Id stays 0.
    /// </summary>
    public static CardRef Award(string awardName) => new(CardKind.Award, 0, awardName);

    /// Key holds the stat; Id holds the team (0 = league-wide);
    /// Aux: bit 0 = pitching, the higher bits = the record board.
    public static CardRef Record(string stat, bool pitching,
        RecordBoard board = RecordBoard.Career, int teamId = 0) =>
        new(CardKind.Record, teamId, stat, (pitching ? 1 : 0) | ((int)board << 1));

    /// A single-game stat maps to the single-game record board.
    public static CardRef GameRecord(GameStat stat, int teamId = 0) =>
        Record(stat.ToString(), false, RecordBoard.Game, teamId);

    /// <summary>Team by abbreviation, or null when unknown or no career is loaded.</summary>
    public static CardRef? TeamOf(string abbr) {
        // With no career loaded, no team lookup is possible, so null is returned.
        if (abbr == null || GameState.Career is not QualeNix.Season.Career c) return null;
        foreach (var t in c.League.Teams)
            if (t.Abbr == abbr) return Team(t.Id);
        return null;
    }

    /// <summary>Player, only if the id exists in the league.</summary>
    public static CardRef? PlayerIf(int playerId) =>
        playerId >= 0 && GameState.Career is QualeNix.Season.Career c && c.League.Players.ContainsKey(playerId)
            ? Player(playerId) : null;

    /// <summary>
    /// Ids of zero or below are treated as no game.
    /// </summary>
    public static CardRef? GameIf(int gameId) => gameId <= 0 ? null : Game(gameId);

    // Aux: bit 0 = pitching, the higher bits = the record board.
    public bool Pitching => (Aux & 1) != 0;
    /// <summary>
    /// The shift drops the pitching bit and undoes the shift done in Record.
    /// </summary>
    public RecordBoard Board => (RecordBoard)(Aux >> 1);
}
