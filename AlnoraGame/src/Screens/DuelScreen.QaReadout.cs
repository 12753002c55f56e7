/*
 * Scripted check of the swing readout in an offline duel. The script advances the duel frame by
 * frame until the user is at bat, then sets three fields with the pitch spot, the swing offset and
 * the swing direction. It saves PNG captures at set times after the readout appears. The scenes
 * run in a fixed order, each starting from the state the last one left. Along the way it times
 * frames during a replay, tests skipping a replay, checks a pitching turn for a readout that
 * should not appear, then quits. Key events can also be logged with their seat.
 */
using Godot;
using QualeNix.Sim;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;
using Alnora.Game.Ui;
using System;
using System.Linq;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>
    /// The `_qaLecStarted` flag makes a second call return at once, and a networked duel (`_net`
    /// set) never runs it.
    /// </summary>
    private async void QaLectura(string dir)
    {
        if (_qaLecStarted || _net != null)
            return;
        _qaLecStarted = true;
        // Creates the folder and any missing parents so the `SavePng` calls have somewhere to
        // write.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var tree = GetTree();
        // A capture of the screen as it is now, into dir.
        async System.Threading.Tasks.Task QaShot(string d, string name)
        {
            await Frame(tree);
            GetViewport().GetTexture().GetImage().SavePng(d.PathJoin(name + ".png"));
            GD.Print("QA lectura: " + name + ".png");
        }
        // One scene: waits for a batting turn before the pitch, has the computer pitch to x, presses the
        // swing ms off the ideal time (null takes it) with the arrow dirSwing, and captures the readout
        // at the given seconds after it appears. Returns the result, or null if no batting turn came.
        async System.Threading.Tasks.Task<ArcadeResult> QaScene(string d, string name, double x, double? ms, int dirSwing, float[] at)
        {
            // Capped at 3600 frames. It advances reveals and side changes and plays the user's own
            // pitching turns, stopping once the user is batting in `Set` with `_setDone` still
            // false.
            for (int i = 0; i < 3600 && IsInstanceValid(this) && _phase != Phase.Over && !(UserBatting && _phase == Phase.Set && !_setDone); i++)
            {
                if (_phase is Phase.Reveal or Phase.SideChange) Next();
                else if (PrePitch && !UserBatting) DebugReveal(false, 0, true);
                await Frame(tree);
            }
            if (!IsInstanceValid(this) || !(UserBatting && _phase == Phase.Set))
            {
                GD.Print($"QA lectura: {name} · no llegó un turno al bate (fase {_phase})");
                return null;
            }
            // The pitch and swing are passed through fields, not arguments, and are set only after
            // the batting `Set` phase is confirmed.
            _qaLecCall = new PitchCall(ArcadeDuel.PitchoutType(_req.Pitcher), x, 0.85, 0);
            _qaLecMs = ms;
            _qaLecDir = dirSwing;
            while (IsInstanceValid(this) && _phase is Phase.Set or Phase.Armed or Phase.Flight) await Frame(tree);
            var res = _res ?? _pendingRes;
            // Offsets are measured from `_lectAt` when the readout appeared (it is not negative).
            // Otherwise they start from now, so captures are still taken without a readout.
            float t0 = _lectAt >= 0f ? _lectAt : DuelArt.Now;
            foreach (float t in at)
            {
                while (IsInstanceValid(this) && DuelArt.Now < t0 + t) await Frame(tree);
                // The invariant culture keeps a dot in the file name, so 1.3 becomes "_1.30" in
                // any locale.
                await QaShot(d, name + "_" + t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            GD.Print($"QA lectura: {name} · {res?.Kind} · {res?.Outcome} · lectura {(_lectAt >= 0f ? "sí" : "no")} · fase {_phase}");
            return res;
        }
        await Wait(tree, 1.5);
        GD.Print("QA lectura: ajuste «Lectura del swing» " + (Settings.SwingReadout ? "sí" : "no"));

        // Frame timing during the replay runs only if this first scene reached a batting turn.
        if (await QaScene(dir, "a_ponche_tirandole", 0d, -150d, 0, new[] { AimRamp, NextBase }) != null)
        {
            ulong last = Time.GetTicksUsec();
            double worst = 0d;
            double sum = 0d;
            int frames = 0;
            int slow = 0;
            // The timing window closes 2.9 s plus `FieldFrameDelay` after the replay starts, or
            // sooner if the phase leaves `Reveal`.
            float until = _repAt + 2.9f + FieldFrameDelay;
            bool shot = false;
            while (DuelArt.Now < until && _phase == Phase.Reveal)
            {
                await Frame(tree);
                ulong now = Time.GetTicksUsec();
                // Microsecond ticks become milliseconds: a 16667 µs gap reads as 16.667 ms.
                double ms = (now - last) / 1000d;
                last = now;
                if (ms > worst)
                    worst = ms;
                sum += ms;
                frames++;
                if (ms > 25d)
                    slow++;
                if (!shot && ReplayOn && DuelArt.Now - _repAt >= 2.1f)
                {
                    shot = true;
                    await QaShot(dir, "a_ponche_tirandole_2.10");
                    // Resets the clock after the capture, so the time spent saving the PNG is not
                    // counted as a frame.
                    last = Time.GetTicksUsec();
                }
            }
            // `Math.Max` keeps the mean defined when the loop ran zero frames.
            GD.Print($"QA lectura: tiempos de la repetición · {frames} frames · media {sum / Math.Max(1, frames):0.00} ms · máx {worst:0.00} ms · >25 ms: {slow}");
        }

        await QaScene(dir, "b_ponche_mirando", 0.12, null, 0, new[] { AimRamp, 1.3f, 2.1f });
        await QaScene(dir, "c_boleto", 9.45, null, 0, new[] { AimRamp, 1.3f, 2.1f, 3.3f });
        await QaScene(dir, "d_temprano", 0d, -42d, -1, new[] { 0.25f, 0.9f });
        await QaScene(dir, "e_a_tiempo", 0.12, 0d, 1, new[] { 0.25f });
        await QaScene(dir, "f_tarde", -0.12, 30d, 0, new[] { 0.25f });

        // An empty capture list means this scene only sets up a replay for the skip test below.
        if (await QaScene(dir, "g_salto", 0d, -150d, 0, Array.Empty<float>()) != null)
        {
            // Waits up to 600 frames for the replay to start, then until it has played for 1 s.
            for (int wait = 0; wait < 600 && !ReplayOn; wait++)
                await Frame(tree);
            while (ReplayOn && DuelArt.Now - _repAt < 1f)
                await Frame(tree);
            await QaShot(dir, "g_salto_antes");
            // Taken before `NextOrSkip`, so the +0.15 s and +0.60 s captures are timed from the
            // skip itself.
            float skippedAt = DuelArt.Now;
            NextOrSkip();
            GD.Print($"QA lectura: Enter en la repetición · fase {_phase} · siguiente turno en {_nextAt - DuelArt.Now:0.00} s");
            while (DuelArt.Now < skippedAt + 0.15f)
                await Frame(tree);
            await QaShot(dir, "g_salto_+0.15");
            while (DuelArt.Now < skippedAt + 0.6f)
                await Frame(tree);
            await QaShot(dir, "g_salto_+0.60");
        }

        // Plays on, capped at 400 frames, until it is the user's own pitching turn before the
        // pitch.
        for (int step = 0; step < 400 && _phase != Phase.Over && (UserBatting || !PrePitch); step++)
        {
            if (_phase is Phase.Play or Phase.Reveal or Phase.SideChange)
                Next();
            else if (_phase == Phase.Meter && UserBatting)
                DebugReveal(false, 0, true);
            await Frame(tree);
        }

        bool done = false;
        // Pitches up to 40 times. A reveal without a replay is advanced and tried again. The first
        // replay is captured 1.3 s in, and the log notes whether a readout showed for the
        // computer's batter.
        for (int step = 0; step < 40 && !done && _phase != Phase.Over; step++)
        {
            if (!PrePitch || UserBatting)
            {
                if (_phase is Phase.Reveal or Phase.SideChange)
                    Next();
                await Frame(tree);
                continue;
            }

            DebugReveal(false, 0, true);
            if (_phase == Phase.Reveal && ReplayOn)
            {
                float repStart = _repAt;
                while (DuelArt.Now - repStart < 1.3f)
                    await Frame(tree);
                await QaShot(dir, "h_lanzador_repeticion");
                GD.Print($"QA lectura: lanzando · {_lastOutcome} · ticket del bateador IA: {(_lectAt >= 0f || _lect.Visible ? "SÍ (error)" : "no")}");
                done = true;
            }
            else if (_phase == Phase.Reveal)
            {
                Next();
            }
            await Frame(tree);
        }

        GD.Print("QA lectura: listo");
        await Wait(tree, 0.3);
        AppShutdown.Quit(tree, 0);
    }

    private void QaLogKey(InputEventKey k)
    {
        var resolved = SeatKeys.Resolve(k);
        // A null result from `SeatKeys.Resolve` makes the pattern fail, so the key is logged as
        // belonging to no seat.
        string who = resolved is { } seat ? $"{seat.Item1} {seat.Item2}" : "de nadie";
        GD.Print($"QA tecla: {(k.Pressed ? "pulsa" : "suelta")} · física {k.PhysicalKeycode} · lógica {k.Keycode} · {who} · fase {_phase}");
    }
}
