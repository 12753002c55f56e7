/*
 * Positional records that carry the data for online league actions: invites, accepting with a
 * team, readiness, advancing a step, league summaries and member listings.
 */
using System;
using System.Collections.Generic;

namespace QualeNix.Online;

public sealed record InviteRequest(string Username);
public sealed record AcceptInviteRequest(string Team);
public sealed record ReadyRequest(bool Ready);
public sealed record AdvanceRequest(string Step);

public sealed record LeagueSummary(Guid Id, string Name, string Team, bool Commissioner, string Phase, int Jornada, int Humans, int Ready, int Version);

/// <summary>
/// Record equality compares Issues by list reference, so two members whose separate lists hold the
/// same texts are not equal.
/// </summary>
public sealed record MemberDto(Guid UserId, string Username, string Team, bool Commissioner, bool Ready, bool Online, List<string> Issues);
