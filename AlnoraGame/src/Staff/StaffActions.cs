/*
 * Chooses the staff action implementation and keeps one shared draft of the staff screen's
 * choices. Current uses OnlineFactory's result while an online league is loaded and that result is
 * non-null, otherwise the offline forwarder.
 */
using System.Collections.Generic;
using QualeNix.Season;
using QualeNix.Staff;
using Alnora.Game.Online;

namespace Alnora.Game.Staff;

public static class StaffActions
{
    public static System.Func<IStaffActions> OnlineFactory { get; set; }

    public static IStaffActions Current
    {
        get
        {
            if (GameState.Online != null)
            {
                IStaffActions online = OnlineFactory?.Invoke();
                if (online != null)
                {
                    return online;
                }
            }

            return OfflineImpl;
        }
    }

    private static readonly IStaffActions OfflineImpl = new OfflineStaffActions();

    // ==== el borrador del puesto ====

    private static readonly StaffDraft DraftState = new();

    /// <summary>
    /// Returns the single shared draft and resets every field whenever the league id or career
    /// name, season or phase differs from the last call; career X moving from season 3 to a new
    /// phase gets a new key and a fresh draft.
    /// </summary>
    public static StaffDraft Draft(Career c)
    {
        string key = (GameState.Online?.Id.ToString() ?? c.State.Name) + "|" + c.State.SeasonNumber + "|" + c.State.Phase;
        if (DraftState.Key != key)
        {
            DraftState.Key = key;
            DraftState.Card = 1;
            DraftState.Tab = StaffRole.Director;
            DraftState.TreeOpen = false;
            DraftState.TreeTab = StaffRole.CoachPitcheo;
            DraftState.TreeNode = StaffNodeId.None;
            DraftState.MarketStaffId = null;
            DraftState.OfferYears = 2;
            DraftState.ExtendYears.Clear();
            DraftState.InMarket = false;
            DraftState.ConfirmFire = null;
            DraftState.Placed = false;
        }

        return DraftState;
    }
}

public sealed class StaffDraft
{
    public bool TreeOpen;

    public StaffRole TreeTab = StaffRole.CoachPitcheo;

    public StaffNodeId TreeNode;

    public StaffRole Tab;

    public int Card = 1;

    public int OfferYears = 2;

    /// <summary>
    /// Years per staff id chosen for an extension; cleared with the rest of the draft.
    /// </summary>
    public readonly Dictionary<int, int> ExtendYears = new();

    public int? MarketStaffId;

    public bool InMarket;

    public int? ConfirmFire;

    public bool Placed;

    public string Key = "";
}
