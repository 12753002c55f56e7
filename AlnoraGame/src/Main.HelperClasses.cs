/*
 * Small nested helpers for Main, each configured by setting its public fields before any method is
 * called. They wait a number of frames or seconds on Godot signals, read the value that follows a
 * key in a command-line argument array, and filter teams and players by whether they belong to the
 * user's team or match a role. The two QA runners run a live screen QA routine, wait for the
 * seconds given by `--wait`, then quit with exit code 0.
 */
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Screens;
using System;
using System.Globalization;
using System.Threading.Tasks;
 
namespace Alnora.Game;

public partial class Main : Control
{
    private sealed class TreeWaiter
    {
        public Main owner;

        /// <summary>
        /// Awaits ProcessFrame once per loop pass, so n of zero or less returns at once; owner must
        /// be set and inside the scene tree.
        /// </summary>
        internal async Task WaitFrames(int n) { for (int i = 0; i < n; i++) await owner.ToSignal(owner.GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        internal async Task WaitSeconds(double t) { await owner.ToSignal(owner.GetTree().CreateTimer(t), SceneTreeTimer.SignalName.Timeout);
        }
    }
    private sealed class ArgLookup
    {
        public string[] args;

        internal string Get(string k, string d) {
            // Returns the entry after the first match of k, or d when k is missing or is the last
            // entry; e.g. {"--wait","5"} gives "5", {"--wait"} gives d.
            int i = Array.IndexOf(args, k); return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : d;
        }
    }
    private sealed class CareerFilters
    {
        public Career c;

        internal bool IsRivalTeam(Team t) {
            return t.Id != c.State.UserTeamId;
        }
        internal bool IsRivalHitter(Player p) {
            return p.Status == PlayerStatus.Active && p.TeamId != c.State.UserTeamId && !p.IsPitcher;
        }
    }
    private sealed class RoleFilter
    {
        public string which;

        internal bool MatchesRole(Player p) {
            // Any value other than "pitcher", null included, selects non-pitchers.
            return p.IsPitcher == (which == "pitcher");
        }
    }
    private sealed class QaHelpers
    {
        public string[] args;
        public Main owner;

        internal string ArgOrDefault(string k, string d) {
            int i = Array.IndexOf(args, k); return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : d;
        }
        internal async Task WaitFrames(int n) { for (int i = 0; i < n; i++) await owner.ToSignal(owner.GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        internal async Task WaitSeconds(double s) { await owner.ToSignal(owner.GetTree().CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        }
    }
    private sealed class FriendlyQa
    {
        public string[] args;
        public Main owner;
        public int flagIndex;

        internal string Arg(string k, string d) {
            int i = Array.IndexOf(args, k); return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : d;
        }
        internal string Option(string k, string d) {
            int i = Array.IndexOf(args, k); return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : d;
        }
        /// <summary>
        /// args[flagIndex + 1] must exist or indexing throws; `--wait` is parsed with the invariant
        /// culture, so "2.5" works in any locale, while a non-number throws.
        /// </summary>
        internal async void Run() { await FriendlyLobbyScreen.QaLive(owner, args[flagIndex + 1], Option("--qa-run", "1"), Option("--qa-friendly-dir", "build/amistoso/live")); await owner.ToSignal(owner.GetTree().CreateTimer(double.Parse(Option("--wait", "3"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout); AppShutdown.Quit(owner.GetTree(), 0); }
    }
    private sealed class AccountQa
    {
        public string role;
        public FriendlyQa outer;

        /// <summary>
        /// Reads its arguments and owner through outer, so outer must be set first.
        /// </summary>
        internal async void Run() { await AccountScreen.QaLive(outer.owner, role, outer.Arg("--qa-run", "1"), outer.Arg("--qa-mail", "server/AlnoraServer/data/mail"), outer.Arg("--qa-account-dir", "build/cuentas/live")); await outer.owner.ToSignal(outer.owner.GetTree().CreateTimer(double.Parse(outer.Arg("--wait", "3"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout); AppShutdown.Quit(outer.owner.GetTree(), 0); }
    }
}
