namespace QualeNix.Online;

/// <summary>
/// Full league view sent to members; Live is optional and defaults to null, so callers may omit it
/// when no live games are attached.
/// </summary>
public sealed record LeagueDetail(
    Guid Id,
    string Name,
    string Code,
    Guid CommissionerId,
    int Version,
    string Phase,
    int Jornada,
    List<MemberDto> Members,
    List<string> FreeTeams,
    List<string> InvitedUsernames,
    // Partidos en directo de la jornada en curso (opcional).
    List<LiveGameDto>? Live = null);

// Vista previa de una liga (join por código sin estar apuntado).
public sealed record LeaguePreview(
    Guid Id,
    string Name,
    int Humans,
    List<string> FreeTeams);

// Invitación entrante — incluye el nombre de la liga.
public sealed record InviteDto(
    Guid Id,
    Guid LeagueId,
    string LeagueName,
    string From,
    int Humans,
    string Phase,
    int Jornada,
    List<string> FreeTeams);

/// <summary>
/// Result of a player's command; Version is carried even on failure, alongside Ok and the optional
/// Error or Info texts.
/// </summary>
public sealed record CommandResponse(
    bool Ok,
    string? Error,
    string? Info,
    int Version);
