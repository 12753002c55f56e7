/*
 * Immutable record types for the online service's payloads: the signed-in user's profile and
 * win/loss counts, friend lists with pending requests in both directions, and bodies for adding a
 * friend, creating a league or joining one by code.
 */
using System.Collections.Generic;

namespace QualeNix.Online;

/// <summary>
/// Fields after Email have defaults, so a caller that omits them gets false, null or zero.
/// </summary>
public sealed record MeResponse(
    System.Guid UserId, string Username, string Email,
    bool EmailVerified = false,
    string FavoriteTeam = null,
    int QuickWins = 0, int QuickLosses = 0, int LeaguesPlayed = 0);

public sealed record FriendRequestBody(string Username);

public sealed record FriendDto(
    System.Guid UserId, string Username, bool Online,
    string FavoriteTeam = null, bool Busy = false);

public sealed record FriendRequestDto(System.Guid Id, System.Guid UserId, string Username);

public sealed record FriendsResponse(
    List<FriendDto> Friends, List<FriendRequestDto> Incoming, List<FriendRequestDto> Outgoing);

public sealed record CreateLeagueRequest(string Name, string Team);
public sealed record JoinRequest(string Code, string Team);
