/*
 * Runs a QA cut-in after a home run leaves the park. It reads a mode and an optional delay from
 * QaHrCut, waits on a timer, then drives the screen with synthetic key presses or debug calls.
 * Frames are awaited between steps so the screen's own input handling and phase changes run in
 * between.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Text.Json;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    private enum Phase { Set, Pick, Meter, Armed, Flight, Play, Reveal, Over, Wait, SideChange }

    // QA: after a home run leaves the park, waits the configured delay and then
    // cuts in with a pause, an exit, the next pitch or a test play.
    private async Task RunQaHrCut()
    {
        string[] parts = QaHrCut.Split(',');
        string mode = parts[0];
        // The delay is the second comma field, parsed with the invariant culture. A missing or
        // unparseable field gives 1.0, so "salir,2.5" waits 2.5 s and "pausa" waits 1 s.
        double delay = parts.Length > 1
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed : 1.0;
        var tree = (SceneTree)Engine.GetMainLoop();
        GD.Print($"QA jonrón corte: jonrón {_qaHrCutN} · la bola salió · corto con «{mode}» en {delay:0.0} s · fase {_phase} · {(_net != null ? "en línea" : "local")}");
        // The timer is built to keep counting while the tree is paused, so the cut still fires if
        // a pause is already open.
        await ToSignal(tree.CreateTimer(delay, true, false, false), SceneTreeTimer.SignalName.Timeout);
        // The screen may have been freed or removed during the wait, so stop instead of touching
        // it.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        GD.Print($"QA jonrón corte: {mode} · ahora · fase {_phase} · jugada en el parque {_park.Playing}");
        switch (mode)
        {
            case "pausa":
                QaKey(Key.Escape);
                await Frame(tree);
                GD.Print($"QA jonrón corte: pausa abierta {PauseOpen}{(_net != null ? " (en línea el duelo sigue: el ambiente no se corta)" : "")}");
                await ToSignal(tree.CreateTimer(1.5, true, false, false), SceneTreeTimer.SignalName.Timeout);
                // Press Escape again only if the pause is still open, so a pause closed elsewhere
                // is not reopened.
                if (IsInstanceValid(this) && PauseOpen)
                {
                    QaKey(Key.Escape);
                    await Frame(tree);
                }
                GD.Print("QA jonrón corte: pausa cerrada");
                break;
            case "salir":
                QaKey(Key.Escape);
                await Frame(tree);
                await Frame(tree);
                // Down presses move from the first pause entry to "salir". If there is no such
                // entry, IndexOf gives -1 and no Down is sent.
                int exitIndex = _pause.IndexOf("salir");
                for (int k = 0; k < exitIndex; k++)
                {
                    QaKey(Key.Down);
                    await Frame(tree);
                }
                QaKey(Key.Enter);
                await Frame(tree);
                await Frame(tree);
                QaKey(Key.Right);
                await Frame(tree);
                QaKey(Key.Enter);
                await Frame(tree);
                GD.Print("QA jonrón corte: salir confirmado · " + (_net != null ? "a la liga" : "al menú"));
                break;
            case "lanzamiento":
                if (_phase == Phase.Play) Next();
                for (int k = 0; k < 4 && IsInstanceValid(this); k++)
                {
                    await Frame(tree);
                    // Only local play advances Reveal and SideChange by hand; online, the single
                    // Next request is all that is sent.
                    if (_net == null && _phase is Phase.Reveal or Phase.SideChange) Next();
                }
                if (_net != null)
                {
                    GD.Print($"QA jonrón corte: en línea, Siguiente › pedido · fase {_phase}");
                    break;
                }
                // Waits at most 600 frames for PrePitch to be true while CoverUp is false.
                for (int k = 0; k < 600 && IsInstanceValid(this) && (!PrePitch || CoverUp); k++)
                    await Frame(tree);
                // A timed-out wait is logged and no pitch is played.
                if (!IsInstanceValid(this) || !PrePitch)
                {
                    GD.Print($"QA jonrón corte: no llegó el siguiente lanzamiento (fase {_phase})");
                    break;
                }
                GD.Print($"QA jonrón corte: siguiente lanzamiento ya · fase {_phase}");
                DebugPlayOne();
                break;
            case "jugada":
                DebugPlay("grounder");
                GD.Print("QA jonrón corte: rodado de prueba en el parque (una jugada nueva)");
                break;
            default:
                GD.Print("QA jonrón corte: modo «" + mode + "» desconocido (pausa, salir, lanzamiento o jugada)");
                break;
        }
    }
}
