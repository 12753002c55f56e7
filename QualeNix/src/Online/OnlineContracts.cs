/*
 * Immutable positional records holding a friendly-match lobby's state, a challenge's outcome and a
 * lobby-closed notice; they carry data only, without logic.
 */
namespace QualeNix.Online;

public sealed record FriendlyLobbyDto(
    Guid Id,
    Guid HostId,
    string Host,
    Guid GuestId,
    string Guest,
    string Park,
    string Hour,
    string HostSide,
    string HostTeam,
    string GuestTeam,
    bool HostReady,
    bool GuestReady,
    bool Rematch
);

/// <summary>
/// LobbyId and Reason are nullable, so consumers must handle either being absent.
/// </summary>
public sealed record FriendlyChallengeResult(
    Guid ChallengeId,
    bool Accepted,
    Guid? LobbyId,
    string? Reason
);

public sealed record FriendlyLobbyClosed(
    Guid LobbyId,
    string Reason
);
