/*
 * Runs staff actions for a local career by forwarding each call to StaffSystem with the user's
 * team id taken from the career state, so callers never pass a team themselves.
 */
using QualeNix.Staff;

namespace Alnora.Game.Staff;

/// <summary>
/// Holds no state, so StaffActions keeps one shared instance for every offline call.
/// </summary>
public sealed class OfflineStaffActions : IStaffActions
{
    public StaffResult Fire(QualeNix.Season.Career c, int staffId) => StaffSystem.Fire(c, c.State.UserTeamId, staffId);

    public StaffResult Extend(QualeNix.Season.Career c, int staffId, int years) => StaffSystem.Extend(c, c.State.UserTeamId, staffId, years);

    public StaffResult MakeOffer(QualeNix.Season.Career c, int staffId, int years) => StaffSystem.MakeOffer(c, c.State.UserTeamId, staffId, years);

    public StaffResult WithdrawOffer(QualeNix.Season.Career c, int staffId) => StaffSystem.WithdrawOffer(c, c.State.UserTeamId, staffId);

    public StaffResult BuyNode(QualeNix.Season.Career c, int staffId, StaffNodeId node) => StaffSystem.BuyNode(c, c.State.UserTeamId, staffId, node);
}
