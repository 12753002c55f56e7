using System;
using System.IO;
using System.Threading.Tasks;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// QA puntual de los 6 estilos de bola, congelando el estado justo cuando la
/// bola está en un punto representativo y capturando el cuadro de todos los
/// estilos en ese mismo frame. Así se comparan sin que la animación y la
/// captura se desfasen.
/// </summary>
public partial class BallStyleQa : Node
{
    private readonly string _dir;
    private bool _busy;
    private readonly float[] _start = [-9f, -9f];
    private readonly int[] _i = new int[2];
    private readonly int[] _n = new int[2];

    /// <summary>
    /// Seconds after a throw starts at which a shot is taken; index 0 of each per-channel array is
    /// the throw, index 1 the rally.
    /// </summary>
    private static readonly float[] PitchT = { .14f, .30f, .42f, .48f };
    private static readonly float[] PlayT = { .25f, .70f, 1.30f, 2f, 2.8f, 3.6f, 4.4f, 5.2f, 6.2f };

    public BallStyleQa(string dir) { _dir = dir; Directory.CreateDirectory(dir); }

    public override void _Process(double delta)
    {
        if (_busy) return;
        float now = DuelArt.Now;
        for (int k = 0; k < 2; k++)
        {
            // A new positive start time from BallLook opens a new run; -9 means no run seen yet,
            // and only runs 1 and 2 are captured.
            if (BallLook.QaStart[k] != _start[k] && BallLook.QaStart[k] > 0f)
            { _start[k] = BallLook.QaStart[k]; _i[k] = 0; _n[k]++; }
            float[] pts = k == 0 ? PitchT : PlayT;
            if (_n[k] == 0 || _n[k] > 2 || _i[k] >= pts.Length) continue;
            // Skip unless BallLook reported the ball within the last 0.05 s, so shots are only
            // taken while the ball is being drawn.
            if (now - BallLook.QaLast[k] > 0.05f) continue;
            if (now - _start[k] < pts[_i[k]]) continue;
            Capture((k == 0 ? "lanz" : "juego") + _n[k] + "_" + _i[k].ToString("00"), k);
            _i[k]++;
            // At most one capture starts per frame; _busy then blocks the rest until it finishes.
            return;
        }
    }

    /// <summary>Redibuja todo el árbol (marcadores, efectos, figuras).</summary>
    private static void RedrawAll(Node n)
    {
        if (n is CanvasItem c) c.QueueRedraw();
        foreach (Node hijo in n.GetChildren()) RedrawAll(hijo);
    }

    /// <summary>Muestra cada estilo en el mismo frame congelado y lo guarda.</summary>
    private async Task Capture(string name, int k)
    {
        _busy = true;
        bool wasFrozen = DuelArt.Frozen;
        DuelArt.Freeze(true);          // quieto para poder capturar con calma
        int keep = BallLook.Style;
        for (int s = 0; s < 6; s++)
        {
            BallLook.Style = s;
            RedrawAll(GetTree().Root);
            // Waiting three drawn frames lets the queued redraw with the new style reach the
            // viewport texture before it is read.
            for (int f = 0; f < 3; f++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Image img = GetViewport().GetTexture().GetImage();
            string f2 = Path.Combine(_dir, $"{name}_s{s}.png");
            img.SavePng(f2);
            var c = BallLook.QaC[k];
            System.IO.File.AppendAllText(Path.Combine(_dir, "balls.txt"),
                FormattableString.Invariant($"{name} s{s} x={c.X:0.0} y={c.Y:0.0} r={BallLook.QaR[k]:0.00} h={(k == 1 ? BallLook.QaHeight : 0f):0.0}{(k == 0 && BallLook.QaSpin != PitchSpin.None ? " " + BallLook.QaSpin : "")}\n"));
        }
        GD.Print("QA bola: " + name);
        BallLook.Style = keep;
        RedrawAll(GetTree().Root);     // que la bola real vuelva a dibujarse normal
        // Unfreeze only if this method froze the scene, so an existing pause is kept.
        if (!wasFrozen) DuelArt.Freeze(false);
        _busy = false;
    }
}
