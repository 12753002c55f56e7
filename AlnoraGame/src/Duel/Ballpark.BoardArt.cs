using System;
using System.Linq;
using Godot;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game;
using Alnora.Game.Audio;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// El campo animado del duelo: parque con planchas, astas, crestas y mascotas,
/// figuritas de los jugadores y rótulos de los eventos de la jugada.
/// </summary>
public partial class Ballpark : Control
{
    // Plancha del tablero según su tipo: discos, texto o arte del equipo.
    void PanelKind(Layer l, ParkGeometry g, ParkData.BoardPanels pn, string kind, Rect2 box)
    {
        // Any kind other than "discs" or "text" is passed on as the key of a team art texture.
        if (kind == "discs") { PanelDisc(l, box, pn); return; }
        if (kind == "text") { PanelText(l, box, pn); return; }
        PanelArt(l, PanelTex(g.Profile.Abbr, kind), box);
    }
    // Caché de cadenas de un carácter: evita crear una cadena por celda en cada frame.
    static string Ch(char c)
    {
        // Each distinct character is added once and kept for the life of the class, so the cache
        // only grows.
        if (!CharStr.TryGetValue(c, out string s)) CharStr[c] = s = c.ToString();
        return s;
    }

    // Texto vertical: una letra por celda de alto fijo, tinta gastada según _wear.
    void PanelText(Layer l, Rect2 box, ParkData.BoardPanels pn)
    {
        // Empty or null text draws nothing; this also keeps the row division away from zero.
        string text = pn.Text ?? ""; if (text.Length == 0) return;
        Color inkC = pn.TextCol is { Length: >0 } t && Color.HtmlIsValid(t)
            ? Color.FromHtml(t) : Color.FromHtml("#C8202A");
        Color ink = inkC.Lerp(Color.FromHtml("#8C8A80"), 0.15f * _wear);
        // Letters share the box height evenly: a 100-high box with 5 letters gives 20-high rows
        // centred at 10, 30, 50, 70 and 90.
        float rowH = box.Size.Y / text.Length;
        // The font follows the row height but is capped by the box width, and never goes below 4.
        int fs = Math.Max(4, (int)Math.Min(rowH * 1.05f, box.Size.X * 1.1f));
        for (int i = 0; i < text.Length; i++)
            DuelArt.Text(l, Fonts.DisplayBold, fs, Ch(char.ToUpperInvariant(text[i])),
                new Vector2(box.GetCenter().X, box.Position.Y + rowH * (i + 0.5f)), ink);
    }
    // Cresta: arco con sombra opcional, borde oscurecido y el logo dentro.
    void Crest(Layer l, Texture2D tex, Color frame, float w, float h, float k,
               Vector2 c, float rot, Vector2 sun)
    {
        Vector2 cs = CrestSize(w, h, k);
        float rw = cs.X, rh = cs.Y;
        float groundY = -h / 2 + 0.3f * k;
        for (int i = 0; i < PLine.Length; i++)
        {
            // The angles run from π to 2π, so the points trace the upper half of an ellipse from
            // (-rw/2, groundY) to (rw/2, groundY). PLine needs at least two points or the step
            // divides by zero.
            float a = Mathf.Pi + i * Mathf.Pi / (PLine.Length - 1);
            PLine[i] = new Vector2(Mathf.Cos(a) * rw / 2f, groundY + Mathf.Sin(a) * rh);
        }
        // A zero sun vector turns the shadow off. The transform is then put back to c and rot,
        // which the rest of the crest assumes.
        if (sun != Vector2.Zero) // sombra desplazada hacia el sol
        {
            l.DrawSetTransform(c + sun * 1.5f, rot, Vector2.One);
            l.DrawColoredPolygon(PLine, new Color(0, 0, 0, 0.35f));
            l.DrawSetTransform(c, rot, Vector2.One);
        }
        l.DrawColoredPolygon(PLine, frame);
        l.DrawPolyline(PLine, frame.Darkened(0.3f), Math.Max(1, 0.15f * k), false);
        float lh = rh * 0.78f, lw = lh * tex.GetWidth() / tex.GetHeight();
        // A wide logo is capped at 70% of the arch width and its height is reduced to keep the
        // aspect ratio.
        if (lw > rw * 0.7f) { lw = rw * 0.7f; lh = lw * tex.GetHeight() / tex.GetWidth(); }
        l.DrawTextureRect(tex, new Rect2(-lw / 2, groundY - rh * 0.1f - lh, lw, lh), false,
            new Color(1, 1, 1, 1f - 0.15f * _wear));
    }

    // Tamaño de la cresta según el alto disponible y la escala.
    static Vector2 CrestSize(float w, float h, float k)
    {
        // The height is at least 3·k. The width is the smaller of 36% of w and 3.2 times the
        // height, so h=20 and k=1 give rh=6 and a width of min(0.36w, 19.2).
        float rh = Math.Max(3 * k, h * 0.30f);
        return new(Math.Min(w * 0.36f, rh * 3.2f), rh);
    }

    // Astas: una por columna, repartidas entre a y b del ancho, con remate redondo.
    void Flagpoles(Layer l, int n, float w, float topY, float hgt, float k, float a, float b)
    {
        Color gold = new Color(0.85f, 0.85f, 0.87f).Lerp(Color.FromHtml("#8C8A80"), 0.25f * _wear);
        float rw = Math.Max(1f, 0.35f * k);
        for (int i = 0; i < n; i++)
        {
            // A single pole stands at b. Otherwise the poles are spread evenly, so a=0.1, b=0.9
            // and n=3 place them at 0.1w, 0.5w and 0.9w. When n is 0 or less, nothing is drawn.
            float fx = (n == 1 ? b : Mathf.Lerp(a, b, i / (float)(n - 1))) * w;
            Vector2 p = new Vector2(fx, topY);
            Vector2 top = p - new Vector2(0, hgt);
            l.DrawLine(p, top, gold, rw, false);
            l.DrawCircle(top, Math.Max(0.8f, 0.30f * k), gold.Lightened(0.2f));
        }
    }

    // Hash FNV-1a de 32 bits, estable entre ejecuciones.
    public static int StableHash(string s)
    {
        unchecked
        {
            // These are the FNV-1a 32-bit offset basis and prime. Overflow wraps on purpose inside
            // unchecked.
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            // Masking off the sign bit makes the result always non-negative.
            return (int)(h & int.MaxValue);
        }
    }

    // Puntos (x, y) escalados por s a partir del origen o.
    static Vector2[] P(Vector2 o, float s, params float[] xy)
    {
        // Coordinates come in x,y pairs; an odd trailing value is ignored.
        var a = new Vector2[xy.Length / 2];
        for (int i = 0; i < a.Length; i++) a[i] = o + new Vector2(xy[i * 2], xy[i * 2 + 1]) * s;
        return a;
    }

    // Cocodrilo de perfil: cuerpo, escamas, crestas del lomo y ojo.
    void Crocodile(Layer l, Vector2 o, float len, float k)
    {
        Color c = Color.FromHtml("#C9A23A").Lerp(Color.FromHtml("#8C7A4A"), 0.3f * _wear);
        Color d = c.Darkened(0.45f);
        float s = len;
        var body = P(o, s, -0.5f,0, -0.42f,-0.05f, -0.3f,-0.08f, -0.1f,-0.1f, 0.12f,-0.11f, 0.28f,-0.09f,
            0.4f,-0.07f, 0.5f,-0.04f, 0.52f,-0.02f, 0.5f,0); // cola derecha curva
        l.DrawColoredPolygon(body, c);
        // Appending the first point closes the outline, which DrawPolyline does not do by itself.
        l.DrawPolyline(body.Append(body[0]).ToArray(), d, Math.Max(1f, 0.15f * k), false);
        foreach (float x in new float[] { -0.25f, -0.05f, 0.18f, 0.32f })   // escamas
            l.DrawRect(new Rect2(o + new Vector2(x, -0.012f) * s, new Vector2(0.035f, 0.05f) * s), d);
        for (float x = -0.36f; x < 0.3f; x += 0.15f) // crestas del lomo
            l.DrawColoredPolygon(P(o, s, x, -0.08f - (x > -0.10f && x < 0.12f ? 0.02f : 0), x + 0.02f, -0.12f, x + 0.04f, -0.08f), d);
        l.DrawCircle(o + new Vector2(0.36f, -0.075f) * s, 0.012f * s, Colors.Black); // ojo
    }

    // Tigre de perfil: cuerpo anaranjado, rayas negras, cola de gancho y ojo.
    void Tiger(Layer l, Vector2 o, float len, float k)
    {
        Color org = Color.FromHtml("#D9772A").Lerp(Color.FromHtml("#9A7A5A"), 0.25f * _wear);
        Color blk = Color.FromHtml("#1E1A18");
        float s = len;
        var body = P(o, s, -0.42f,0, -0.45f,-0.08f, -0.38f,-0.15f, -0.2f,-0.18f, 0,-0.17f, 0.16f,-0.2f,
            0.26f,-0.27f, 0.29f,-0.35f, 0.32f,-0.41f, 0.36f,-0.36f, 0.42f,-0.37f, 0.45f,-0.31f,
            0.51f,-0.27f, 0.51f,-0.21f, 0.43f,-0.17f, 0.39f,-0.10f, 0.56f,-0.04f, 0.56f,0);
        l.DrawColoredPolygon(body, org);
        l.DrawPolyline(body.Append(body[0]).ToArray(), org.Darkened(0.45f), Math.Max(1f, 0.12f * k), false);
        foreach (float x in new float[] { -0.34f, -0.24f, -0.14f, -0.04f, 0.06f, 0.15f }) // rayas
            l.DrawColoredPolygon(P(o, s, x - 0.02f, -0.17f - (x > -0.10f ? 0.01f : 0), x + 0.05f, -0.17f, x + 0.01f, -0.08f), blk);
        l.DrawColoredPolygon(P(o, s, 0.33f, -0.33f, 0.36f, -0.32f, 0.35f, -0.27f), blk);
        l.DrawColoredPolygon(P(o, s, 0.40f, -0.33f, 0.42f, -0.31f, 0.40f, -0.28f), blk);
        // Cola de gancho.
        l.DrawPolyline(P(o, s, -0.42f, -0.05f, -0.55f, -0.03f, -0.60f, 0.04f, -0.58f, 0.12f), org, Math.Max(1f, 0.035f * s), false);
        l.DrawCircle(o + new Vector2(-0.58f, 0.12f) * s, 0.022f * s, blk);
        l.DrawCircle(o + new Vector2(0.45f, -0.30f) * s, 0.012f * s, Colors.Black); // ojo
        l.DrawColoredPolygon(P(o, s, 0.40f, -0.18f, 0.52f, -0.24f, 0.52f, -0.21f), org.Lightened(0.35f)); // hocico
    }

    // Toro de perfil: cuerpo, astas claras a la derecha, pierna y ojo.
    void Bull(Layer l, Vector2 o, float hgt, float k)
    {
        Color blk = Color.FromHtml("#C8202A").Lerp(Color.FromHtml("#8E4A40"), 0.25f * _wear);
        Color tas = blk.Darkened(0.5f);
        float s = hgt;
        l.DrawColoredPolygon(P(o, s, -0.55f, 0, -0.55f, -0.22f, -0.5f, -0.5f, 0.30f, -0.55f, 0.45f, -0.5f,
            0.62f, -0.62f, 0.72f, -0.6f, 0.70f, -0.45f, 0.62f, -0.30f, 0.45f, -0.25f, 0.40f, 0), blk); // cuerpo + cabeza a la derecha
        l.DrawColoredPolygon(P(o, s, 0.60f, -0.60f, 0.52f, -0.78f, 0.58f, -0.62f), Color.FromHtml("#EDE6D2")); // asta
        l.DrawColoredPolygon(P(o, s, 0.70f, -0.60f, 0.80f, -0.76f, 0.74f, -0.58f), Color.FromHtml("#EDE6D2")); // asta
        l.DrawColoredPolygon(P(o, s, -0.55f, -0.40f, -0.72f, -0.20f, -0.68f, -0.18f, -0.55f, -0.32f), blk); // pierna
        l.DrawCircle(o + new Vector2(0.64f, -0.52f) * s, 0.02f * s, Colors.Black); // ojo
        l.DrawPolyline(P(o, s, -0.55f, 0, -0.55f, -0.22f, -0.50f, -0.50f, 0.30f, -0.55f, 0.45f, -0.50f), tas, Math.Max(1f, 0.12f * k), false);
    }

    // Gallo de perfil a la derecha: cola azul, cuerpo, cresta roja, pico y patas.
    void Rooster(Layer l, Vector2 o, float hgt, float k)
    {
        float s = hgt;
        Color plu = Color.FromHtml("#E8641E").Lerp(Color.FromHtml("#9A7A5A"), 0.25f * _wear);
        Color ble = Color.FromHtml("#1F3FA0"), red = Color.FromHtml("#C8102E");
        l.DrawColoredPolygon(P(o, s, -0.55f, -0.35f, -0.75f, -0.95f, -0.55f, -0.70f, -0.60f, -1.05f, -0.40f, -0.62f, -0.38f, -0.40f), ble); // cola
        l.DrawColoredPolygon(P(o, s, -0.45f, -0.35f, -0.30f, -0.70f, 0.05f, -0.72f, 0.20f, -0.95f, 0.32f, -1.0f, 0.42f, -0.92f, 0.40f, -0.75f, 0.25f, -0.50f, 0.10f, -0.25f, -0.20f, -0.20f), plu); // cuerpo
        l.DrawColoredPolygon(P(o, s, 0.22f, -1.00f, 0.26f, -1.12f, 0.32f, -1.04f, 0.36f, -1.13f, 0.40f, -0.98f), red); // cresta
        l.DrawColoredPolygon(P(o, s, 0.42f, -0.9f, 0.52f, -0.86f, 0.42f, -0.84f), Color.FromHtml("#F2C230")); // pico
        l.DrawColoredPolygon(P(o, s, 0.36f, -0.82f, 0.40f, -0.70f, 0.33f, -0.74f), red); // carúncula
        l.DrawLine(o + new Vector2(-0.12f * s, -0.22f * s), o + new Vector2(-0.15f * s, 0), Color.FromHtml("#D9A23A"), Math.Max(1, 0.3f * k), false); // pata
        l.DrawLine(o + new Vector2(0.02f * s, -0.22f * s), o + new Vector2(0.05f * s, 0), Color.FromHtml("#D9A23A"), Math.Max(1, 0.3f * k), false); // pata
        l.DrawCircle(o + new Vector2(0.33f * s, -0.88f * s), 0.018f * s, Colors.Black); // ojo
    }

    // Bandera cubana en su asta.
    void CubanFlag(Layer l, Vector2 o, float hgt, float k)
    {
        float s = hgt;
        float w2 = 0.9f * s, h2 = 0.55f * s;
        l.DrawLine(o, o + new Vector2(0, -1.15f * s), new Color(0.8f, 0.8f, 0.82f), Math.Max(1f, 0.25f * k), false);
        Vector2 sq = o + new Vector2(0, -1.12f * s);
        for (int i = 0; i < 5; i++)
            l.DrawRect(new Rect2(sq + new Vector2(0, h2 * i / 5), new Vector2(w2, h2 / 5 + 0.5f)),
                i % 2 == 0 ? Color.FromHtml("#1F3FA0") : Color.FromHtml("#F4F1EA"));
        l.DrawColoredPolygon(new[] { sq, sq + new Vector2(h2 * 0.87f, h2 / 2), sq + new Vector2(0, h2) }, Color.FromHtml("#C8102E"));
        l.DrawCircle(sq + new Vector2(h2 * 0.30f, h2 / 2), h2 * 0.09f, Color.FromHtml("#F4F1EA"));
    }

    // Figurita de jugador: tronco, piernas, cabeza con gorra y brazos; el bateador
    // lleva el bate.
    void Figure(Layer l, Vector2 o, float hgt, float k, bool batter)
    {
        // A negative s mirrors only x. yEsc stays positive so the figure is not turned upside
        // down.
        float s = hgt * (batter ? 1 : -1); // espejado cuando no batea
        float yEsc = hgt;                 // escala vertical igual que la horizontal
        Vector2 Q(float x, float y) => o + new Vector2(x * s, y * yEsc);
        Color trav = Color.FromHtml("#F4F1EA").Lerp(Color.FromHtml("#B9B2A0"), 0.3f * _wear); // uniforme
        Color green = Color.FromHtml("#2E8B3E"), red = Color.FromHtml("#D62828");
        l.DrawColoredPolygon(new[] { Q(-0.12f, -0.6f), Q(0.12f, -0.6f), Q(0.14f, -0.15f), Q(-0.14f, -0.15f) }, trav);
        l.DrawColoredPolygon(new[] { Q(-0.14f, -0.15f), Q(-0.02f, -0.15f), Q(-0.10f, 0.4f), Q(-0.2f, 0.4f) }, trav);
        l.DrawColoredPolygon(new[] { Q(0.02f, -0.15f), Q(0.14f, -0.15f), Q(0.2f, 0.4f), Q(0.10f, 0.4f) }, trav);
        l.DrawCircle(Q(0, -0.72f), 0.10f * hgt, Color.FromHtml("#A9785A"));     // cabeza
        l.DrawColoredPolygon(new[] { Q(-0.11f, -0.76f), Q(0.11f, -0.76f), Q(0.2f, -0.72f), Q(-0.11f, -0.70f) }, red); // gorra
        // Brazos: alzados al bate en bateo; si no, abiertos.
        l.DrawLine(Q(0.12f, -0.55f), batter ? Q(0.40f, -0.95f) : Q(0.36f, -0.30f), green, Math.Max(1f, 0.45f * k), false);
        if (batter)
            l.DrawLine(Q(0.36f, -0.88f), Q(0.55f, -1.15f), Color.FromHtml("#B8864A"), Math.Max(1f, 0.55f * k), false);
        l.DrawLine(Q(-0.12f, -0.55f), batter ? Q(0.10f, -0.85f) : Q(-0.38f, -0.85f), green, Math.Max(1f, 0.45f * k), false);
    }

    // Logo ajustado a la caja (ancho o alto, el que llene), centrado.
    static void DrawLogoFit(CanvasItem ci, string abbr, Rect2 box)
    {
        Texture2D tex = Art.Logo(abbr);
        if (tex == null) return;
        float aspect = (float)tex.GetWidth() / tex.GetHeight();
        // The size is the largest that fits the box at the texture's aspect ratio: a 100×50 box
        // and aspect 2 give 100×50, while a 100×100 box gives 100×50 centred vertically.
        float dw = Math.Min(box.Size.X, box.Size.Y * aspect), dh = dw / aspect;
        ci.DrawTextureRect(tex, new Rect2(box.Position + (box.Size - new Vector2(dw, dh)) / 2, new Vector2(dw, dh)), false);
    }

    // Iluminación por hora: lavado de color desde los costados, cálido de día y frío
    // de noche.
    void PaintWash(Layer l)
    {
        Color c = _hour == Hour.Noche ? WashNight : WashDay;
        Color e = new Color(c, 0);
        // Each side ramp covers 34% of the width. It is fully coloured at the edge and transparent
        // toward the centre.
        float w = l.Size.X, h = l.Size.Y, g = w * 0.34f; // rampa simétrica
        l.DrawPolygon(new[] { new Vector2(0, 0), new Vector2(g, 0), new Vector2(g, h), new Vector2(0, h) },
            new[] { c, e, e, c });
        l.DrawPolygon(new[] { new Vector2(w - g, 0), new Vector2(w, 0), new Vector2(w, h), new Vector2(w - g, h) },
            new[] { e, c, c, e });
    }

    static Vector2 W(V2 v) => new((float)v.X, (float)v.Y);

    void AddTag(Vector2 at, string text, Color bg, Color fg, int fs, float t)
    {
        // _tags is a ring buffer: once it is full, the oldest tag is overwritten. _tagN keeps
        // counting past the length.
        _tags[_tagN % _tags.Length] = (at, text, bg, fg, fs, t);
        _tagN++;
    }

    // Eventos nuevos de la jugada → sonidos, rótulos, botes y marcas.
    void ConsumeEvents(float t)
    {
        FieldPlay play = _fp;
        // _evSeen persists between calls, so each event is handled exactly once even though the
        // play adds events over several frames.
        while (_evSeen < play.Events.Count)
        {
            FieldEvent ev = play.Events[_evSeen++];
            switch (ev.Kind)
            {
                case FieldEventKind.Catch: AddTag(W(play.F[ev.Fielder].P), "¡ATRAPADA!", DuelArt.Ink, DuelArt.Cream, 18, t); break;
                case FieldEventKind.Out:
                    // A tag out (not a force, at a base) also labels the tagger. El rótulo se sube un poco sobre el fildeador.
                    if (!ev.Force && ev.Base > 0 && ev.Fielder is >= 0 and < 9)
                        AddTag(W(play.F[ev.Fielder].P) + new Vector2(0, -4f), "¡EN PLANCHA!", DuelArt.Cream, DuelArt.Ink, 15, t);
                    // A negative runner index means no runner is involved, so only the tag is
                    // shown.
                    if (ev.Runner >= 0) _outAt[ev.Runner] = t;
                    // An out at base index 0 gets no tag.
                    if (ev.Base > 0) AddTag(W(FieldGeometry.Bases[ev.Base]), OutAtBase[ev.Base], DuelArt.Ink, DuelArt.Cream, 18, t);
                    break;
                // The base index is clamped to 1..4 so it always points to a valid base.
                case FieldEventKind.Safe: AddTag(W(FieldGeometry.Bases[Math.Clamp(ev.Base, 1, 4)]), "¡SAFE!", DuelArt.Red, DuelArt.Cream, 18, t); break;
                case FieldEventKind.Error: AddTag(W(play.F[ev.Fielder].P), $"¡ERROR! · E{ev.Fielder + 1}", DuelArt.Red, DuelArt.Cream, 17, t); break;
                case FieldEventKind.ThrowError:
                    // El rótulo va donde cayó el tiro; sin posición, a la base.
                    Vector2 pat = ev.X != 0 || ev.Y != 0 ? new((float)ev.X, (float)ev.Y) : W(FieldGeometry.Bases[Math.Clamp(ev.Base, 1, 4)]);
                    AddTag(pat, $"¡TIRO MALO! · E{ev.Fielder + 1}", DuelArt.Red, DuelArt.Cream, 17, t); break;
                case FieldEventKind.WideThrow:
                    if (ev.Force) AddTag(new Vector2((float)ev.X, (float)ev.Y), "¡LO SACÓ DE LA BASE!", DuelArt.Cream, DuelArt.Ink, 15, t); break;
                case FieldEventKind.Bounce: AddBounce(new Vector2((float)ev.X, (float)ev.Y), t); break;
                case FieldEventKind.Run:
                    if (ev.Runner >= 0) _runAt[ev.Runner] = t;
                    AddTag(new Vector2(0, -3f), "+1 CARRERA", DuelArt.Gold, DuelArt.Ink, 16, t);
                    break;
                case FieldEventKind.GroundRuleDouble: AddTag(new Vector2((float)play.BX, (float)play.BY), "DOBLE POR REGLA", DuelArt.Red, DuelArt.Cream, 18, t); break;
                case FieldEventKind.Drop: // marca única donde cae la pelota
                    // Only the first landing of the play leaves a mark; _splatAt stays at or above
                    // zero after that.
                    if (_splatAt < 0)
                    {
                        _spot = new Vector2((float)play.BX, (float)play.BY);
                        MakeSplat(hr: false);
                        _splatAt = t;
                    }
                    break;
                case FieldEventKind.Wall: // polvo + rótulo de pared
                    Vector2 bat = new((float)play.BX, (float)play.BY);
                    _dust.Puff(bat, 12, 1.4f);
                    AddTag(bat, "¡A LA PARED!", DuelArt.Cream, DuelArt.Ink, 15, t);
                    break;
                case FieldEventKind.HomeRun:
                    _hrAt = t;
                    _spot = W(play.HrLanding);
                    // Atan2(X, Y) measures the angle from the Y axis, in degrees, which is the
                    // form FencePt is passed.
                    float hrAngle = Mathf.RadToDeg(Mathf.Atan2(_spot.X, _spot.Y));
                    _wallPt = _geo.FencePt(hrAngle, 0.96f);
                    // When the result gives no distance, the feet are derived from the landing
                    // distance: 120 units / 0.3048 ≈ 394.
                    _hrFeet = play.Result.HrFeet > 0 ? play.Result.HrFeet
                        : (int)Math.Round(_spot.Length() / 0.3048f);
                    // The number strings are built ahead of time, with 40 to spare, so drawing the
                    // distance can index them without formatting text each frame.
                    if (_feetTxt == null || _feetTxt.Length <= _hrFeet)
                    {
                        _feetTxt = new string[_hrFeet + 40];
                        for (int i = 0; i < _feetTxt.Length; i++) _feetTxt[i] = i.ToString();
                    }
                    MakeSplat(hr: true);
                    _splatAt = t + 0.4f; // la marca se posa sobre la pelota recién aterrizada
                    AddTag(_wallPt, "¡JONRÓN!", DuelArt.Gold, DuelArt.Ink, 22, t);
                    break;
            }
            // Sound, figures and listeners receive every event, including kinds the switch does
            // not tag.
            _sounds.OnEvent(ev);
            FigEvent(play, ev, t);
            PlayEvent?.Invoke(ev);
        }
        // Nota de la jugada al terminar: doble/triple play o el tipo de hit, sobre el
        // bateador.
        if (play.Done && _endAt < 0)
        {
            // A double play is checked before a triple play. Outcomes outside the listed ones give
            // null and show no note.
            FieldResult r = play.Result;
            string tren = r.DoublePlay ? "¡DOBLE PLAY!"
                : r.TriplePlay ? "¡TRIPLE PLAY!"
                : r.Outcome switch
                {
                    PaOutcome.Single => r.InfieldHit ? "SENCILLO AL CUADRO" : "SENCILLO",
                    PaOutcome.Double => "DOBLE",
                    PaOutcome.Triple => "TRIPLE",
                    PaOutcome.FieldersChoice => "SELECCIÓN",
                    _ => null,
                };
            // The note appears only when slot 0 of R holds a batter.
            if (tren != null && play.R[0] is { } b) // el bateador
                AddTag(W(b.Pos) + new Vector2(0, 4.5f), tren, DuelArt.Red, DuelArt.Cream, 20, t + 0.15f);
        }
    }

    // Bote de la pelota: marca sobre la grama + polvo.
    void AddBounce(Vector2 at, float t)
    {
        // Bounces share the same ring-buffer scheme as the tags.
        _bounce[_bounceN % _bounce.Length] = (at, t);
        _bounceN++;
        _dust.Puff(at, 3, 0.35f);
    }
    void PaintBounces(Layer l, float t)
    {
        // Until the buffer first fills, only the slots written so far are read.
        int n = Math.Min(_bounceN, _bounce.Length);
        for (int i = 0; i < n; i++)
        {
            var (at, t0) = _bounce[i];
            float age = t - t0;
            // Bounces dated in the future, or older than 0.9 s, are skipped.
            if (age < 0 || age > 0.9f) continue;
            float f = age / 0.9f;
            // The alpha fades quadratically from 0.6: at half its life (f=0.5) it is 0.15.
            float al = 0.6f * (1 - f) * (1 - f);
            // Anillo que se abre y apaga en el punto del bote.
            Vector2 c = ToS(at);
            float rr = Math.Max(2.5f, 0.45f * _camZ) * (1 + f * 0.7f);
            l.DrawArc(c, rr, 0, Mathf.Tau, 18, new Color(FigPainter.Ink, al), 1.6f, true);
            l.DrawCircle(c, Math.Max(1f, 0.12f * _camZ), new Color(FigPainter.Ink, al));
        }
    }

    void MakeSplat(bool hr)
    {
        _splat.Clear();
        // A new unseeded Random is created each time, so splats differ from play to play.
        var rnd = new Random();
        Color[] palette = [ new(DuelArt.Red, 0.78f), new(DuelArt.Ink, 0.7f), hr ? new(DuelArt.Gold, 0.85f) : new(DuelArt.Red, 0.5f) ];
        for (int i = 0, n = hr ? 22 : 9; i < n; i++)
        {
            float a = (float)rnd.NextDouble() * Mathf.Tau, d = (float)rnd.NextDouble();
            // The distance is uniform in 0..1 and the colours cycle through the three palette
            // entries in order.
            _splat.Add((new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d, 0.12f + (float)rnd.NextDouble() * 0.3f, palette[i % 3]));
        }
    }
}
