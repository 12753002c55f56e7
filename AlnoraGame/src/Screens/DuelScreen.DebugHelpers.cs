/*
 * Debug and QA helpers for the duel screen. They switch seats to solo mode, format floats, read
 * audio bus state, build and check scripted field plays, and inject synthetic key events. Each
 * public Debug* wrapper packs its arguments into a DebugPlayArgs and passes it by ref to a private
 * helper that reads only the fields it needs. Key injection goes through Godot's
 * Input.ParseInputEvent as a press event followed by a release event.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game;
using Alnora.Game.Online;
using Alnora.Game.Seats;

namespace Alnora.Game.Screens;

public partial class DuelScreen
{
    void SoloSeats()
    {
        // Sets solo mode and clears QaRun before ReleaseFaces runs.
        SeatKeys.Mode = SeatMode.Solo;
        SeatKeys.QaRun = null;
        ReleaseFaces();
    }

    /// <summary>
    /// Four fixed decimals with the invariant culture, so 0.5f becomes "0.5000" even where the
    /// locale uses a decimal comma.
    /// </summary>
    internal static string Dense(float v) => v.ToString("0.0000", CultureInfo.InvariantCulture);

    /// <summary>Señal de volumen de un bus por su nombre: NaN si el bus no existe.</summary>
    internal static (float Db, bool Muted) BusVol(string name)
    {
        // GetBusIndex returns -1 for an unknown name, which yields NaN and muted true instead of
        // reading a bus.
        int i = AudioServer.GetBusIndex(name);
        return i < 0 ? (float.NaN, true) : (AudioServer.GetBusVolumeDb(i), AudioServer.IsBusMute(i));
    }

    /// <summary>Lo que la jugada de prueba (DebugPlay) comparte con sus ayudantes: la petición, la
    /// liga, las bases, el parque y el tipo de jugada.</summary>
    struct DebugPlayArgs
    {
        public PaRequest r;
        public League league;
        public Player[] bases;
        public string abbr, kind;
    }

    /// <summary>
    /// Returns the on-deck player at index i, or the batter when the list is too short; with two on
    /// deck, i = 2 yields the batter.
    /// </summary>
    static Player DebugRunner(int i, PaRequest r, League league)
    {
        var a = new DebugPlayArgs { r = r, league = league };
        return OnDeckAt(i, ref a);
    }

    static FieldSetup DebugFieldSetup(BattedBall b, PaRequest r, League league, Player[] bases, string abbr, string kind)
    {
        var a = new DebugPlayArgs { r = r, league = league, bases = bases, abbr = abbr, kind = kind };
        return BuildFieldSetup(b, ref a);
    }

    static bool DebugPlayMatches(FieldResult res, string kind)
    {
        var a = new DebugPlayArgs { kind = kind };
        return LabelIs(res, ref a);
    }

    static bool DebugPlayShows(FieldPlay f, string kind)
    {
        var a = new DebugPlayArgs { kind = kind };
        return PlayShows(f, ref a);
    }

    static Player OnDeckAt(int i, ref DebugPlayArgs a) => a.r.OnDeck.Count > i ? a.r.OnDeck[i] : a.r.Batter;

    static FieldSetup BuildFieldSetup(BattedBall b, ref DebugPlayArgs a) => new()
    {
        Geo = new FieldGeometry(a.abbr),
        Fielders = FieldersOf(a.r, a.league),
        Batter = a.r.Batter,
        BatSide = BattedBallModel.Side(a.r.Batter, a.r.Pitcher),
        Bases = (Player?[])a.bases.Clone(),
        Outs = a.kind is "dp" or "sacfly"
            ? 0
            : (a.kind == "slide3b" || a.kind == "slidehome" ? 2 : a.r.Outs),
        Ball = b,
        DebugError = a.kind == "error",
        DebugMiss = a.kind switch { "stretch" => 1.0, "offbase" => 2.2, "wild" => 4.0, _ => null },
    };

    static bool LabelIs(FieldResult res, ref DebugPlayArgs a)
    {
        // A double must actually be a double.
        if (a.kind == "double")
        {
            // A "double" needs a Double outcome, a first Final entry of 2 and no errors; every
            // other kind needs at least one error and a first Final entry of 1 or more.
            return res.Outcome == PaOutcome.Double && res.Final[0] == 2 && res.Errors.Count == 0;
        }

        return res.Errors.Count > 0 && res.Final[0] >= 1;
    }

    static bool PlayShows(FieldPlay f, ref DebugPlayArgs a)
    {
        bool shows = false;
        double reached = -1.0;
        foreach (FieldEvent e in f.Events)
        {
            // Dive kinds return on the first Dive event: fielders below 6 match "dive", and 6 or
            // above match "layout".
            if (a.kind == "dive" && e.Kind == FieldEventKind.Dive && e.Fielder < 6)
            {
                return true;
            }

            if (a.kind == "layout" && e.Kind == FieldEventKind.Dive && e.Fielder >= 6)
            {
                return true;
            }

            // "slide3b" watches bag 3 and runner 1; every other kind, including unmatched dive
            // kinds, watches bag 4 and runner 2.
            int bag = a.kind == "slide3b" ? 3 : 4;
            int runner = a.kind == "slide3b" ? 1 : 2;
            // Only the first catch at the bag sets the reference time.
            if (e.Kind == FieldEventKind.Catch && e.Base == bag && reached < 0.0)
            {
                reached = e.T;
            }

            // For example, a catch at T = 3.0 followed by a safe at 3.8 gives a gap of 0.8 and
            // counts, while a safe at 3.5 does not.
            if (reached >= 0.0
                && (e.Kind == FieldEventKind.Safe || e.Kind == FieldEventKind.Out)
                && e.Base == bag && e.Runner == runner && e.T - reached >= 0.7)
            {
                shows = true;
            }
        }

        return shows;
    }

    /// <summary>Inyecta una tecla lógica por el parser de entrada.</summary>
    internal static void QaKey(Key phys, Key logical, bool down)
        => Input.ParseInputEvent(new InputEventKey
        {
            PhysicalKeycode = phys,
            Keycode = logical == 0 ? phys : logical,
            Pressed = down,
        });

    /// <summary>La tecla que el asiento mapea a una acción.</summary>
    internal static Key SeatKey(Seat s, SeatAction a)
        => SeatKeys.GodotKey(SeatKeys.MapOf(s).Primary(s, a).Key);

    /// <summary>
    /// Maps keypad keys to their navigation equivalents and returns Key.None for anything else.
    /// </summary>
    internal static Key PhysEquiv(Key kp) => kp switch
    {
        Key.Kp8 => Key.Up,
        Key.Kp2 => Key.Down,
        Key.Kp4 => Key.Left,
        Key.Kp6 => Key.Right,
        Key.Kp7 => Key.Home,
        Key.Kp9 => Key.Pageup,
        Key.Kp0 => Key.Insert,
        _ => Key.None,
    };

    /// <summary>Pulso completo (down+up) de un teclazo.</summary>
    internal static void QaPress(Key k)
    {
        // A full keystroke is a press event followed by a release event for the same key.
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }

    /// <summary>La alineación en etiquetas.</summary>
    internal static string QaNombres(LiveLineup l) => string.Join(" ", l.Order.Select(p => p.LastName));

    /// <summary>
    /// Sends the same press and release pair as QaPress.
    /// </summary>
    internal static void QaPick(Key k)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }

}
