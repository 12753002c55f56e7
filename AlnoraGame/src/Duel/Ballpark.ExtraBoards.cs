using Godot;
using Alnora.Game.Ui;
using QualeNix;
using static Alnora.Game.Duel.DuelArt;

namespace Alnora.Game.Duel;

public partial class Ballpark {
    void PanelDisc(Layer l, Rect2 box, ParkData.BoardPanels pn) {
        float rr = Mathf.Min(box.Size.X, box.Size.Y) * 0.44f;
        var ctr = box.GetCenter();
        // an empty or unreadable second colour falls back to the default teal
        var fl = string.IsNullOrEmpty(pn.Col2) || !Color.HtmlIsValid(pn.Col2)
            ? Color.FromHtml("#3FC1B0") : Color.FromHtml(pn.Col2);
        var arcCol = fl.Lerp(Color.FromHtml("#8C8A80"), 0.20f * _wear);
        var faceCol = Color.FromHtml("#EDE3C8").Lerp(Color.FromHtml("#8C8A80"), 0.2f * _wear);
        var bandCol = Color.FromHtml(pn.Col);
        // PLine points run from angle pi to 2*pi, the upper half in screen space where Y grows
        // downward; dividing by Length-1 puts the first and last points on the horizontal
        // diameter.
        for (int i=0;i<PLine.Length;i++){ float s=Mathf.Pi+i*Mathf.Pi/(PLine.Length-1); PLine[i]=ctr+new Vector2(Mathf.Cos(s),Mathf.Sin(s))*rr; }
        l.DrawColoredPolygon(PLine, arcCol); // the upper half-disc
        for (int band=1;band<5;band+=2)
        {
            // The upper half is split into five strips of height rr/5, and only strips 1 and 3 are
            // filled, so the drawn bands alternate with the arc colour.
            float y0 = ctr.Y - rr + band*rr/5f, y1 = y0 + rr/5f;
            // Half-width of the chord at y0; the Max(0) keeps rounding from passing a negative
            // value to Sqrt at the rim.
            float x0 = Mathf.Sqrt(Mathf.Max(0f,rr*rr-(ctr.Y-y0)*(ctr.Y-y0)));
            float x1 = Mathf.Sqrt(Mathf.Max(0f,rr*rr-(ctr.Y-y1)*(ctr.Y-y1)));
            l.DrawColoredPolygon(Quad(new Vector2(ctr.X-x0,y0),new Vector2(ctr.X+x0,y0),new Vector2(ctr.X+x1,y1),new Vector2(ctr.X-x1,y1)),bandCol);
        }
        // The same point count, now from 0 to pi, fills the lower half-disc after the bands so it
        // is painted over anything that reaches past the diameter.
        for (int i=0;i<PLine.Length;i++){ float s=i*Mathf.Pi/(PLine.Length-1); PLine[i]=ctr+new Vector2(Mathf.Cos(s),Mathf.Sin(s))*rr; }
        l.DrawColoredPolygon(PLine, faceCol); // the lower half-disc, face colour
    }

    /// Where a Board sits — an explicit radius wins, otherwise it is placed behind the stand.
    public static Vector2 BoardPos(ParkGeometry g, BoardSpec b) {
        if (b.R is { } r) return ParkShader.Polar(b.Angle, r);
        // With no Base the extra backing is 0; otherwise 60% of its height.
        return BoardPos(g, b.Angle, (b.Base?.H ?? 0) * 0.6f);
    }

    /// Angle + extra backing distance → world position behind the stand.
    public static Vector2 BoardPos(ParkGeometry g, float th, float extraBack) {
        float d = g.StandDepthAtTh(th);
        // Shallow stands (depth 1 or less) get a fixed 15 back; angles beyond 14° push
        // further out by 0.45 per unit of excess.
        float back = (d > 1f ? d + 10f : 15f) + Mathf.Max(0f, Mathf.Abs(th) - 14f) * 0.45f
                   + extraBack;
        var ang = g.FencePt(th, 1);
        return ang + ang.Normalized() * back;
    }

    /// An extra board behind the stand — a flat sign panel with its weathered frame, face,
    /// and display-bold legend; optional lattice uprights below it.
    void PaintExtraBoard(Layer l, ParkGeometry g, ParkData.ExtraBoard eb, float k, Vector2 sun) {
        var c = BoardPos(g, eb.Angle, 0);
        var priC = B(c.X, c.Y);
        float w = eb.W * k, h = eb.H * k;
        float ang = Mathf.DegToRad(eb.Angle);
        var frame = Color.FromHtml(eb.Frame).Lerp(Color.FromHtml("#6E665A"), 0.25f * _wear);
        var rect = new Rect2(-w / 2, -h / 2, w, h);
        if (sun != Vector2.Zero) { // structure shadow, projected to the ground
            // The shadow is drawn first and offset 1.2 times the sun vector so the board covers
            // part of it.
            l.DrawSetTransform(priC + sun * 1.2f, ang, Vector2.One);
            l.DrawRect(rect, new Color(0, 0, 0, 0.26f), true);
        }
        l.DrawSetTransform(priC, ang, Vector2.One);
        if (eb.Lattice) { // lattice uprights as a symmetric pair
            for (int side = 0; side < 2; side++)
            {
                float px = side == 0 ? -w * 0.3f : w * 0.3f;
                var pr = new Rect2(px - w * 0.07f, h / 2, w * 0.14f, h * 0.5f);
                l.DrawRect(pr, frame, false, Mathf.Max(1f, 0.2f * k));
                // Diagonal strokes every 0.9*k; each ends one step lower than it starts.
                for (float y = pr.Position.Y; y < pr.End.Y; y += 0.9f * k)
                    l.DrawLine(new Vector2(pr.Position.X, y), new Vector2(pr.End.X, y + 0.9f * k),
                        frame, Mathf.Max(1f, 0.12f * k));
            }
        }
        l.DrawRect(new Rect2(rect.Position + new Vector2(0, 0.3f * k), rect.Size), frame.Darkened(.45f)); // base
        l.DrawRect(rect, frame);
        var card = rect.Grow(-0.6f * k);
        l.DrawRect(card, Color.FromHtml(eb.Face));
        if (!string.IsNullOrEmpty(eb.Text))
        {
            int sz = Mathf.Max(5, (int)(card.Size.Y * 0.52f));
            Text(l, Fonts.DisplayBold, sz, eb.Text,
                card.GetCenter(), Color.FromHtml(eb.TextCol ?? "#141414"));
        }
        // The transform is reset so later draws on the layer are not rotated.
        l.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
