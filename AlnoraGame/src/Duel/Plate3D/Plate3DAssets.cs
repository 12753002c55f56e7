/*
 * Starts background loads for a fixed list of scene paths once, reports whether any of them are
 * still in flight, and hands out scenes while caching each resolved resource by path. Request runs
 * only once. Scene calls it, so the first lookup starts every load, and Loaded stays false until
 * then.
 */
using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// The 3D on-deck (2026-08-13). Every model the plate needs is pulled once, on background
/// threads, the first time anyone asks, so every later reach is instant.
/// </summary>
public static class Plate3DAssets
{
    public const string Batter = "res://assets/players3d/player.glb";
    public const string Pitcher = "res://assets/players3d/player_pitcher.glb";
    public const string Fielder = "res://assets/players3d/player_pitcher_static.glb";
    public const string StadiumIND = "res://assets/parks3d/IND/stadium_IND.glb";
    public const string Fans = "res://assets/parks3d/crowd/crowd_fans.glb";
    public const string Cards = "res://assets/parks3d/crowd/crowd_cards.glb";

    private static readonly string[] All =
        { Batter, Pitcher, Fielder, StadiumIND, Fans, Cards };

    private static readonly Dictionary<string, Resource> _got = new();
    private static bool _requested;

    public static void Request()
    {
        if (_requested) return;
        _requested = true;
        foreach (var p in All)
            if (ResourceLoader.Exists(p))
                ResourceLoader.LoadThreadedRequest(p, "", true);
    }

    public static bool Loaded
    {
        get
        {
            if (!_requested) return false;
            // A path counts as finished once it is cached, missing, or no longer InProgress, so a
            // failed load does not hold Loaded false.
            foreach (var p in All)
                if (!_got.ContainsKey(p) && ResourceLoader.Exists(p) &&
                    ResourceLoader.LoadThreadedGetStatus(p) == ResourceLoader.ThreadLoadStatus.InProgress)
                    return false;
            return true;
        }
    }

    public static PackedScene Scene(string path)
    {
        if (_got.TryGetValue(path, out var cached)) return cached as PackedScene;
        if (!ResourceLoader.Exists(path)) return null;
        Request();
        // A load that has finished or is still running is taken from the threaded loader, which
        // waits if needed; any other status falls back to a blocking load.
        var st = ResourceLoader.LoadThreadedGetStatus(path);
        var r = (st == ResourceLoader.ThreadLoadStatus.Loaded ||
                 st == ResourceLoader.ThreadLoadStatus.InProgress)
            ? ResourceLoader.LoadThreadedGet(path)
            : GD.Load(path);
        // Null results are not cached, so a later call tries again.
        if (r != null) _got[path] = r;
        return r as PackedScene;
    }
}
