using System;
using System.Collections.Generic;
using QualeNix.Sim;

namespace QualeNix.Online;

/// <summary>Everything every client needs to run one play identically.</summary>
public sealed record NetPlayStart(
    int Seq,
    DuelResult Duel,
    int?[] Fielders,
    int BatterId,
    int?[] Bases,
    bool OffenseHuman,
    bool DefenseHuman,
    double StartsIn,
    ArcadeResult? Arcade = null);

/// <summary>
/// Carries the field animation frames for one play; Seq ties them to the NetPlayStart and
/// NetPlayCmd messages that share the same play number.
/// </summary>
public sealed record NetFrames(
    int Seq,
    List<QualeNix.Sim.Field.FieldFrame> Frames);

/// <summary>A remote pilot's decision. Kind ∈ steal/hold/back/to_base/
/// advance/shift/incorporate/restore (shift/incorporate: Base = lane).</summary>
public sealed record NetPlayCmd(
    int Seq,
    string Kind,
    int Base = 0);

/// <summary>Remote-client view of a live play (no DB access).</summary>
public sealed record NetGameInfo(
    Guid Id,
    Guid LeagueId,
    int GameId,
    int Jornada,
    int HomeId,
    int AwayId,
    string HomeDirector,
    string AwayDirector);
