using System.Collections.Generic;

namespace QualeNix.Online;

// The wire image of one staff member, sent as a flat record.
public sealed record StaffMemberDto(
    int Id,
    string Name,
    int Face,
    Staff.StaffRole Role,
    Staff.StaffPerk Perk,
    Models.Personality Personality,
    string Home,
    string Team,
    int Contract,
    bool Expiring,
    bool Maestro,
    string MaestroWith,
    string LeftTeam,
    List<Staff.StaffNodeId> Path,
    int Tier
);
