using System.Diagnostics;
using System.Text;
using Godot;

namespace Alnora.Game.Screens;

/// <summary>Minimal stage-by-stage timing for the staff pickers. Prints `qa-staff:`
/// lines when <see cref="On"/>. The gate lives here, not at the call sites.</summary>
internal static class StaffProf
{
    public static bool On;
    private static readonly StringBuilder Sb = new();
    /// <summary>
    /// _t0 is the run start used for the total, and _t is the previous mark, so each Mark reports
    /// time since the last Mark or Start.
    /// </summary>
    private static long _t0, _t;

    public static void Start()
    {
        if (!On) return;
        _t0 = _t = Stopwatch.GetTimestamp();
        Sb.Clear();
    }

    public static void Mark(string what)
    {
        if (!On) return;
        long now = Stopwatch.GetTimestamp();
        // Each entry is the name and its milliseconds to one decimal, then a separator.
        Sb.Append(what).Append(' ').Append(Stopwatch.GetElapsedTime(_t, now).TotalMilliseconds.ToString("0.0")).Append(" Â· ");
        _t = now;
    }

    public static void End(string screen)
    {
        if (!On) return;
        // The summary is printed only at End.
        GD.Print($"qa-staff:   {screen}: {Sb}total {Stopwatch.GetElapsedTime(_t0).TotalMilliseconds:0.0} ms");
    }
}
