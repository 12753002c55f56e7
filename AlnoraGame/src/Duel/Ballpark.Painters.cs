using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// Ballpark view: the world layer of the duel, drawn with _Draw()
/// polygons/polylines and mapped to the view by one world→view transform
/// per frame.
/// </summary>
public partial class Ballpark : Control
{
    /// <summary>Detached drawer: its _Draw is filled in by the Ballpark
    /// callback.</summary>
    private sealed partial class Painter2D : Node2D
    {
        public System.Action<Painter2D> Painter;
        public override void _Draw() => Painter?.Invoke(this);
    }

    /// <summary>Demo mode runner over the ballpark.</summary>
    private sealed partial class DemoRunner : Node
    {
        private static readonly Vector3 RelPt = new Vector3(0.45f, 17f, 1.8f);
        private static readonly Vector3 PlatePt = new Vector3(0f, 0.35f, 0.8f);
    }
}

public partial class Ballpark : Control
{
    /// <summary>
    /// Arguments for a QA figure snapshot.
    /// </summary>
    private readonly record struct QaFigArgs(int Kind, int N, float Zoom, bool NoTags);

    /// <summary>Pen for drawing a prop at a center and rotation on a layer,
    /// with an optional sun direction for its shadows.</summary>
    private readonly struct PropPen
    {
        public readonly Layer L;
        public readonly Vector2 C;
        public readonly Vector2 Sun;
        public readonly float Rot, M, K;
        public PropPen(Layer l, Vector2 c, float rot, float m, float k, Vector2 sun)
        {
            // K is stored already multiplied by M, so it is in the same scaled units as Sh().
            L = l; C = c; Rot = rot; M = m; K = k * m; Sun = sun;
        }
        /// <summary>
        /// Scales the canvas by 1/M, so every length drawn after this call is multiplied by M to
        /// land at its intended size; M of zero gives an infinite scale.
        /// </summary>
        public void At() => L.DrawSetTransform(C, Rot, new Vector2(1f / M, 1f / M));
        /// <summary>
        /// A zero Sun turns shadows off.
        /// </summary>
        public bool Shadows => Sun != Vector2.Zero;
        /// <summary>
        /// Shadow offset grows with height h, a tenth of Sun per unit, and is turned by -Rot and
        /// scaled by M to undo At(); h = 20 gives 2 × Sun.
        /// </summary>
        public Vector2 Sh(float h) => (Sun * (h / 10f)).Rotated(-Rot) * M;
    }
}
