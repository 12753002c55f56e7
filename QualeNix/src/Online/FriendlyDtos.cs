namespace QualeNix.Online;

/// <summary>
/// Comienzo de un amistoso (mensaje <c>FriendlyStart</c>): con la semilla y el año cada cliente
/// rehace la liga con LeagueGenerator y comprueba <see cref="RosterHash"/>. GameId es la partida
/// en vivo a la que se une con JoinGame; los directores son los nombres de usuario.
/// </summary>
public sealed record FriendlyStartDto(
    Guid GameId,
    Guid LobbyId,
    ulong Seed,
    int Year,
    string RosterHash,
    string Park,
    string Hour,
    int HomeId,
    int AwayId,
    string Home,
    string Away,
    Guid HomeUserId,
    Guid AwayUserId,
    string HomeDirector,
    string AwayDirector);

/// <summary>Final de un amistoso (mensaje <c>FriendlyEnded</c>).</summary>
public sealed record FriendlyEndedDto(Guid GameId, int AwayRuns, int HomeRuns);
