using QualeNix.Season;
using QualeNix.Online;
using QualeNix.Staff;

namespace Alnora.Game.Staff;

/// <summary>
/// Online staff actions. Fire, withdraw and buy are plain commands. Extend and MakeOffer first
/// compute the persuasion verdict locally; only a persuaded answer becomes a command.
/// </summary>
public sealed class OnlineStaffActions : IStaffActions
{
    public static readonly OnlineStaffActions Instance = new();

    static int Team(Career c) => c.State.UserTeamId;

    /// <summary>
    /// Only the live career goes through GameState, reaching the host; any other career, such as a
    /// copy, has the command applied directly for the user team.
    /// </summary>
    static CommandResult Run(Career c, CareerCommand cmd)
        => ReferenceEquals(c, GameState.Career) ? GameState.Do(cmd) : cmd.Apply(c, Team(c));

    /// <summary>Plain ok/fail to the staff result the menu already reads; detail on failure.</summary>
    static StaffResult Plain(CommandResult r)
        => r.Ok ? StaffResult.Done : StaffResult.Fail(r.Error ?? "No se pudo.");

    public StaffResult Fire(Career c, int staffId) => Plain(Run(c, new StaffFire(staffId)));

    public StaffResult Extend(Career c, int staffId, int years)
    {
        // Persuasion decides; a non-signing answer never commands.
        var verdict = StaffSystem.ExtendOpinion(c, Team(c), staffId, years);
        // A refusal returns here, so the host never sees a rejected offer.
        if (!verdict.Ok) return verdict;
        var r = Run(c, new StaffExtend(staffId, years));
        // A host failure keeps the local band so the menu can still show the mood.
        if (!r.Ok) return new StaffResult(false, r.Error, verdict.Band);
        // Agreement returns the local verdict; otherwise the host's detail.
        return verdict.Band == QualeNix.Development.TradeInterest.Caliente
            ? verdict : new StaffResult(false, r.Info, verdict.Band);
    }

    public StaffResult MakeOffer(Career c, int staffId, int years)
    {
        var verdict = StaffSystem.Opinion(c, Team(c), staffId, years);
        if (!verdict.Ok) return verdict;
        var r = Run(c, new StaffMakeOffer(staffId, years));
        // On success the local verdict is returned, not anything from the host.
        return r.Ok ? verdict : new StaffResult(false, r.Error, verdict.Band);
    }

    public StaffResult WithdrawOffer(Career c, int staffId) => Plain(Run(c, new StaffWithdrawOffer(staffId)));

    public StaffResult BuyNode(Career c, int staffId, StaffNodeId node) => Plain(Run(c, new StaffBuy(staffId, node)));
}
