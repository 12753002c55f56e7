/*
 * Part of the Main control that opens online friendly games, along with helpers that inject
 * synthetic input and wait for screens. When a friendly start arrives, OnFriendlyStart rebuilds
 * the league from the shared seed off the main thread and compares its roster hash with the
 * server's. On a match it passes the league and the player's team id to ShowOnlineDuel, which
 * opens the network link and swaps in the duel screen. On a mismatch or an exception it calls
 * Friendly.LeftGame and shows the lobby in error mode. FinishFriendlyGame later leaves the game
 * and shows either the final screen or home.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Screens;

namespace Alnora.Game;

public partial class Main : Control
{
    private static readonly Godot.Vector2I SessionWindow = new(1200, 750);

    /// <summary>
    /// Returns the token after key, or an empty string when key is absent or is the last token; for
    /// example, ["--port","80"] with "--port" gives "80".
    /// </summary>
    private static string ArgValue(string key, string[] cl)
    {
        var i = Array.IndexOf(cl, key);
        return i >= 0 && i + 1 < cl.Length ? cl[i + 1] : "";
    }

    /// <summary>
    /// Same lookup as ArgValue, but returns fallback instead of an empty string.
    /// </summary>
    private static string ArgOr(string key, string fallback, string[] args)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }

    internal static string LineupText()
    {
        // Each override entry becomes the player's last name followed by the position abbreviation
        // in parentheses, joined with spaces; with no career or no override, the text is
        // "automática".
        var lineup = GameState.Career?.UserTeam.LineupOverride;
        if (lineup != null)
            return string.Join(" ", lineup.Select(x =>
                GameState.Career!.League.Player(x.PlayerId).LastName + "(" + PositionInfo.Abbr(x.Position) + ")"));
        return "automática";
    }

    internal static void SendKey(Key k, bool down)
    {
        // Both keycode fields are set so handlers that read either one see the key.
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down });
    }

    internal static void SendClick(Vector2 at, bool down)
    {
        var e = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down };
        e.Position = at;
        e.GlobalPosition = at;
        // The mask is set only on press, so a release reports no buttons held.
        e.ButtonMask = down ? MouseButtonMask.Left : default;
        Input.ParseInputEvent(e);
    }

    internal static void TapKey(Key k)
    {
        // Sends a press and then a release.
        foreach (var down in new[] { true, false })
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down });
    }

    private int OpenDialogCount() =>
        GetTree().Root.FindChildren("*", "AcceptDialog", true, false).Count;

    private async Task WaitForScreen<T>() where T : Node
    {
        // Polls for at most 3000 frames, then waits 4 more frames; it returns even if the screen
        // never appears.
        for (var i = 0; i < 3000 && _current is not T; i++)
            await WaitFrames(1);
        await WaitFrames(4);
    }

    /// <summary>
    /// A negative first value means the Continue strip, zero means the posters, and a positive
    /// value means the bar.
    /// </summary>
    internal static string DescribeFocus((int, int, int, bool) f) =>
        $"fila {f.Item1} ({(f.Item1 < 0 ? "tira Continuar" : f.Item1 == 0 ? "carteles" : "barra")}) col {f.Item2} · último cartel {f.Item3}";

    private async void OnFriendlyStart(FriendlyStartDto s)
    {
        // Ignores a second start while one is opening; the finally block clears the flag.
        if (_friendlyOpening) return;
        _friendlyOpening = true;
        try
        {
            if (_current is FriendlyLobbyScreen lo) lo.SayStarting();
            // Both sides' rosters rebuild from the seed, then check the server's roster hash.
            var (league, hash) = await Task.Run(() =>
            {
                // Runs on a worker thread so league generation does not block frames.
                var l = LeagueGenerator.Create(new Rng(s.Seed), s.Year);
                return (l, RosterHash.Of(l, s.AwayId, s.HomeId));
            });
            var hash1 = hash;
            if (hash1 != s.RosterHash)
            {
                GD.PushWarning($"Amistoso: el hash de plantillas no coincide ({hash1} ≠ {s.RosterHash})");
                Friendly.LeftGame();
                ShowFriendlyScreen(FriendlyLobbyScreen.Mode.Error,
                    "Tu juego no tiene las mismas plantillas que el servidor: actualiza el juego para jugar en línea. El partido no se abrió en tu equipo.");
                return;
            }
            var homeSide = s.HomeUserId == Friendly.Me;
            var myTid = homeSide ? s.HomeId : s.AwayId;
            // Uses the team whose abbreviation matches s.Park, otherwise the home team; TeamById
            // throws if no team has that id.
            var hostTeam = league.Teams.FirstOrDefault(t => t.Abbr == s.Park) ?? TeamById(s.HomeId, league);
            // "noche" maps to Noche, "dia" to Dia, and any other value to Tarde.
            var hour = s.Hour == "noche" ? Hour.Noche : s.Hour == "dia" ? Hour.Dia : Hour.Tarde;
            await ShowOnlineDuel(s.GameId, league, myTid,
                new DuelSetup(league, hostTeam, hour, true, null, null));
        }
        catch (OnlineError e)
        {
            Friendly.LeftGame();
            ShowFriendlyScreen(FriendlyLobbyScreen.Mode.Error, e.Message);
        }
        catch (Exception e)
        {
            GD.PushError(e.ToString());
            Friendly.LeftGame();
            // Back to the lobby with an error.
            ShowFriendlyScreen(FriendlyLobbyScreen.Mode.Error, "No se pudo abrir el amistoso.");
        }
        finally { _friendlyOpening = false; }
    }

    /// <summary>Replaces the open screen with the online duel — re-checked after the
    /// server round trip, so a duel opened a split second earlier keeps its own screen.</summary>
    public async System.Threading.Tasks.Task ShowOnlineDuel(System.Guid gameId,
        QualeNix.Models.League league, int myTeam, Alnora.Game.Screens.DuelSetup setup)
    {
        if (_current is Alnora.Game.Screens.DuelScreen) return;
        var net = await Alnora.Game.Online.NetDuel.Open(gameId, league, myTeam);
        // Checks again after the await, because another duel may have opened meanwhile; the new
        // connection is closed so it is not left open.
        if (_current is Alnora.Game.Screens.DuelScreen) { net.Close(); return; }
        Swap(new Alnora.Game.Screens.DuelScreen(this, net, setup));
    }

    /// <summary>Leaves an open friendly game: the final screen if a score came in, else home.</summary>
    private bool FinishFriendlyGame()
    {
        // Returns false when no game is open, so the caller can fall back to its own handling.
        if (Friendly.Game == null) return false;
        Friendly.LeftGame();
        if (Friendly.Score != null)
            ShowFriendlyScreen(FriendlyLobbyScreen.Mode.Final, null);
        else
            FriendlyGoHome();
        return true;
    }

    private static QualeNix.Models.Team TeamById(int id, QualeNix.Models.League league) => league.Teams.First(t => t.Id == id);
}
