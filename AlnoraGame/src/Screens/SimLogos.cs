/*
 * Tracks whether every province logo has loaded, queuing them with Art and collecting finished
 * loads while the corner waits.
 */
using System.Linq;
using QualeNix.Generation;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// Los logos de todas las provincias, que la esquina pide antes de mostrarse.
internal static class SimLogos
{
    private static readonly string[] Paths =
        LeagueData.Provinces.Select(p => Art.LogoPath(p.Abbr)).ToArray();
    private static bool _ready;

    public static bool Ready
    {
        get
        {
            if (_ready) return true;
            foreach (var path in Paths)
                if (!Art.IsLoaded(path)) return false;
            // The result is cached, so once every path has loaded, later checks skip the scan.
            return _ready = true;
        }
    }

    public static void Request()
    {
        if (Ready) return;
        foreach (var path in Paths) Art.Request(path);
        Art.StartPending();
    }

    public static bool Collect()
    {
        Art.CollectStarted(2d, int.MaxValue);
        return Ready;
    }
}
