/*
 * Scripted QA run for online away handling, using QaProbe helpers to inject input, wait whole
 * frames and log. Without a spec it watches up to four rival away periods, screenshots each and
 * records whether the rival's team went to AI. With a spec it answers the first away notice with
 * K, ignores the second until disconnection, lets play go on, then presses Enter and waits to
 * regain its turn. Each step reads shared duel state (_net, _awayEndsAt, _phase, _awayCard,
 * _iaBanner) and logs it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Alnora.Game.Online;
namespace Alnora.Game.Screens
{
public partial class DuelScreen
{
/// <summary>Conductor de pruebas: traduce del lienzo a la pantalla, inyecta ratón y anota lo que pasa.</summary>
private sealed partial class QaProbe
{
    internal void Note(string s)
    {
        // The note goes both to the in-memory log and to the console.
        log.Add(s);
        GD.Print("QA sub: " + s);
    }
    /// <summary>
    /// xf maps canvas coordinates to screen coordinates by plain transform multiplication.
    /// </summary>
    internal Vector2 ToScreen(Vector2 canvas) => xf * canvas;
    internal async Task Drag(Vector2 from, Vector2 to)
    {
        Vector2 a = ToScreen(from), b = ToScreen(to);
        var move = new InputEventMouseMotion { Position = a, GlobalPosition = a };
        Input.ParseInputEvent(move);
        // Two-frame gaps keep hover, press and motion in separate frames, so each is handled
        // before the next arrives.
        await Frames(2);
        var down = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = a, GlobalPosition = a, ButtonMask = MouseButtonMask.Left };
        Input.ParseInputEvent(down);
        await Frames(2);
        // Twelve motion steps at fractions i/12 (i=6 is the midpoint); the last lands exactly on
        // b, and Relative is always one twelfth of the full delta.
        for (int i = 1; i <= 12; i++)
        {
            Vector2 c = a.Lerp(b, i / 12f);
            var step = new InputEventMouseMotion { Position = c, GlobalPosition = c, ButtonMask = MouseButtonMask.Left, Relative = (b - a) / 12f };
            Input.ParseInputEvent(step);
            await Frames(1);
        }
        await Frames(2);
        // Read before the release is parsed, so it reflects whether a drag was running while the
        // button was still held.
        bool dragging = screen._bench.Dragging;
        var up = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = b, GlobalPosition = b };
        Input.ParseInputEvent(up);
        if (!dragging) Note($"(el arrastre no empezó: {from} → {to})");
        await Frames(4);
    }
    internal async Task Frames(int n)
    {
        // Each pass waits one ProcessFrame signal; n of zero or less returns at once.
        for (int i = 0; i < n; i++) await screen.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
    }
}

/// <summary>Recorrido de ausencia en línea: sin <paramref name="spec"/> observa las esperas del rival;
/// con él ("aviso,ia") deja pasar el aviso, pulsa K, se deja desconectar y vuelve con Enter.</summary>
async void QaOnlineAway(string dir, string spec)
{
    var qa = new QaAwayRun { Screen = this, Dir = dir, Tree = (SceneTree)Engine.GetMainLoop() };
    CultureInfo ci = CultureInfo.InvariantCulture;
    // Without the --online-session argument the tag is "ventana".
    qa.Tag = QaArg("--online-session") ?? "ventana";
    if (spec == null)
    {
        // A WaitFor that returns false ends the whole routine silently, not just the current
        // round.
        for (int n = 1; n <= 4; n++)
        {
            if (!await qa.WaitFor(qa.RivalAway, 900d)) return;
            GD.Print($"QA en línea ausente: espera {n} · «{_net.RivalDirector}» · {_awayEndsAt - NetDuel.Clock:0.0} s · {qa.State()}");
            await qa.Pause(1.2);
            qa.Shot($"espera_{n}");
            if (!await qa.WaitFor(qa.RivalAwayOver, 120d)) return;
            // A null Status or Dropped set counts as not dropped.
            bool dropped = _net.Status?.Dropped?.Contains(_net.RivalTeam) ?? false;
            GD.Print($"QA en línea ausente: espera {n} terminó · {(dropped ? "la IA dirige su equipo" : "volvió")} · {qa.State()}");
            if (dropped)
            {
                await qa.Pause(1.5);
                qa.Shot($"rival_ia_{n}");
            }
        }
        return;
    }
    // Invariant culture makes "2.5,8" parse the same in any locale; with no second part, aiFor is
    // 6.
    string[] parts = spec.Split(',');
    double answerAt = double.Parse(parts[0], ci);
    double aiFor = parts.Length > 1 ? double.Parse(parts[1], ci) : 6d;
    if (!await qa.WaitFor(qa.FirstNoticeShown, 900d)) return;
    GD.Print($"QA en línea ausente: aviso 1 · {_awayEndsAt - NetDuel.Clock:0.0} s para contestar · {qa.State()}");
    // The total wait is answerAt: with 3, the shot comes at 1.2 and then 1.8 more; with 0.5, at
    // 0.5 and then 0.
    await qa.Pause(Math.Min(1.2, answerAt));
    qa.Shot("1_aviso");
    await qa.Pause(Math.Max(0d, answerAt - 1.2));
    // Captured so the log shows whether K also changed the phase or swing.
    Phase phaseBefore = _phase;
    bool swingBefore = _swingDone;
    QaKey(Key.K);
    ulong t0 = Time.GetTicksMsec();
    bool resumed = await qa.WaitFor(qa.Resumed, 10d);
    GD.Print($"QA en línea ausente: K a los {answerAt:0.0} s · reanudado {resumed} en {Time.GetTicksMsec() - t0} ms · aviso cerrado {!_awayCard.Shown} · tecla tragada (fase {phaseBefore} → {_phase}, swing {swingBefore} → {_swingDone}) · {qa.State()}");
    await qa.Pause(0.6);
    qa.Shot("2_reanudado");
    if (!await qa.WaitFor(qa.SecondNoticeShown, 900d)) return;
    ulong noticeAt = Time.GetTicksMsec();
    GD.Print($"QA en línea ausente: aviso 2 · {_awayEndsAt - NetDuel.Clock:0.0} s · sin contestar · {qa.State()}");
    await qa.Pause(1.2);
    qa.Shot("3_aviso2");
    await qa.Pause(1.6);
    qa.Shot("3_aviso2_cuenta");
    // Unlike the earlier waits, a timeout here does not stop the run; it is just logged.
    bool disconnected = await qa.WaitFor(qa.Disconnected, 120d);
    var status = _net.Status;
    // A team missing from Human counts as AI-led.
    bool aiLeads = status != null && !status.Human.GetValueOrDefault(_net.MyTeam);
    GD.Print($"QA en línea ausente: desconectado {disconnected} a los {(Time.GetTicksMsec() - noticeAt) / 1000d:0.0} s del aviso · la IA dirige {aiLeads} · franja roja {_iaBanner.Visible} · {qa.State()}");
    await qa.Pause(2d);
    qa.Shot("4_desconectado");
    // Turn-sequence snapshot, or 0 without Pa, to show how many turns ran while away.
    qa.Seq = _net.Pa?.Seq ?? 0;
    await qa.Pause(aiFor);
    GD.Print($"QA en línea ausente: el juego siguió sin mí · turnos {qa.Seq} → {_net.Pa?.Seq} · {qa.State()}");
    QaKey(Key.Enter);
    t0 = Time.GetTicksMsec();
    bool back = await qa.WaitFor(qa.Back, 10d);
    GD.Print($"QA en línea ausente: Enter → de vuelta {back} en {Time.GetTicksMsec() - t0} ms · {qa.State()}");
    await qa.Pause(1d);
    qa.Shot("5_vuelve");
    bool turn = await qa.WaitFor(qa.TurnRegained, 120d);
    GD.Print($"QA en línea ausente: recupera su turno {turn} · {qa.State()} · hecho");
}
}
}
