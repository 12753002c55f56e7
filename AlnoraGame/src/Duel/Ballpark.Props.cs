/*
 * Draws decorative park props onto a canvas layer. Each method takes a PropPen (layer L, scale K,
 * shadow switch and the Sh shadow-offset helper) and a ParkData.Prop whose nullable fields fall
 * back to defaults. The prop is drawn around the local origin. Every method follows the same
 * order: work out the unit size b from Scale and K, pick colours through PCol, queue and flush the
 * shadow when Shadows is set, then paint from the bottom layer to the top. Scatter patterns use
 * Hash01 with fixed seeds, so a prop looks the same on every redraw.
 */
using System;
using System.Text.Json;
using Godot;

namespace Alnora.Game.Duel
{
    public partial class Ballpark
    {
        void PropBicitaxi(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            // b is the length unit for every shape here; a missing Scale counts as 1, so with K =
            // 10 the cab body is 12 units wide.
            var b = (p.Scale ?? 1f) * pp.K;
            // The cab colour is pulled toward PropWorn by 0.2 times _wear, while the trim stripes
            // keep their colour.
            Color cab = PCol(p.Col, Color.FromHtml("#2F6DB5")).Lerp(PropWorn, 0.2f * _wear), trim = PCol(p.Col2, Color.FromHtml("#F2C230"));
            // Both shadow shapes are queued and then flushed together by ShadowEnd before any body
            // paint, so the vehicle is drawn on top of its shadow.
            if (pp.Shadows)
            {
                ShadowAdd(RectPts(new Rect2(-1.4f * b, -0.6f * b, 1.3f * b, 1.2f * b)), Vector2.Zero, pp.Sh(1.9f * (p.Scale ?? 1f)));
                ShadowAdd(Ellipse(new Vector2(0.5f * b, 0), 0.5f * b, 0.25f * b), Vector2.Zero, pp.Sh((p.Scale ?? 1f) * 1.4f));
                ShadowEnd(L, PropShadow);
            }
            Color dark = Color.FromHtml("#2A2826");
            L.DrawRect(new Rect2(0.75f * b, -0.04f * b, 0.7f * b, 0.08f * b), dark);    // handlebar
            for (int s = -1; s <= 1; s += 2)
                L.DrawRect(new Rect2(-1.2f * b, s * 0.55f * b - 0.04f * b, 0.65f * b, 0.08f * b), dark); // wheels
            L.DrawLine(new Vector2(-0.4f * b, 0), new Vector2(0.9f * b, 0), Color.FromHtml("#7A7C7E"), Math.Max(1f, 0.06f * b)); // seat box
            L.DrawLine(new Vector2(0.75f * b, -0.28f * b), new Vector2(0.75f * b, 0.28f * b), Color.FromHtml("#7A7C7E"), Math.Max(1f, 0.05f * b));
            L.DrawColoredPolygon(Ellipse(new Vector2(0.35f * b, 0), 0.2f * b, 0.26f * b), Color.FromHtml("#E8E4DA"));
            L.DrawCircle(new Vector2(0.38f * b, 0), 0.12f * b, Color.FromHtml("#2A211C"));
            var bod = new Rect2(-1.35f * b, -0.62f * b, 1.2f * b, 1.24f * b);
            L.DrawColoredPolygon(RoundRect(bod, 0.25f * b), cab);
            // Three trim stripes sit 0.38b apart, starting at 0.15b. The last one spans 0.91b to
            // 1.05b, inside the 1.2b-wide body.
            for (int i = 0; i < 3; i++) L.DrawRect(new Rect2(bod.Position.X + (0.15f + i * 0.38f) * b, bod.Position.Y, 0.14f * b, bod.Size.Y), trim);
            if (!string.IsNullOrEmpty(p.Text))
            {
                // The text band repaints the middle strip in the cab colour, covering the trim
                // stripes so the label has a plain background.
                var band = new Rect2(bod.Position.X, -0.22f * b, bod.Size.X, 0.44f * b);
                L.DrawRect(band, cab);
                VehicleText(L, p.Text, band.Grow(-0.04f * b), PCol(p.TextCol, new Color(0.97f, 0.96f, 0.93f, 1f)), true);
            }
        }

        void PropCart(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            var b = (p.Scale ?? 1f) * pp.K;
            // Only the wooden frame is worn by _wear; the canvas colour from Col2 is used as
            // given.
            Color wood = PCol(p.Col, Color.FromHtml("#7A4E2C")).Lerp(PropWorn, 0.2f * _wear), canvas = PCol(p.Col2, Color.FromHtml("#E07A2A"));
            if (pp.Shadows)
            {
                ShadowAdd(RectPts(new Rect2(-1.1f * b, -0.6f * b, 2.2f * b, 1.2f * b)), Vector2.Zero, pp.Sh((p.Scale ?? 1f) * 1.1f));
                ShadowEnd(L, PropShadow);
            }
            for (int s = -1; s <= 1; s += 2)
            {
                L.DrawRect(new Rect2(-0.25f * b, s * 0.66f * b - 0.05f * b, 0.6f * b, 0.1f * b), Color.FromHtml("#2A2826"));
                L.DrawLine(new Vector2(-1.05f * b, s * 0.35f * b), new Vector2(-1.6f * b, s * 0.38f * b), wood.Darkened(0.3f), Math.Max(1f, 0.06f * b));
            }
            L.DrawRect(new Rect2(-1.05f * b, -0.6f * b, 2.1f * b, 1.2f * b), wood);
            L.DrawRect(new Rect2(-0.95f * b, -0.5f * b, 1.9f * b, 1.0f * b), wood.Darkened(0.25f));
            // Twenty-six load blobs are scattered inside an ellipse of 0.82b by 0.4b. Taking the
            // square root of the hashed radius spreads them evenly over the area instead of
            // bunching them at the centre.
            for (int i = 0; i < 26; i++)
            {
                float a = Hash01(i, 31) * Mathf.Pi * 2, rr = Mathf.Sqrt(Hash01(i, 33));
                var o = new Vector2(Mathf.Cos(a) * 0.82f * rr, Mathf.Sin(a) * 0.4f * rr) * b;
                // Indices 3, 10, 17 and 24 are green. Every other blob is lighter the nearer it is
                // to the centre, because the lerp weight is 1 - rr.
                Color col = i % 7 == 3 ? Color.FromHtml("#6E9A3A") : canvas.Lerp(canvas.Lightened(0.25f), 1f - rr);
                L.DrawCircle(o, 0.13f * b, col);
                // A small translucent white dot, offset up and to the left, gives each blob a
                // highlight.
                L.DrawCircle(o - new Vector2(0.04f, 0.04f) * b, 0.045f * b, new Color(1, 1, 1, 0.3f));
            }
            if (!string.IsNullOrEmpty(p.Text))
            {
                var band = new Rect2(-0.7f * b, -0.2f * b, 1.4f * b, 0.4f * b);
                L.DrawRect(band, Color.FromHtml("#EDE6D2"));
                VehicleText(L, p.Text, band.Grow(-0.05f * b), PCol(p.TextCol, Color.FromHtml("#1C2440")), true);
            }
        }

        void PropAnimal(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            // The animal is 1.5 times larger than the vehicles. sc holds the same factor without K
            // and is what pp.Sh receives.
            var b = (p.Scale ?? 1f) * 1.5f * pp.K;
            var sc = (p.Scale ?? 1f) * 1.5f;
            // Species is compared in lower case. A missing value falls back to horse, and any name
            // other than croc or deer also takes the horse path.
            string sp = (p.Species ?? "horse").ToLowerInvariant();
            if (sp == "croc")
            {
                Color bodyC = PCol(p.Col, Color.FromHtml("#4E5A34")), spine = PCol(p.Col2, Color.FromHtml("#C8B46A"));
                if (pp.Shadows) { ShadowAdd(Ellipse(Vector2.Zero, 1.4f * b, 0.3f * b), Vector2.Zero, pp.Sh(0.35f * sc)); ShadowEnd(L, PropShadow); }
                // The nested sign loops produce all four corner legs, one for each combination of
                // s and e.
                for (int s = -1; s <= 1; s += 2) for (int e = -1; e <= 1; e += 2)
                        L.DrawLine(new Vector2(s * 0.45f * b, e * 0.18f * b), new Vector2(s * 0.45f * b + s * 0.12f * b, e * 0.18f * b + e * 0.32f * b), bodyC.Darkened(0.1f), 0.1f * b);
                var tail = PolyBuf(5); tail[0] = new Vector2(-0.7f * b, -0.20f * b); tail[1] = new Vector2(-1.5f * b, -0.12f * b); tail[2] = new Vector2(-2.1f * b, 0.05f * b); tail[3] = new Vector2(-1.5f * b, 0.1f * b); tail[4] = new Vector2(-0.7f * b, 0.2f * b);
                L.DrawColoredPolygon(tail, bodyC);
                L.DrawColoredPolygon(Ellipse(Vector2.Zero, 0.85f * b, 0.26f * b), bodyC);
                var jaw = PolyBuf(5);
                jaw[0] = new Vector2(0.7f * b, -0.2f * b); jaw[1] = new Vector2(1.25f * b, -0.1f * b); jaw[2] = new Vector2(1.55f * b, 0f); jaw[3] = new Vector2(1.25f * b, 0.1f * b); jaw[4] = new Vector2(0.7f * b, 0.2f * b);
                L.DrawColoredPolygon(jaw, bodyC);
                // Twelve spine studs run 0.22b apart. The term i % 2 - 0.5 alternates them between
                // y = -0.07b and +0.07b.
                for (int i = 0; i < 12; i++) L.DrawCircle(new Vector2((-1.6f + i * 0.22f) * b, (i % 2 - 0.5f) * 0.14f * b), 0.045f * b, spine);
                for (int i = 0; i < 6; i++) L.DrawRect(new Rect2((-0.6f + i * 0.22f) * b, -0.04f * b, 0.12f * b, 0.08f * b), bodyC.Darkened(0.3f)); // feet
                L.DrawCircle(new Vector2(0.95f * b, -0.12f * b), 0.05f * b, spine.Lightened(0.2f));
                L.DrawCircle(new Vector2(0.95f * b, 0.12f * b), 0.05f * b, spine.Lightened(0.2f));
                // The croc branch returns here so that none of the four-legged drawing below runs
                // for it.
                return;
            }
            bool deer = sp == "deer";
            Color col2 = PCol(p.Col, deer ? Color.FromHtml("#A8784A") : Color.FromHtml("#7A4A2A"));
            Color acc = PCol(p.Col2, col2.Darkened(0.5f));
            // rx and ry are the body half-axes, and the legs, tail and neck are all placed from
            // them. A deer gets a slimmer 0.55b by 0.17b body.
            float rx = deer ? 0.55f : 0.75f, ry = deer ? 0.17f : 0.24f;
            // The body ellipse is queued with two Sh offsets (0.7 and 1.3 times sc) and the torso
            // rectangle with one. All of them are flushed in a single ShadowEnd.
            if (pp.Shadows) { ShadowAdd(Ellipse(Vector2.Zero, rx * b, ry * b), pp.Sh(sc * 0.7f), pp.Sh(sc * 1.3f)); ShadowAdd(RectPts(new Rect2(-rx * 0.7f * b, -ry * b, rx * 1.4f * b, ry * 2f * b)), Vector2.Zero, pp.Sh(sc * 0.9f)); ShadowEnd(L, PropShadow); }
            for (int s = -1; s <= 1; s += 2)
                for (int e = -1; e <= 1; e += 2) L.DrawCircle(new Vector2(s * rx * 0.6f * b, e * ry * 0.95f * b), 0.05f * b, col2.Darkened(0.3f));
            L.DrawLine(new Vector2(-rx * b, 0), new Vector2(-(rx + (deer ? 0.1f : 0.35f)) * b, 0.06f * b), acc, (deer ? 0.06f : 0.1f) * b);
            L.DrawColoredPolygon(Ellipse(Vector2.Zero, rx * b, ry * b), col2);
            if (deer) L.DrawColoredPolygon(Ellipse(new Vector2(-rx * 0.85f * b, 0), 0.1f * b, 0.1f * b), new Color(0.95f, 0.93f, 0.88f, 1f));
            var head = new Vector2(rx * 0.9f * b, 0);
            var snout = head + new Vector2((deer ? 0.32f : 0.45f) * b, 0);
            L.DrawLine(head, snout, col2, (deer ? 0.1f : 0.16f) * b);                       // neck
            L.DrawColoredPolygon(Ellipse(snout, (deer ? 0.14f : 0.20f) * b, (deer ? 0.07f : 0.09f) * b), col2.Darkened(0.06f));
            // A deer gets two mirrored antler strokes, each with a short tine. The other path
            // draws a single line along the neck in the accent colour.
            if (deer)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    var a = snout - new Vector2(0.06f * b, 0);
                    var tip = a + new Vector2(-0.12f * b, s * 0.22f * b);
                    L.DrawLine(a, tip, Color.FromHtml("#D8C8A0"), Math.Max(1f, 0.03f * b));
                    L.DrawLine(tip - new Vector2(-0.04f * b, s * 0.1f * b), tip + new Vector2(0.08f * b, s * 0.02f * b), Color.FromHtml("#D8C8A0"), Math.Max(1f, 0.025f * b));
                }
            }
            else L.DrawLine(head + new Vector2(-0.05f * b, 0), snout - new Vector2(0.12f * b, 0), acc, 0.06f * b);
        }

        void PropWindsock(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            var b = (p.Scale ?? 1f) * 1.5f * pp.K;
            // The shadow factor is 6 times Scale, much larger than for the other props, so the
            // pole and sock shadow lands well away from the base.
            float sc = (p.Scale ?? 1f) * 6f;
            Color orange = PCol(p.Col, Color.FromHtml("#E8682A")), white = PCol(p.Col2, Color.FromHtml("#F2EEE4"));
            var pivot = new Vector2(0.05f * b, -0.6f * b);
            if (pp.Shadows)
            {
                var s0 = pp.Sh(sc);
                L.DrawLine(Vector2.Zero, s0, PropShadow, Math.Max(1f, 0.08f * b));
                // The shadow quad is 2.2b long, the same as the five sock segments of 0.44b each,
                // and its fill is a faded copy of PropShadow.
                L.DrawColoredPolygon(Quad(s0, s0 + new Vector2(2.2f * b, -0.12f * b), s0 + new Vector2(2.2f * b, 0.12f * b), s0 + new Vector2(0, 0.25f * b)), new Color(PropShadow, 0.2f));
            }
            L.DrawLine(Vector2.Zero, pivot, Color.FromHtml("#B8BABC"), Math.Max(1f, 0.06f * b));
            for (int seg = 0; seg < 5; seg++)
            {
                float x0 = seg * 0.44f * b, x1 = (seg + 1) * 0.44f * b;     // cone from wind ring to tail
                // The radius narrows by 0.03b per segment, from 0.25b at the ring to 0.10b at the
                // tail. s0b lowers each segment by a further 0.03b, so the sock sags toward its
                // end.
                float r0 = (0.25f - seg * 0.03f) * b, r1 = (0.25f - (seg + 1) * 0.03f) * b;
                float s0b = seg * 0.03f * b;
                L.DrawColoredPolygon(Quad(pivot + new Vector2(x0, -r0 + s0b), pivot + new Vector2(x1, -r1 + s0b + 0.03f * b),
                    pivot + new Vector2(x1, r1 + s0b + 0.03f * b), pivot + new Vector2(x0, r0 + s0b)), seg % 2 == 0 ? orange : white);
            }
            L.DrawCircle(Vector2.Zero, 0.07f * b, Color.FromHtml("#8A8C8E"));                  // mount pole bit
        }

        void PropClothesline(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            var b = (p.Scale ?? 1f) * 1.5f * pp.K;
            // The line width W counts in units of b and defaults to 4. sc is only used for the
            // shadow offsets.
            float w = (p.W ?? 4f) * b, sc = (p.Scale ?? 1f) * 1.8f;
            // The garment count defaults to 6 and is clamped to between 1 and 12, which also keeps
            // n from being zero in the divisions below.
            int n = Math.Clamp(p.N ?? 6, 1, 12);
            // Only the first palette entry follows Col. Garments cycle through the seven entries
            // by i % 7.
            var pal = new[] { PCol(p.Col, Color.FromHtml("#F2EEE4")), Color.FromHtml("#2F6DB5"), Color.FromHtml("#C8553D"), Color.FromHtml("#F2C230"), Color.FromHtml("#F2EEE4"), Color.FromHtml("#6E9A3A"), Color.FromHtml("#D65A8A") };
            if (pp.Shadows)
            {
                ShadowAdd(RectPts(new Rect2(-w / 2f, -0.05f * b, w, 0.7f * b)), pp.Sh(sc * 0.6f), pp.Sh(sc));
                ShadowEnd(L, new Color(PropShadow, 0.18f));
            }
            var rope = Color.FromHtml("#8A7A64");
            L.DrawCircle(new Vector2(-w / 2f, 0), 0.06f * b, rope);
            L.DrawCircle(new Vector2(w / 2f, 0), 0.06f * b, rope);
            L.DrawLine(new Vector2(-w / 2f, 0), new Vector2(w / 2f, 0), new Color(0.3f, 0.28f, 0.25f, 0.7f), Math.Max(1f, 0.025f * b));
            for (int i = 0; i < n; i++)
            {
                // Each garment is centred in its own slot of width w / n. With n = 6, item 0 sits
                // at -w/2 + w/12.
                float x = -w / 2f + (i + 0.5f) * w / n;
                // Garment width is 80% of a slot but never more than 0.8b. With the default w = 4b
                // and n = 6 the slot is about 0.67b, which gives about 0.53b.
                float cw = Math.Min(w / n * 0.8f, 0.8f * b);
                Color cc = pal[i % pal.Length].Lerp(PropWorn, 0.1f * _wear);
                // Indices 2, 5, 8 and so on draw a skirt; every other index draws a shirt with a
                // wider shoulder trapezoid.
                if (i % 3 != 2)   // shirt
                {
                    L.DrawRect(new Rect2(x - cw * 0.32f, 0f, cw * 0.64f, 0.55f * b), cc);
                    L.DrawColoredPolygon(Quad(new Vector2(x - cw / 2, 0), new Vector2(x + cw / 2, 0), new Vector2(x + cw * 0.32f, 0.18f * b), new Vector2(x - cw * 0.32f, 0.18f * b)), cc.Darkened(0.06f));
                }
                else L.DrawRect(new Rect2(x - cw / 2f, 0f, cw, 0.75f * b), cc);          // skirt
                L.DrawRect(new Rect2(x - 0.03f * b, -0.04f * b, 0.06f * b, 0.06f * b), Color.FromHtml("#D8C8A0"));  // peg
            }
        }

        void PropArrow(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            var b = (p.Scale ?? 1f) * 1.5f * pp.K;
            // The shadow is only a line from the base to the point under the tip, shifted by
            // pp.Sh.
            float sc = (p.Scale ?? 1f) * 0.55f;
            var tip = new Vector2(-0.6f * b, -0.25f * b);
            if (pp.Shadows) L.DrawLine(Vector2.Zero, new Vector2(-0.6f * b, 0) + pp.Sh(sc), PropShadow, Math.Max(1f, 0.03f * b));
            L.DrawCircle(Vector2.Zero, 0.06f * b, new Color(0.36f, 0.27f, 0.18f, 0.5f));
            L.DrawLine(Vector2.Zero, tip, Color.FromHtml("#B89A6A"), Math.Max(1f, 0.025f * b));
            Color red = PCol(p.Col, Color.FromHtml("#C8202A")), white = PCol(p.Col2, Color.FromHtml("#F2EEE4"));
            // dir points from the base to the tip, and perp is dir turned a quarter turn, giving
            // the sideways axis for the feathers.
            var dir = (tip - Vector2.Zero).Normalized();
            var perp = new Vector2(-dir.Y, dir.X);
            for (int i = 0; i < 3; i++)
            {
                var c = tip - dir * 0.02f * b;
                var tail = tip - dir * 0.2f * b;
                // i runs from 0 to 2, so the offset is -0.07b, 0 or +0.07b along perp. That gives
                // two red outer feathers and a white middle one.
                var off = perp * (i - 1) * 0.07f * b;
                L.DrawColoredPolygon(Tri(c + off * 0.3f, tail + off * 0.3f, c + off + dir * -0.04f * b), i == 1 ? white : red);
            }
        }

        void PropChest(in PropPen pp, ParkData.Prop p)
        {
            var L = pp.L;
            var b = (p.Scale ?? 1f) * 1.5f * pp.K;
            float sc = (p.Scale ?? 1f) * 1.5f;
            Color grave = new Color(Color.FromHtml("#7A2A1E"), 0.8f);
            // The trail is a list of coordinate pairs. Entries with fewer than two values are
            // skipped, and a segment is drawn only when both of its ends are valid.
            if (p.Trail != null && p.Trail.Length >= 1)
            {
                for (int i = 0; i + 1 < p.Trail.Length; i++)
                {
                    if (p.Trail[i].Length >= 2 && p.Trail[i + 1].Length >= 2)
                    {
                        // PLoc turns the trail's raw coordinates into positions on this prop's
                        // layer, so the trail can reach well beyond the chest.
                        var a = PLoc(in pp, p.Trail[i][0], p.Trail[i][1]);
                        var c = PLoc(in pp, p.Trail[i + 1][0], p.Trail[i + 1][1]);
                        float len = a.DistanceTo(c), step = 0.9f * pp.K;
                        // t moves by twice the step, so dashes and gaps are each 0.9K long. A 4.5K
                        // segment gets dashes starting at 0, 1.8K and 3.6K, and the last one is
                        // clipped at the end by Math.Min. A segment of zero length draws nothing.
                        for (float t = 0; t < len; t += step * 2)
                            L.DrawLine(a.Lerp(c, t / len), a.Lerp(c, Math.Min(1, (t + step) / len)), grave, Math.Max(1f, 0.18f * pp.K));
                    }
                }
                // An X is drawn at the final trail point. Because the first check only asks for
                // one entry, a single-point trail gets just the X.
                var last = p.Trail[^1];
                if (last.Length >= 2)
                {
                    var x = PLoc(in pp, last[0], last[1]);
                    float r = 0.9f * pp.K * (p.Scale ?? 1f);
                    L.DrawLine(x + new Vector2(-r, -r), x + new Vector2(r, r), grave, Math.Max(1f, 0.28f * pp.K));
                    L.DrawLine(x + new Vector2(-r, r), x + new Vector2(r, -r), grave, Math.Max(1f, 0.28f * pp.K));
                }
            }
            Color wood = PCol(p.Col, Color.FromHtml("#6B4224")), gild = PCol(p.Col2, Color.FromHtml("#D4A43A"));
            var box = new Rect2(-0.45f * b, -0.28f * b, 0.9f * b, 0.56f * b);
            if (pp.Shadows) { ShadowAdd(RectPts(box), Vector2.Zero, pp.Sh(0.55f * sc)); ShadowEnd(L, PropShadow); }
            // Five loose coins, placed by fixed hashes, lie to the right of the box. They are
            // drawn first so the box is painted over any overlap.
            for (int i = 0; i < 5; i++) L.DrawCircle(new Vector2((0.55f + Hash01(i, 41) * 0.25f) * b, (Hash01(i, 43) - 0.5f) * 0.5f * b), 0.045f * b, gild.Lightened(0.15f));
            // A darker copy of the box, shifted down by 0.05b, shows as a bottom edge once the box
            // is drawn over it.
            L.DrawRect(new Rect2(box.Position + new Vector2(0, 0.05f * b), box.Size), wood.Darkened(0.35f));
            L.DrawRect(box, wood);
            for (int i = 1; i < 4; i++) L.DrawRect(new Rect2(box.Position.X, box.Position.Y + i * box.Size.Y / 4f, box.Size.X, Math.Max(1f, 0.015f * b)), wood.Darkened(0.2f));
            L.DrawRect(new Rect2(box.Position.X + 0.12f * b, box.Position.Y, 0.07f * b, box.Size.Y), gild);
            L.DrawRect(new Rect2(box.End.X - 0.19f * b, box.Position.Y, 0.07f * b, box.Size.Y), gild);
            L.DrawRect(new Rect2(-0.06f * b, box.End.Y - 0.1f * b, 0.12f * b, 0.12f * b), gild.Darkened(0.1f));
        }

        // the tracks only - no animal. Species only picks the stroke rendering.
        void PropTracks(in PropPen pp, ParkData.Prop p)
        {
            // The track needs an end point. Without both X2 and Y2 nothing is drawn.
            if (p.X2 is not float x1 || p.Y2 is not float y1) return;
            var L = pp.L;
            float sc = (p.Scale ?? 1f) * 1.5f * pp.K;
            var q = PLoc(in pp, x1, y1);
            float d = q.Length();
            // Tracks shorter than one unit are skipped. This also keeps the division by d on the
            // next line away from zero.
            if (d < 1f) return;
            var dir = q / d;
            var perp = new Vector2(-dir.Y, dir.X);
            var track = new Color(PCol(p.Col, Color.FromHtml("#5A4632")), 0.55f);
            string sp = (p.Species ?? "deer").ToLowerInvariant();
            // Footprint spacing depends on the species: croc 0.45, tiger 0.75, horse 0.8, and 0.6
            // for deer and any other name, all times sc.
            float spacing = (sp == "croc" ? 0.45f : sp == "horse" ? 0.8f : sp == "tiger" ? 0.75f : 0.6f) * sc;
            // Only the croc gets a faint centre line along the whole path.
            if (sp == "croc") L.DrawLine(Vector2.Zero, q, new Color(track, 0.3f), Math.Max(1f, 0.08f * sc));
            int guard = 0;
            // Prints start half a spacing from the origin and stop at d or after 80 prints. For a
            // horse with d = 4sc they fall at 0.4, 1.2, 2.0, 2.8 and 3.6 times sc.
            for (float t = spacing * 0.5f; t < d && guard < 80; guard++)
            {
                // The print counter doubles as the left-right switch, so prints alternate sides of
                // the path. The offset is widest for croc (0.32) and narrowest for deer (0.12).
                float side = (guard % 2 == 0 ? 1f : -1f) * (sp == "croc" ? 0.32f : sp == "tiger" ? 0.16f : 0.12f) * sc;
                var c = dir * t + perp * side;
                if (sp == "croc")
                {
                    L.DrawCircle(c, 0.06f * sc, track);
                    for (int k = -1; k <= 1; k++) L.DrawLine(c, c + (dir * 0.12f + perp * k * 0.06f) * sc, track, Math.Max(1f, 0.025f * sc));
                }
                else if (sp == "tiger")
                {
                    L.DrawColoredPolygon(Ellipse(c, 0.075f * sc, 0.065f * sc), track);
                    // The four toe dots spread across perp at -1.5 to +1.5 times 0.055. The two
                    // outer toes sit slightly further back.
                    for (int k = 0; k < 4; k++) L.DrawCircle(c + (dir * (0.1f + (k == 0 || k == 3 ? -0.015f : 0f)) + perp * ((k - 1.5f) * 0.055f)) * sc, 0.026f * sc, track);
                }
                else if (sp == "horse")
                    for (int k = 0; k < 7; k++)
                    {
                        // Seven short arcs, each 0.3 radians long, start between about 0.46 and
                        // 3.54 radians. Together they form an open hoof curve of radius 0.09sc.
                        float a0 = Mathf.Pi * (0.15f + k * 0.7f / 6f) * 1.4f - 0.2f, a1 = a0 + 0.3f;
                        var x0 = c + (dir * Mathf.Cos(a0) + perp * Mathf.Sin(a0)) * 0.09f * sc;
                        var x1b = c + (dir * Mathf.Cos(a1) + perp * Mathf.Sin(a1)) * 0.09f * sc;
                        L.DrawLine(x0, x1b, track, Math.Max(1f, 0.035f * sc));
                    }
                else
                {
                    // The default print is a cloven hoof: two small ellipses side by side across
                    // the path.
                    L.DrawColoredPolygon(Ellipse(c + perp * 0.025f * sc, 0.05f * sc, 0.025f * sc), track);
                    L.DrawColoredPolygon(Ellipse(c - perp * 0.025f * sc, 0.05f * sc, 0.025f * sc), track);
                }
                t += spacing;
            }
        }
    }
}
