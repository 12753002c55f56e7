/*
 * Turns a fixed table of SVG-style stroke paths into role glyphs and draws them on a Godot
 * CanvasItem. The static constructor parses every path once into polylines on a 24-unit grid. Bake
 * then scales those polylines for each of the three sizes and sorts every subpath into a stroked
 * line, a dot or a pair of end caps. Draw looks up the baked set by size and by glyph index, so
 * G's order must match Paths, and it renders through a temporary transform. Of maps a staff node
 * id to its glyph, while the parser helpers share one PathState passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Alnora.Game.Ui
{
    /// <summary>
    /// The role glyphs of the staff nodes.
    ///
    /// Drawn in code from stroke paths, so every glyph takes the caller's colour and
    /// anti-aliases at each of the three baked sizes.
    ///
    /// Subpaths of zero length are drawn as dots. Open lines get round caps at both ends.
    /// </summary>
    public static class StaffGlyphs
    {
        /// <summary>
        /// The numeric value of each member indexes Paths and the baked arrays, so a new member
        /// must be added at the same position as its path string.
        /// </summary>
        public enum G { Growth, Sprout, Hourglass, Cross, Clock, Heart,
            Quimica, Shield, Bubble, Talk, Bench, Star, Potencial, Eye, Pin,
            Notebook, Video, Archive, Target, Curve, Bolt, Bat, Glove, Speed,
            Battery, Home, Gavel, Rookie, Calendar, Coffee, Snow, Factory }

        /// <summary>
        /// Only these three pixel sizes are baked, so Draw's size argument must be one of them or
        /// the BySize lookup throws KeyNotFoundException.
        /// </summary>
        public const int Small = 22, Big = 26, Panel = 48;

        /// <summary>
        /// One glyph at one size, already in pixel coordinates relative to the draw origin.
        /// </summary>
        private sealed class Baked
        {
            public Vector2[][] Lines = Array.Empty<Vector2[]>();   // stroked polylines
            public Vector2[] Dots = Array.Empty<Vector2>();        // subpaths of zero length
            public Vector2[] Caps = Array.Empty<Vector2>();        // end points of the open lines
        }

        // Indexed by StaffNodeId - 1.
        private static readonly G[] NodeGlyph =
        {
            /* 1..5   */ G.Quimica, G.Gavel, G.Bubble, G.Rookie, G.Star,
            /* 6..10  */ G.Growth, G.Home, G.Rookie, G.Coffee, G.Cross,
            /* 11..15 */ G.Talk, G.Calendar, G.Shield, G.Growth, G.Quimica,
            /* 16..20 */ G.Clock, G.Bench, G.Quimica, G.Gavel, G.Heart,
            /* 21..25 */ G.Sprout, G.Cross, G.Hourglass, G.Target, G.Bubble,
            /* 26..30 */ G.Curve, G.Snow, G.Growth, G.Heart, G.Battery,
            /* 31..35 */ G.Talk, G.Sprout, G.Shield, G.Hourglass, G.Clock,
            /* 36..40 */ G.Growth, G.Heart, G.Factory, G.Cross, G.Hourglass,
            /* 41..45 */ G.Sprout, G.Speed, G.Bat, G.Glove, G.Star,
            /* 46..50 */ G.Target, G.Heart, G.Bat, G.Talk, G.Hourglass,
            /* 51..55 */ G.Bench, G.Sprout, G.Bench, G.Bolt, G.Heart,
            /* 56..60 */ G.Growth, G.Quimica, G.Hourglass, G.Speed, G.Factory,
            /* 61..65 */ G.Pin, G.Notebook, G.Sprout, G.Pin, G.Rookie,
            /* 66..70 */ G.Notebook, G.Talk, G.Video, G.Shield, G.Archive,
            /* 71..75 */ G.Quimica, G.Pin, G.Eye, G.Home, G.Sprout,
            /* 76..80 */ G.Pin, G.Growth, G.Eye, G.Archive, G.Potencial,
        };

        /// <summary>
        /// Ids that StaffTree.Known rejects fall back to the Star glyph instead of indexing
        /// NodeGlyph.
        /// </summary>
        public static G Of(QualeNix.Staff.StaffNodeId id)
            => QualeNix.Staff.StaffTree.Known(id) ? NodeGlyph[(int)id - 1] : G.Star;

        /// <summary>
        /// Draws glyph g from its baked set for size, with its grid origin at origin, stroked at
        /// the given width.
        /// </summary>
        public static void Draw(CanvasItem ci, G g, int size, Vector2 origin, Color col, float width, float scale = 1f)
        {
            var b = BySize[size][(int)g];
            // The transform moves the baked points to origin and, when scale is not 1, enlarges
            // them about that point.
            if (scale != 1f) ci.DrawSetTransform(origin, 0f, new Vector2(scale, scale));
            else ci.DrawSetTransform(origin);
            // Polylines are drawn anti-aliased; they have square ends, which the caps below round
            // off.
            foreach (var line in b.Lines) ci.DrawPolyline(line, col, width, true);
            // A cap radius of half the stroke width makes a circle exactly as wide as the line,
            // giving round ends.
            var cap = width * 0.5f;
            foreach (var d in b.Caps) ci.DrawCircle(d, cap, col, true, -1f, true);
            // Dots are drawn a little larger than caps: at width 2, caps have radius 1 and dots
            // radius 1.24.
            foreach (var d in b.Dots) ci.DrawCircle(d, width * 0.62f, col, true, -1f, true);
            // Resets the transform so that later drawing on the same CanvasItem is not offset or
            // scaled.
            ci.DrawSetTransform(Vector2.Zero);
        }

        // --- the stroke paths, one per G, on a 24-unit grid ---

        private static readonly string[] Paths = {
            "M4 20h16M6 16l4-4 3 3 6-7M14 8h5v5",                    // growth
            "M12 21v-9M12 12C12 8 9 6 5 6c0 4 3 6 7 6zM12 14c0-4 3-7 7-7 0 4-3 7-7 7z",  // sprout
            "M6 3h12M6 21h12M7 3c0 6 10 6 10 9s-10 3-10 9M17 3c0 6-10 6-10 9s10 3 10 9", // hourglass
            "M9.5 4h5v5.5H20v5h-5.5V20h-5v-5.5H4v-5h5.5z",               // cross
            "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM12 7v5l3.5 2",        // clock
            "M12 20s-7.5-4.6-7.5-10.2A4.3 4.3 0 0 1 12 7a4.3 4.3 0 0 1 7.5 2.8C19.5 15.4 12 20 12 20z",  // heart
            "M9 17A5 5 0 1 0 9 7a5 5 0 0 0 0 10zM15 17a5 5 0 1 0 0-10 5 5 0 0 0 0 10z", // quimica: two rings
            "M12 3l7.5 3v5.5c0 4.8-3.3 8-7.5 9.5-4.2-1.5-7.5-4.7-7.5-9.5V6z",           // shield
            "M4 5h16v11h-9l-5 4v-4H4z",                                                 // bubble: speech bubble
            "M4 5h16v11h-9l-5 4v-4H4zM8.5 10.5h.01M12 10.5h.01M15.5 10.5h.01",        // talk: speech bubble with dots
            "M3 10h18M5 10v8M19 10v8M3 14h18",                                          // bench
            "M12 3.5l2.6 5.3 5.9.9-4.2 4.1 1 5.8L12 16.9l-5.3 2.7 1-5.8-4.2-4.1 5.9-.9z", // star
            "M4 4h16M12 20V8M7.5 12.5L12 8l4.5 4.5",                                    // potencial: rising arrow
            "M2.5 12S6 5.5 12 5.5 21.5 12 21.5 12 18 18.5 12 18.5 2.5 12 2.5 12zM12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z", // eye
            "M12 21s-6.5-6.2-6.5-11.2a6.5 6.5 0 0 1 13 0C18.5 14.8 12 21 12 21zM12 12.3a2.5 2.5 0 1 0 0-5 2.5 2.5 0 0 0 0 5z", // pin
            "M6 3h12v18H6zM9.5 3v18M12.5 8h3M12.5 12h3",                                // notebook
            "M3 6h18v12H3zM10 9.2v5.6l4.8-2.8z",                                        // video
            "M3 4h18v5H3zM5 9v11h14V9M10 13h4",                                         // archive
            "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM12 16a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM12 12h.01", // target
            "M4 19c6 0 6-13 15-13M15.5 3.5L19 6l-2.5 3.5",                             // curve
            "M13.5 2.5L5 13.5h6.5l-1 8 8.5-11h-6.5z",                                    // bolt
            "M4 20h3L19 8a2.12 2.12 0 0 0-3-3L4 17zM3 21l1-1",                          // bat
            "M7 21v-9.5a2 2 0 0 1 4 0V6a2 2 0 0 1 4 0v5.5a2 2 0 0 1 4 0V15c0 3.5-2.5 6-6 6z", // glove
            "M3 8h9M5 12h11M3 16h8M16 7l5 5-5 5",                                     // speed
            "M3 8h15v8H3zM20.5 10.5v3M6 10.5v3M9 10.5v3",                            // battery
            "M4 11.5l8-7 8 7M6.5 10v10h11V10M10.5 20v-5h3v5",                      // home
            "M14 3l7 7M11 6l7 7M12.5 4.5l-5 5 7 7 5-5M10 14l-6 6",                 // gavel
            "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18zM10 9.5L12.5 8v8.5M10 16.5h5",   // rookie: badge
            "M4 6h16v14H4zM4 10h16M8 3v5M16 3v5",                                    // calendar
            "M5 9h11v4.5A5.5 5.5 0 0 1 10.5 19 5.5 5.5 0 0 1 5 13.5zM16 10.5h1.5a2.25 2.25 0 0 1 0 4.5H16M8.5 3.5v3M12.5 3.5v3", // coffee
            "M12 3v18M4.2 7.5l15.6 9M4.2 16.5l15.6-9",                                // snow
            "M3 20.5V10l5 3v-3l5 3v-3l5 3V4h3v16.5zM2 20.5h20",                  // factory
        };

        /// <summary>
        /// Equals the number of G members, 32, because each member has exactly one path.
        /// </summary>
        public static int Count => Paths.Length;

        /// <summary>
        /// Keyed by pixel size; it is filled only by the static constructor and read only by Draw.
        /// </summary>
        private static readonly Dictionary<int, Baked[]> BySize = new();
        /// <summary>
        /// Per glyph, the subpaths in grid units, each with a flag telling whether Z closed it.
        /// </summary>
        private static readonly List<(List<Vector2> pts, bool closed)>[] Parsed;
        static StaffGlyphs()
        {
            Parsed = new List<(List<Vector2>, bool)>[Paths.Length];
            // Parsing must finish first because Bake reads Parsed.
            for (int a = 0; a < Paths.Length; a++) Parsed[a] = Parse(Paths[a]);
            Bake(Small); Bake(Big); Bake(Panel);
        }
        private static void Bake(int size)
        {
            // Grid-to-pixel factor: at Small it is 22/24, so the grid point (12,21) becomes
            // (11,19.25).
            float a = size / 24f;
            var arr = new Baked[Paths.Length];
            for (int g = 0; g < Paths.Length; g++)
            {
                var lines = new List<Vector2[]>(); var dots = new List<Vector2>(); var caps = new List<Vector2>();
                foreach (var (pts, closed) in Parsed[g])
                {
                    if (pts.Count == 0) continue;
                    // Length is summed in grid units before scaling, so the dot test gives the
                    // same answer at every size.
                    float len = 0; for (int i = 1; i < pts.Count; i++) len += pts[i].DistanceTo(pts[i - 1]);
                    // A path such as "M8.5 10.5h.01" has length 0.01, below 0.05, so it becomes a
                    // dot at (8.5,10.5) scaled.
                    if (len < 0.05f) { dots.Add(pts[0] * a); continue; }
                    var p = new Vector2[pts.Count];
                    for (int i = 0; i < p.Length; i++) p[i] = pts[i] * a;
                    lines.Add(p);
                    // An open line gets round caps at its own ends, where the polyline
                    // alone would leave them square
                    if (!closed) { caps.Add(p[0]); caps.Add(p[^1]); }
                }
                arr[g] = new Baked { Lines = lines.ToArray(), Dots = dots.ToArray(), Caps = caps.ToArray() };
            }
            BySize[size] = arr;
        }

        // --- the small SVG path parser: M/L/H/V/C/S/A/Z absolute and relative, what these strokes use ---

        private struct PathState
        {
            /// <summary>
            /// Because the helpers take this struct by ref, their changes to the index, the current
            /// point and the open subpath carry back to Parse.
            /// </summary>
            public int i; public string d; public List<Vector2> cur; public List<(List<Vector2>, bool)> res;
            public bool closed; public Vector2 start, p, lastCtrl;
        }
        private static List<(List<Vector2>, bool)> Parse(string d)
        {
            // parser state lives in a struct that the helpers take by ref
            var a = new PathState { d = d, res = new(), cur = null, p = Vector2.Zero, start = Vector2.Zero, lastCtrl = Vector2.Zero };
            // c keeps the last command so that bare numbers repeat it; prevCmd lets S know whether
            // a curve came just before.
            char c = ' ', prevCmd = ' ';
            a.i = 0; a.closed = false;
            while (a.i < a.d.Length)
            {
                char ch = a.d[a.i];
                // e and E are excluded so that an exponent inside a number is not read as a
                // command.
                if (char.IsLetter(ch) && ch is not ('e' or 'E')) { c = ch; a.i++; }
                else if (ch == ' ' || ch == ',') { a.i++; continue; }
                else if (c == 'M') c = 'L'; else if (c == 'm') c = 'l';
                // Lowercase commands are relative, so o offsets their coordinates by the current
                // point.
                bool rel = char.IsLower(c);
                Vector2 o = rel ? a.p : Vector2.Zero;
                switch (char.ToUpperInvariant(c))
                {
                    // M sets the current point and then starts a new subpath; coordinates that
                    // follow it repeat as L (or l), per the branch above.
                    case 'M': { Num(out float mx, ref a); Num(out float my, ref a); a.p = o + new Vector2(mx, my); Move(a.p, ref a); break; }
                    case 'L': { Num(out float lx, ref a); Num(out float ly, ref a); Line(o + new Vector2(lx, ly), ref a); break; }
                    // H and V supply one axis only and keep the other coordinate of the current
                    // point.
                    case 'H': { Num(out float hx, ref a); Line(new Vector2(rel ? a.p.X + hx : hx, a.p.Y), ref a); break; }
                    case 'V': { Num(out float vy, ref a); Line(new Vector2(a.p.X, rel ? a.p.Y + vy : vy), ref a); break; }
                    case 'C': { Num(out float x1, ref a); Num(out float y1, ref a); Num(out float x2, ref a); Num(out float y2, ref a); Num(out float x, ref a); Num(out float y, ref a);
                            Bez(o + new Vector2(x1, y1), o + new Vector2(x2, y2), o + new Vector2(x, y), ref a); break; }
                    case 'S': { Num(out float x2, ref a); Num(out float y2, ref a); Num(out float x, ref a); Num(out float y, ref a);
                            // The first control point mirrors the previous curve's second control
                            // point only after C or S; otherwise it is the current point.
                            bool sq = prevCmd is 'C' or 'S' or 'c' or 's';
                            // In "M7 3c0 6 10 6 10 9s-10 3-10 9", the curve ends at (17,12) with
                            // lastCtrl (17,9), so s gets the control points (17,15) and (7,15) and
                            // ends at (7,21).
                            Bez(sq ? 2f * a.p - a.lastCtrl : a.p, o + new Vector2(x2, y2), o + new Vector2(x, y), ref a); break; }
                    case 'A': { Num(out float rx, ref a); Num(out float ry, ref a); Num(out float rot, ref a); Flag(out bool lg, ref a); Flag(out bool sw, ref a);
                            Num(out float x, ref a); Num(out float y, ref a); Arc(rx, ry, rot, lg, sw, o + new Vector2(x, y), ref a); break; }
                    // Z adds the start point unless the subpath already ends there, marks the
                    // subpath closed and moves the current point back to the start.
                    case 'Z': if (a.cur != null) { if (a.cur[^1] != a.start) a.cur.Add(a.start); a.closed = true; } a.p = a.start; break;
                    default: a.i++; break;
                }
                prevCmd = c;
            }
            // The last open subpath is flushed here, since only a following M would otherwise
            // store it.
            if (a.cur != null) a.res.Add((a.cur, a.closed));
            return a.res;
        }
        /// <summary>
        /// Reads one number at a.i; when nothing is readable it yields 0 and leaves the index
        /// unchanged.
        /// </summary>
        private static bool Num(out float v, ref PathState a)
        {
            while (a.i < a.d.Length && (a.d[a.i] == ' ' || a.d[a.i] == ',')) a.i++;
            int s = a.i;
            // A sign is accepted only at the start, so in "0-3-3" each minus begins a new number.
            if (a.i < a.d.Length && (a.d[a.i] is '-' or '+')) a.i++;
            bool dot = false;
            // A second dot ends the number, which splits the compact form ".5.5" into 0.5 and 0.5.
            while (a.i < a.d.Length && (char.IsDigit(a.d[a.i]) || (a.d[a.i] == '.' && !dot))) { if (a.d[a.i] == '.') dot = true; a.i++; }
            if (a.i < a.d.Length && (a.d[a.i] is 'e' or 'E')) { a.i++; if (a.i < a.d.Length && (a.d[a.i] is '-' or '+')) a.i++; while (a.i < a.d.Length && char.IsDigit(a.d[a.i])) a.i++; }
            if (a.i == s) { v = 0; return false; }
            // Invariant culture makes '.' the decimal separator whatever the system locale.
            v = float.Parse(a.d.AsSpan(s, a.i - s), NumberStyles.Float, CultureInfo.InvariantCulture);
            return true;
        }
        private static bool Flag(out bool f, ref PathState a)
        {
            while (a.i < a.d.Length && (a.d[a.i] == ' ' || a.d[a.i] == ',')) a.i++;
            // A flag is a single 0 or 1 character, so packed flags such as "01" are read as two
            // flags.
            if (a.i < a.d.Length && (a.d[a.i] is '0' or '1')) { f = a.d[a.i++] == '1'; return true; }
            f = false; return false;
        }
        /// <summary>
        /// Stores the previous subpath with its closed flag, then opens a new one whose start Z
        /// will return to.
        /// </summary>
        private static void Move(Vector2 v, ref PathState a) { if (a.cur != null) a.res.Add((a.cur, a.closed)); a.cur = new() { v }; a.closed = false; a.start = v; }
        /// <summary>
        /// A line drawn with no open subpath first creates one that begins at the current point.
        /// </summary>
        private static void Line(Vector2 to, ref PathState a) { (a.cur ??= new() { a.p }).Add(to); a.p = to; }
        private static void Bez(Vector2 c1, Vector2 c2, Vector2 to, ref PathState a)
        {
            var p0 = a.p;
            // Samples the cubic Bernstein form at 12 even steps of t; at t = 1 the sample is
            // exactly the given end point.
            for (int s = 1; s <= 12; s++) { float t = s / 12f, u = 1 - t; Line(u * u * u * p0 + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * to, ref a); }
            // Stored in absolute coordinates so that a following S can mirror it around the new
            // current point.
            a.lastCtrl = c2;
        }
        // SVG endpoint-to-centre arc conversion (the SVG implementation notes, F.6),
        // stepped into chords of at most 10 degrees, at least four of them.
        private static void Arc(float rx, float ry, float phiDeg, bool large, bool sweep, Vector2 to, ref PathState a)
        {
            var p0 = a.p;
            // A zero radius makes the arc a straight line to the end point.
            if (rx == 0 || ry == 0) { Line(to, ref a); return; }
            float phi = Mathf.DegToRad(phiDeg), cp = Mathf.Cos(phi), sp = Mathf.Sin(phi);
            var h = (p0 - to) / 2f;
            // Half the chord, rotated by -phi into the ellipse's own axes.
            var q = new Vector2(cp * h.X + sp * h.Y, -sp * h.X + cp * h.Y);
            rx = Mathf.Abs(rx); ry = Mathf.Abs(ry);
            float lam = q.X * q.X / (rx * rx) + q.Y * q.Y / (ry * ry);
            // Radii too small to reach the end point are scaled up by sqrt(lam) until they just
            // fit.
            if (lam > 1f) { float f = Mathf.Sqrt(lam); rx *= f; ry *= f; }
            float n = rx * rx * ry * ry - rx * rx * q.Y * q.Y - ry * ry * q.X * q.X;
            float d = rx * rx * q.Y * q.Y + ry * ry * q.X * q.X;
            // The centre lies on the side given by whether the large-arc and sweep flags are
            // equal.
            float co = (d == 0 ? 0 : Mathf.Sqrt(Mathf.Max(0, n / d))) * (large == sweep ? -1 : 1);
            var cp2 = new Vector2(co * rx * q.Y / ry, -co * ry * q.X / rx);
            var c = new Vector2(cp * cp2.X - sp * cp2.Y, sp * cp2.X + cp * cp2.Y) + (p0 + to) / 2f;
            var u = new Vector2((q.X - cp2.X) / rx, (q.Y - cp2.Y) / ry);
            var v = new Vector2((-q.X - cp2.X) / rx, (-q.Y - cp2.Y) / ry);
            // In "M12 21a9 9 0 1 0 0-18" the centre is (12,12) and theta is pi/2; delta comes out
            // as pi and, with sweep 0, is turned into -pi.
            float theta = Ang(Vector2.Right, u), delta = Ang(u, v);
            if (!sweep && delta > 0) delta -= Mathf.Tau; else if (sweep && delta < 0) delta += Mathf.Tau;
            // A half turn therefore needs at least 18 chords, while a tiny arc still gets 4.
            int steps = Math.Max(4, (int)Mathf.Ceil(Mathf.Abs(delta) / (Mathf.Pi / 18)));
            for (int s = 1; s <= steps; s++)
            {
                float t = theta + delta * s / steps;
                var e = new Vector2(rx * Mathf.Cos(t), ry * Mathf.Sin(t));
                // The final step uses to exactly, so the arc ends on the given point despite float
                // error.
                Line(s == steps ? to : c + new Vector2(cp * e.X - sp * e.Y, sp * e.X + cp * e.Y), ref a);
            }
        }
        /// <summary>
        /// Signed angle from u to v, computed as atan2 of the cross product over the dot product,
        /// in the range (-pi, pi].
        /// </summary>
        internal static float Ang(Vector2 u, Vector2 v) => Mathf.Atan2(u.X * v.Y - u.Y * v.X, u.Dot(v));
    }
}
