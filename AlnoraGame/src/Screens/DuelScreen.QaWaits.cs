/*
 * Async QA helpers for the duel screen. Wait, Frame, WaitUntil and WaitUntilState suspend a script
 * on a timer, the next process frame or a polled condition. The parameterless bool methods read
 * the network status, the _awayCard flags, the phase and the field, and serve as those conditions.
 * QaCatch and BurstSeq capture screens. QueueQaShot and MarkQaShot record a pending shot in the
 * shared _qaShot fields.
 */
using System;
using System.Collections.Generic;
using Godot;
using QualeNix.Online;
using Alnora.Game.Duel;
using Alnora.Game.Online;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    private async System.Threading.Tasks.Task Wait(SceneTree tree, double s)
    {
        // processAlways keeps the timer counting while the scene tree is paused.
        await ToSignal(tree.CreateTimer(s, processAlways: true), SceneTreeTimer.SignalName.Timeout);
    }

    private async System.Threading.Tasks.Task Frame(SceneTree tree)
    {
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// Polls ok once per process frame. The limit max is in seconds and is compared against
    /// milliseconds, so max 2.5 gives up after 2500 ms and returns false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> WaitUntil(SceneTree tree, Func<bool> ok, double max)
    {
        ulong t0 = Time.GetTicksMsec();
        while (GodotObject.IsInstanceValid(this) && !ok())
        {
            if (Time.GetTicksMsec() - t0 > max * 1000)
            {
                return false;
            }

            await Frame(tree);
        }

        // The loop also ends if this node is freed, so this check returns false in that case and
        // true only when ok held.
        return GodotObject.IsInstanceValid(this);
    }

    /// <summary>
    /// Each capture waits one frame and is tagged with a zero-padded index, so k = 7 gives "f_007".
    /// </summary>
    private async System.Threading.Tasks.Task BurstSeq(SceneTree tree, string sub, int n)
    {
        for (int k = 0; k < n; k++)
        {
            await Frame(tree);
            Burst(sub, $"f_{k:000}");
        }

        GD.Print($"QA fichas: {sub}/ ({n} cuadros)");
    }

    private string NetWhy()
    {
        // The null-conditionals let a missing Status or Pa print empty fields instead of throwing.
        return $"estado {_net.Status?.State}/{_net.Status?.Reason ?? "-"} · presente " +
               $"{_net.Status?.Present.GetValueOrDefault(_net.MyTeam)} · rival presente " +
               $"{_net.Status?.Present.GetValueOrDefault(_net.RivalTeam)} · turno " +
               $"{_net.Pa?.Seq} · fase {_phase}";
    }

    private bool RivalShowsAway()
    {
        return _awayCard.Shown && !_awayCard.Mine;
    }

    private bool RivalHidAway()
    {
        return !_awayCard.Shown;
    }

    private bool MeShowsAway()
    {
        return _awayCard.Shown && _awayCard.Mine;
    }

    private bool NotPaused()
    {
        return _net.Status?.State != "pausa";
    }

    private bool MeShowsAwayAgain()
    {
        return _awayCard.Shown && _awayCard.Mine;
    }

    private bool Dropped()
    {
        return MeDropped;
    }

    private bool StillTogether()
    {
        return !MeDropped && _net.Status?.Present.GetValueOrDefault(_net.MyTeam) == true;
    }

    /// <summary>
    /// Pass the Seq seen before acting; this stays false until a newer turn arrives that MineNow
    /// accepts.
    /// </summary>
    private bool MyTurnAfter(int seqBefore)
    {
        NetPa turn = _net.Pa;
        return turn != null && _net.MineNow(turn) && turn.Seq > seqBefore;
    }

    private void QaCatch(string dir, string tag, string name)
    {
        // Returns without writing when no directory is given or the node is already freed.
        if (dir == null || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        DirAccess.MakeDirRecursiveAbsolute(dir);
        string path = dir.PathJoin(tag + "_" + name + ".png");
        // Saves the viewport's current frame as "tag_name.png" inside dir.
        GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print("QA en línea ausente: captura " + path);
    }

    /// <summary>
    /// Unlike WaitUntil this has no time limit and ends only when ok holds or the node is freed.
    /// </summary>
    private async System.Threading.Tasks.Task WaitUntilState(SceneTree tree, Func<bool> ok)
    {
        while (GodotObject.IsInstanceValid(this) && !ok())
        {
            await Frame(tree);
        }
    }

    private bool ReviewDue()
    {
        // Opens ReviewIn seconds after _relAt and closes at 80% of the flight time. With
        // FlightTime 2.0 the window ends 1.6 s after _relAt; a negative _relAt keeps it shut.
        return !CoverUp && _phase == Phase.Flight &&
               _relAt >= 0f && DuelArt.Now - _relAt > ReviewIn &&
               _flight != null && DuelArt.Now - _relAt < _flight.FlightTime * 0.8f;
    }

    private bool Simulated7500()
    {
        return _phase == Phase.Play && _playStarted && _field != null && _field.T > 0.35;
    }

    private void RivalRefused(NetDuel net, string kind)
    {
        Log(kind == "pausa"
            ? net.RivalDirector + " no aceptó la pausa."
            : net.RivalDirector + " no aceptó simular el resto.");
    }

    private void ServerRejected(string msg)
    {
        Log(msg);
        GD.Print("En línea: el servidor rechaza · " + msg);
        NetPitchRefused(msg);
    }

    private void SimulateRestRequested()
    {
        if (IsInsideTree() && _phase != Phase.Over)
        {
            QaFrameWatch("simular resto pedido");
            SimulateRest();
        }
    }

    private void QueueQaShot(float now, string name, float after = 0.03f)
    {
        // Fires `after` seconds from now (default 0.03) and advances the step counter. MarkQaShot
        // fires immediately, and its step advance is optional.
        _qaShotPending = name;
        _qaShotAt = now + after;
        _qaShotStep = _qaShotStep + 1;
        _qaMark = now;
    }

    private void MarkQaShot(float now, string name, bool advance = true)
    {
        _qaShotPending = name;
        _qaShotAt = now;
        if (advance)
        {
            _qaShotStep = _qaShotStep + 1;
        }
        _qaMark = now;
    }

    private void QaQuit()
    {
        // Exits with status 0.
        AppShutdown.Quit(GetTree(), 0);
    }
}
