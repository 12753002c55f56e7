/*
 * Declares three immutable positional records that carry status, score and invitation data, each
 * with value-based equality.
 */
using System;
using System.Collections.Generic;

namespace QualeNix.Online;
/// <summary>
/// The last four parameters default to null, so callers can leave them out.
/// </summary>
public sealed record NetStatus(Guid Id, string State,
  Dictionary<int,bool> Human,
  Dictionary<int,bool> Present,
  string? Pending, int? PendingBy, double Clock,
  List<int>? Resumed = null, string? Reason = null,
  Dictionary<int,double>? Away = null, List<int>? Dropped = null);
public sealed record LiveGameDto(Guid Id, int GameId, string Home, string Away,
  int HomeRuns, int AwayRuns, int Inning, bool Bottom, string State);
public sealed record GameInviteDto(Guid Id, Guid LeagueId, int GameId, string From,
  string FromTeam, string ToTeam, int Jornada, double Seconds);
