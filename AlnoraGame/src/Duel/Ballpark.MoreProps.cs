using System;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    /// <summary>Domino tile: a filled rectangle with a centre joint line.</summary>
    private static void DominoTile(Ballpark.Layer l, Vector2 c, float w, float h, Color ivory, bool upright)
    {
        // Upright swaps width and height, so w and h always describe the tile lying flat.
        var sz = upright ? new Vector2(h, w) : new Vector2(w, h);
        var rr = new Rect2(c - sz / 2f, sz);
        l.DrawRect(rr, ivory, true, -1f, false);
        var joint = new Color(FigPainter.Ink, 0.7f);
        // The joint always crosses the centre along the short side: horizontal when upright,
        // vertical otherwise. Its thickness is 8% of h, but never under one pixel.
        if (upright) l.DrawLine(new Vector2(rr.Position.X, c.Y), new Vector2(rr.End.X, c.Y), joint, Math.Max(1f, h * 0.08f), false);
        else l.DrawLine(new Vector2(c.X, rr.Position.Y), new Vector2(c.X, rr.End.Y), joint, Math.Max(1f, h * 0.08f), false);
    }

    /// <summary>Kite prop: a two-tone diamond with bridle, bowed tail and struts.</summary>
    private void PropKite(in PropPen pp, ParkData.Prop p)
    {
        // k folds the prop's own scale (1 when unset) into the pen scale. Every kite length below
        // is a multiple of k.
        var L = pp.L; var s = p.Scale ?? 1f; var k = s * pp.K;
        // d sets the cross-spar 12% of the span above the centre, which makes the upper half of
        // the diamond shorter than the lower.
        var span = 1.9f * k; var wl = 1.4f * k; var d = -0.12f * span;
        var ca = PCol(p.Col, Color.FromHtml("#C8202A")); var cb = PCol(p.Col2, Color.FromHtml("#F2C230"));
        var top = new Vector2(0, -0.38f * span); var right = new Vector2(wl / 2, d);
        var tail = new Vector2(0, 0.62f * span); var left = new Vector2(-wl / 2, d);
        var mid = new Vector2(0, d);
        var cord = new Color(0.18f, 0.16f, 0.14f, 0.6f);
        // The shadow is the same diamond shifted by one offset, drawn under everything else.
        if (pp.Shadows)
        {
            var sh = pp.Sh(6f * s);
            L.DrawColoredPolygon(Quad(top + sh, right + sh, tail + sh, left + sh), new Color(PropShadow, 0.16f));
        }
        // bridle cord hanging from mid, then the wavy tail line from the tail tip
        for (var i = 0; i < 32; i++) { var u = i / 31f; PLine[i] = mid + new Vector2(0.7f * k * Mathf.Sin(u * Mathf.Pi), u * 10f * k); }
        // PLine is a shared 32-point buffer, so each polyline must be drawn before the buffer is
        // refilled for the next one.
        L.DrawPolyline(PLine, cord, Math.Max(1f, 0.035f * k), false);
        // The tail makes one full sine wave (2π) over 3k of length. The bridle above makes only
        // half a wave.
        for (var i = 0; i < 32; i++) { var v = i / 31f; PLine[i] = tail + new Vector2(-0.35f * k * Mathf.Sin(v * Mathf.Pi * 2), v * 3f * k); }
        L.DrawPolyline(PLine, cord, Math.Max(1f, 0.05f * k), false);
        // Bows sit at fifths of the tail (o = 0.2 … 1.0) on the same sine curve, so they stay on
        // the drawn line. Colours alternate, starting with cb at i = 1.
        for (var i = 1; i <= 5; i++)
        {
            var o = i / 5f; var po = tail + new Vector2(-0.35f * k * Mathf.Sin(o * Mathf.Pi * 2), o * 3f * k);
            var t = 0.17f * k; var u = 0.09f * k; var col = i % 2 == 0 ? ca : cb;
            L.DrawColoredPolygon(Tri(po, po + new Vector2(-t, -u), po + new Vector2(-t, u)), col);
            L.DrawColoredPolygon(Tri(po, po + new Vector2(t, -u), po + new Vector2(t, u)), col);
        }
        // The four triangles meet at mid. Diagonal pairs share a colour, giving the two-tone
        // quartered look.
        var p1 = Tri(top, mid, left); var p2 = Tri(top, right, mid); var p3 = Tri(mid, right, tail); var p4 = Tri(left, mid, tail);
        L.DrawColoredPolygon(p1, ca); L.DrawColoredPolygon(p2, cb); L.DrawColoredPolygon(p3, ca); L.DrawColoredPolygon(p4, cb);
        var sp = Color.FromHtml("#5A4630");
        // struts: vertical (top→tail) + horizontal (left→right)
        L.DrawLine(top, tail, sp, Math.Max(1f, 0.04f * k), false); L.DrawLine(left, right, sp, Math.Max(1f, 0.04f * k), false);
        // The outline walks top→right→tail→left. Index (i + 1) % 4 closes the loop back to top.
        PQuad[0] = top; PQuad[1] = right; PQuad[2] = tail; PQuad[3] = left;
        for (var i = 0; i < 4; i++) L.DrawLine(PQuad[i], PQuad[(i + 1) % 4], new Color(0.23f, 0.18f, 0.13f, 0.6f), Math.Max(1f, 0.05f * k), false);
    }
    /// <summary>World x/y (y-up) to prop-local: offset from the prop position, rotated by
    /// -Rot and scaled by K.</summary>
    private static Vector2 PLoc(in PropPen pp, float wx, float wy) => new Vector2(wx - _propPos.X, _propPos.Y - wy).Rotated(-pp.Rot) * pp.K;
    /// <summary>Shared polygon buffer from <see cref="PolyOut"/>, sized to n clamped to
    /// [3, 64]; its contents are only valid until the next call.</summary>
    private static Vector2[] PolyBuf(int n) => PolyOut[Math.Clamp(n, 3, 64)] ??= new Vector2[Math.Clamp(n, 3, 64)];
    /// <summary>Integer hash of (a, b) mapped to [0, 1].</summary>
    private static float Hash01(int a, int b) { var h = a * 374761393 + b * 668265263; h = (h ^ (int)((uint)h >> 13)) * 1274126177; return (uint)(h ^ (int)((uint)h >> 16)) / 4294967296f; }

    /// <summary>Flag prop: a waving striped flag on a pole.</summary>
    private void PropFlag(in PropPen pp, ParkData.Prop p)
    {
        // Unlike the kite, the flag also scales by FigScale. The shadow length glen uses only the
        // prop scale.
        var L = pp.L; var s = p.Scale ?? 1f; var k = s * FigScale * pp.K;
        var glen = s * 10f; var pw = 2f * k; var ph = 0.9f * k;
        if (pp.Shadows)
        {
            var sh = pp.Sh(glen);
            L.DrawLine(Vector2.Zero, sh, PropShadow, Math.Max(1f, 0.12f * k), false);
            // Indices 1 and 2 are the fly end. The shadow quad is squashed to half height to
            // suggest lying on the ground.
            for (var i = 0; i < 4; i++) PQuad[i] = sh + new Vector2(i is 1 or 2 ? pw : 0.1f * k, i < 2 ? -ph / 2 : ph / 2) * new Vector2(1f, 0.5f);
            L.DrawColoredPolygon(PQuad, new Color(PropShadow, 0.2f));
        }
        var hook = new Vector2(0.08f * k, -0.35f * k);
        // The "cuba" pattern draws five stripes (blue/white unless Col/Col2 override
        // them); any other flag keeps two team stripes.
        bool fouls = string.Equals(p.Pattern, "cuba", StringComparison.OrdinalIgnoreCase);
        var red = PCol(p.Col, fouls ? Color.FromHtml("#1F3FA0") : Color.FromHtml("#C8202A"));
        var white = PCol(p.Col2, fouls ? Color.FromHtml("#F2F0E8") : Color.FromHtml("#F2F0E8"));
        var ns = fouls ? 5 : 2; // 5 Cuban stripes on the fouls flag, else the 2 team stripes
        // The flag is cut into 6 vertical slices. Each slice is offset by a sine wave with 0.9 of
        // a cycle across the width, so the cloth ripples.
        for (var i = 0; i < 6; i++)
        {
            var x0 = i * pw / 6f; var x1 = (i + 1) * pw / 6f;
            var dy0 = Mathf.Sin((float)((double)x0 / pw * Math.PI * 2 * 0.9)) * 0.1f * k;
            var dy1 = Mathf.Sin((float)((double)x1 / pw * Math.PI * 2 * 0.9)) * 0.1f * k;
            // The shade factor stays between 0.88 and 1.0 and darkens the slices where the wave is
            // steepest.
            var shade = 1 - 0.12f * Math.Abs((float)Math.Cos(((double)x0 + x1) / pw * Math.PI * 0.9));
            for (var si = 0; si < ns; si++)
            {
                // Each stripe is ph / ns tall. Even stripes take the first colour and odd stripes
                // the second.
                var y0c = -ph / 2 + si * ph / ns; var y1c = y0c + ph / ns;
                L.DrawColoredPolygon(Quad(hook + new Vector2(x0, y0c + dy0), hook + new Vector2(x1, y0c + dy1), hook + new Vector2(x1, y1c + dy1), hook + new Vector2(x0, y1c + dy0)), (si % 2 == 0 ? red : white) * new Color(shade, shade, shade, 1f));
            }
        }
        // The triangle and star are drawn after the stripes so they cover the hoist end.
        if (fouls)
        {
            // A red triangle at the hoist with a white star on it, drawn over the stripes.
            var red2 = Color.FromHtml("#C8202A");
            var halfX = pw * 0.42f;
            L.DrawColoredPolygon(Tri(hook + new Vector2(0, -ph / 2), hook + new Vector2(halfX, 0f), hook + new Vector2(0, ph / 2)), red2);
            Star(L, hook + new Vector2(halfX * 0.36f, 0f), ph * 0.17f, new Color(0.97f, 0.96f, 0.93f, 1f));
        }
        // pole base + grey pole up to the flag's top edge
        L.DrawCircle(Vector2.Zero, 0.1f * k, Color.FromHtml("#9A9C9E"));
        // The pole runs from the ground origin up to the flag's top edge at the hook.
        L.DrawLine(Vector2.Zero, hook + new Vector2(0, -ph / 2), Color.FromHtml("#B8BABC"), Math.Max(1f, 0.07f * k), false);
    }
    /// <summary>Five-pointed star: points alternate between r and 0.42·r, starting
    /// straight up, filled with col.</summary>
    private static void Star(Ballpark.Layer l, Vector2 c, float r, Color col)
    {
        // This buffer is shared and keyed by size 10. Its points are valid only until the next
        // PolyBuf(10) call.
        var pts = PolyBuf(10);
        for (var i = 0; i < 10; i++)
        {
            // Points are 36° apart, starting at -90°, which points up in Godot's y-down space.
            var a = -Mathf.Pi / 2 + i * Mathf.Pi / 5;
            var rr = i % 2 == 0 ? r : r * 0.42f;
            pts[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
        }
        l.DrawColoredPolygon(pts, col);
    }

    /// <summary>Dirt patch prop: a jittered or designer-drawn outline with specks and
    /// optional evenly spaced bases.</summary>
    private void PropDirtPatch(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; var k = pp.K;
        // Wear drifts the dirt toward a dusty tone.
        var c0 = PCol(p.Col, Color.FromHtml("#B5774E")); var c = c0.Lerp(Color.FromHtml("#9C8A72"), 0.15f * _wear);
        Vector2[] pts;
        int n;
        // A Pts array with fewer than three points falls back to the generated outline.
        if (p.Pts is { Length: >= 3 } poly)
        {
            // Designer-drawn footprint in world coordinates, mapped into the prop's local space.
            n = Math.Min(poly.Length, 64); pts = PolyBuf(n);
            // Entries with fewer than two coordinates collapse to the prop origin instead of
            // throwing.
            for (var i = 0; i < n; i++) pts[i] = poly[i].Length >= 2 ? PLoc(in pp, poly[i][0], poly[i][1]) : Vector2.Zero;
        }
        else
        {
            var pw = (p.W ?? 8f) * k; var ph = (p.H ?? 4f) * k;
            // The generated outline has 4 points per side, with u at 0, 0.25, 0.5 and 0.75, so
            // corners are never doubled. With the default pw = 8k, the top edge gets x = -4k, -2k,
            // 0 and 2k.
            n = 16; pts = PolyBuf(n);
            for (var i = 0; i < n; i++)
            {
                int seg = i / 4; float u = (i % 4) / 4f;
                Vector2 pt;
                // Jitter is hashed from the vertex index only, so the outline is identical every
                // frame and for every generated patch of equal size.
                float jit = (Hash01(i, 11) - 0.5f) * 0.35f * k;
                switch (seg)
                {
                    case 0: pt = new Vector2(-pw / 2 + u * pw, -ph / 2 + jit); break;
                    case 1: pt = new Vector2(pw / 2 + jit, -ph / 2 + u * ph); break;
                    case 2: pt = new Vector2(pw / 2 - u * pw, ph / 2 + jit); break;
                    default: pt = new Vector2(-pw / 2 + jit, ph / 2 - u * ph); break;
                }
                pts[i] = pt;
            }
        }
        // n is at least 3 on both paths, so the average never divides by zero.
        var ctr = Vector2.Zero; for (var i = 0; i < n; i++) ctr += pts[i]; ctr /= n;
        // Darker rim just outside the outline, the fill, then hashed light/dark specks.
        var rim = RimOut[n] ??= new Vector2[n];
        for (var i = 0; i < n; i++) rim[i] = ctr + (pts[i] - ctr) * 1.04f + (pts[i] - ctr).Normalized() * 0.25f * k;
        L.DrawColoredPolygon(rim, new Color(c.Darkened(0.25f), 0.55f));
        L.DrawColoredPolygon(pts, c);
        var bl = pts[0]; var tr = pts[0]; for (var i = 1; i < n; i++) { bl = bl.Min(pts[i]); tr = tr.Max(pts[i]); }
        // The speck count follows the bounding-box area in unscaled units and is capped at 60 to
        // bound the draw calls per patch.
        var speck = Math.Min(60, (int)((tr.X - bl.X) * (tr.Y - bl.Y) / (k * k * 1.5f)));
        for (var i = 0; i < speck; i++)
        {
            // Speck positions are hashed from the speck index, so they stay fixed between frames.
            Vector2 sp = ctr + new Vector2((Hash01(i, 3) - 0.5f) * (tr.X - bl.X) * 0.7f, (Hash01(i, 5) - 0.5f) * (tr.Y - bl.Y) * 0.7f);
            L.DrawCircle(sp, (0.1f + Hash01(i, 7) * 0.18f) * k, Hash01(i, 9) < 0.5f ? c.Lightened(0.1f) : c.Darkened(0.1f));
        }
        // N evenly spaced bases (two lighter rings and a white bag), only on generated patches.
        var n2 = Math.Clamp(p.N ?? 0, 0, 6);
        // Bases are laid along the generated width. A Pts array, even a short one that fell back,
        // suppresses them.
        if (n2 > 0 && p.Pts is null)
        {
            var pw2 = (p.W ?? 8f) * k;
            for (var i = 0; i < n2; i++)
            {
                // Bases are centred in equal cells. For example, n2 = 4 and pw2 = 8k gives x =
                // -3k, -1k, 1k and 3k.
                var sp = new Vector2(-pw2 / 2 + (i + 0.5f) * pw2 / n2, 0);
                L.DrawCircle(sp, 1.3f * k, c.Lightened(0.08f));
                L.DrawCircle(sp, 0.7f * k, c.Lightened(0.14f));
                L.DrawRect(new Rect2(sp - new Vector2(0.3f, 0.08f) * k, new Vector2(0.6f, 0.16f) * k), new Color(0.95f, 0.94f, 0.9f, 1f));
            }
        }
    }

    /// <summary>Billboard prop: a panel on legs with an optional portrait and a fitted title.</summary>
    private void PropBillboard(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; var k = pp.K; var s = p.Scale ?? 1f;
        var pw = (p.W ?? 8f) * s * k; var ph = (p.H ?? 3f) * s * k;
        var faceC0 = PCol(p.Col, Color.FromHtml("#EDE6D2"));
        // Worn: ivory panels fade a touch toward dusty-grey; the navy ink keeps its color.
        var faceC = faceC0.Lerp(PropWorn, 0.2f * _wear);
        var ink = PCol(p.Col2, Color.FromHtml("#1C2440"));
        var back = faceC.Darkened(0.45f);
        // The face rect spans y from -ph to 0, so the prop origin is the billboard's bottom
        // centre.
        var face = new Rect2(-pw / 2, -ph, pw, ph);
        if (pp.Shadows)
        {
            // Long shadow off the billboard's base.
            ShadowAdd(RectPts(new Rect2(-pw / 2, -0.15f * k, pw, 0.3f * k)), Vector2.Zero, pp.Sh(ph / k + 1f));
            ShadowEnd(L, PropShadow);
        }
        // dark legs on the ground, then the layered panel
        L.DrawRect(new Rect2(-pw * 0.32f, -0.6f * k, 0.25f * k, 0.6f * k), back, true);
        L.DrawRect(new Rect2(pw * 0.3f, -0.6f * k, 0.25f * k, 0.6f * k), back, true);
        L.DrawRect(new Rect2(face.Position + new Vector2(0, 0.15f * k), face.Size), back.Darkened(0.3f), true); // darker offset panel
        L.DrawRect(face, back, true);
        var mid = face.Grow(-0.18f * k);
        L.DrawRect(mid, faceC, true);
        Rect2 text = mid; // narrowed to the area beside the portrait motif
        if (string.Equals(p.Art, "portrait", StringComparison.OrdinalIgnoreCase))
        {
            // The portrait radius is limited by both the panel height and 35% of its width, so it
            // cannot crowd out the title.
            var r = Math.Min(mid.Size.Y * 0.9f, mid.Size.X * 0.35f);
            Vector2 cen = new Vector2(mid.Position.X + r * 0.6f, mid.GetCenter().Y);
            L.DrawCircle(cen, r * 0.48f, faceC.Darkened(0.1f));
            L.DrawColoredPolygon(Ellipse(cen + new Vector2(0, r * 0.32f), r * 0.36f, r * 0.18f), ink.Lerp(faceC, 0.15f));
            L.DrawColoredPolygon(Ellipse(cen + new Vector2(0, -r * 0.1f), r * 0.17f, r * 0.21f), ink.Lerp(faceC, 0.1f));
            L.DrawColoredPolygon(Ellipse(cen + new Vector2(0, -r * 0.2f), r * 0.18f, r * 0.09f), ink.Darkened(0.2f));
            // The title area starts just past the portrait, at 1.15·r.
            text = new Rect2(mid.Position.X + r * 1.15f, mid.Position.Y, mid.Size.X - r * 1.2f, mid.Size.Y);
        }
        if (!string.IsNullOrEmpty(p.Text))
        {
            // The starting font size is half the text area's height, never below 4.
            var fs = Math.Max(4, (int)(text.Size.Y * 0.5f));
            var wd = Fonts.DisplayBold.GetStringSize(p.Text, HorizontalAlignment.Left, -1, fs).X;
            // Shrink the font so the title fits within 92% of the text area's width.
            if (wd > text.Size.X * 0.92f) fs = Math.Max(4, (int)(fs * text.Size.X * 0.92f / wd));
            // The ink alpha drops by up to 0.2 as wear rises.
            DuelArt.Text(L, Fonts.DisplayBold, fs, p.Text, text.GetCenter(), new Color(ink, 1f - 0.2f * _wear));
        }
    }

    /// <summary>Railcar prop: a corrugated rust box car with lettering.</summary>
    private void PropRailcar(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; var s = p.Scale ?? 1f; var k = s * pp.K;
        var hw = BannerW * k; var hh = 3f * k;
        var rust0 = PCol(p.Col, Color.FromHtml("#7A4A34"));
        // Wear fades the paint toward the worn tone.
        var rust = rust0.Lerp(PropWorn, 0.3f * _wear);
        var iron = PCol(p.Col2, Color.FromHtml("#2A2826"));
        var box = new Rect2(-hw / 2, -hh / 2, hw, hh);
        if (pp.Shadows)
        {
            // Long shadow off the railcar body.
            ShadowAdd(RectPts(box), Vector2.Zero, pp.Sh(3.8f * (p.Scale ?? 1f)));
            ShadowEnd(L, PropShadow);
        }
        // sgn takes -1 then +1, drawing the trucks and couplers on both ends.
        for (var sgn = -1; sgn <= 1; sgn += 2)
        {
            L.DrawRect(new Rect2(sgn * hw * 0.36f - 1.1f * k, -hh * 0.4f, 2.2f * k, hh * 0.7f), iron);
            // Couplers sit just outside the box: the right one starts at hw / 2, and the left one
            // ends at -hw / 2.
            L.DrawRect(new Rect2(sgn > 0 ? hw / 2 : -hw / 2 - 0.6f * k, -0.2f * k, 0.6f * k, 0.4f * k), iron);
        }
        L.DrawRect(box, rust);
        // Flutes stop 0.6k short of the right end, so none touches the edge.
        for (float sx = -hw / 2 + 1.2f * k; sx < hw / 2 - 0.6f * k; sx += 1.4f * k) // corrugation flutes
            L.DrawRect(new Rect2(sx, -hh / 2, 0.14f * k, hh), rust.Darkened(0.18f));
        L.DrawRect(new Rect2(-hw / 2, -0.18f * k, hw, 0.36f * k), rust.Lightened(0.18f)); // light centre band
        L.DrawRect(new Rect2(-hw / 2, hh / 2 - 0.3f * k, hw, 0.3f * k), rust.Darkened(0.3f));
        L.DrawRect(box, rust.Darkened(0.4f), false, Math.Max(1f, 0.1f * k));
        VehicleText(L, p.Text, new Rect2(-hw * 0.3f, -hh * 0.21f, hw * 0.6f, hh * 0.42f), PCol(p.TextCol, new Color(0.97f, 0.96f, 0.93f, 1f)));
    }

    /// <summary>Bus prop: an ochre body with a cream panel, windows, doorway and headlights.</summary>
    private void PropBus(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; var s = p.Scale ?? 1f; var k = s * pp.K;
        var pw = 4.5f * k; var ph = 2.5f * k;
        var ochre0 = PCol(p.Col, Color.FromHtml("#D9A030"));
        var paint = ochre0.Lerp(PropWorn, 0.25f * _wear);
        var cream = PCol(p.Col2, Color.FromHtml("#ECE8DC")).Lerp(PropWorn, 0.2f * _wear);
        var box = new Rect2(-pw / 2, -ph / 2, pw, ph);
        if (pp.Shadows)
        {
            ShadowAdd(RoundRect(box, 0.4f * k), Vector2.Zero, pp.Sh(3f * (p.Scale ?? 1f)));
            ShadowEnd(L, PropShadow);
        }
        L.DrawColoredPolygon(RoundRect(box, 0.4f * k), paint);
        var windscreen = Color.FromHtml("#34485A");
        // The windscreen sits at the +x end, so the bus faces right.
        L.DrawRect(new Rect2(pw / 2 - 0.5f * k, -ph * 0.44f, 0.45f * k, ph * 0.88f), windscreen);
        L.DrawRect(new Rect2(-pw / 2 + 0.7f * k, ph / 2 - 0.28f * k, pw - 1.6f * k, 0.2f * k), windscreen); // side window strip
        // cream body panel + window row (3) + doorway
        var body = new Rect2(-pw / 2 + 0.3f * k, -ph * 0.4f, pw - 1.1f * k, ph * 0.72f);
        L.DrawColoredPolygon(RoundRect(body, 0.3f * k), cream);
        for (var i = 0; i < 3; i++) L.DrawRect(new Rect2(-pw * 0.3f + i * pw * 0.27f, -0.35f * k, 0.7f * k, 0.7f * k), cream.Darkened(0.18f));
        L.DrawRect(new Rect2(-pw / 2 + 0.1f * k, -ph * 0.3f, 0.25f * k, ph * 0.6f), Color.FromHtml("#3A3A3A")); // doorway
        // Headlights sit at ±38% of the body height on the front edge.
        for (var sgn = -1; sgn <= 1; sgn += 2) L.DrawCircle(new Vector2(pw / 2 - 0.12f * k, sgn * 0.38f * ph), 0.14f * k, Color.FromHtml("#F4EFD8")); // headlights
        VehicleText(L, p.Text, new Rect2(body.Position.X + body.Size.X * 0.08f, body.GetCenter().Y - ph * 0.2f, body.Size.X * 0.75f, ph * 0.4f), PCol(p.TextCol, paint.Darkened(0.25f)));
    }

    /// <summary>Tractor prop: tracks, cab, hood, exhaust and lettering.</summary>
    private void PropTractor(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; var k = (p.Scale ?? 1f) * pp.K;
        var red0 = PCol(p.Col, Color.FromHtml("#B8322E"));
        // Wear fades the paint toward the worn tone.
        var red = red0.Lerp(PropWorn, 0.3f * _wear);
        var dark = Color.FromHtml("#2A2826");
        if (pp.Shadows)
        {
            // Long shadow off the tractor chassis.
            ShadowAdd(RectPts(new Rect2(-2f * k, -1.15f * k, 4f * k, 2.3f * k)), Vector2.Zero, pp.Sh(2.2f * (p.Scale ?? 1f)));
            ShadowEnd(L, PropShadow);
        }
        // Both tracks are drawn mirrored about y = 0 by sgn.
        for (var sgn = -1; sgn <= 1; sgn += 2)
        {
            L.DrawRect(new Rect2(-1.9f * k, sgn * 0.82f * k - 0.32f * k, 1.4f * k, 0.64f * k), dark); // track
            for (var i = 0; i < 5; i++) L.DrawRect(new Rect2(-1.75f * k + i * 0.28f * k, sgn * 0.82f * k - 0.32f * k, 0.08f * k, 0.64f * k), dark.Lightened(0.12f)); // track ribs
            L.DrawRect(new Rect2(1.1f * k, sgn * 0.62f * k - 0.16f * k, 0.7f * k, 0.32f * k), dark); // side gusset
        }
        // The cab is drawn before the hood, so the hood overlaps it where they meet.
        L.DrawColoredPolygon(RoundRect(new Rect2(-0.4f * k, -0.38f * k, 2.3f * k, 0.76f * k), 0.2f * k), red); // cab
        L.DrawColoredPolygon(RoundRect(new Rect2(-1.6f * k, -0.75f * k, 1.3f * k, 1.5f * k), 0.2f * k), red.Darkened(0.12f)); // hood
        L.DrawColoredPolygon(Ellipse(new Vector2(-1f * k, 0), 0.35f * k, 0.3f * k), Color.FromHtml("#2E2C2A")); // exhaust stack
        L.DrawCircle(new Vector2(0.5f * k, -0.22f * k), 0.09f * k, Color.FromHtml("#3A3836")); // beacon
        L.DrawRect(new Rect2(0.1f * k, -0.38f * k, 1.6f * k, 0.08f * k), new Color(1, 1, 1, 0.2f)); // cab ridge stripe
        VehicleText(L, p.Text, new Rect2(-0.3f * k, -0.24f * k, 2.1f * k, 0.48f * k), PCol(p.TextCol, new Color(0.97f, 0.96f, 0.93f, 1f)));
    }
}
