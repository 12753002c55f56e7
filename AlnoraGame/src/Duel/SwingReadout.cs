using System;
using System.Globalization;
using Godot;
using QualeNix.Sim;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

// El reporte del swing, en tira, del lado de la bata. Cuenta qué tan temprano o tarde salió el
// swing respecto del contacto, sobre un riel en ms centrado en cero, y cómo fue el contacto
// (sólido, débil o fallido) en un chip. Si no se le tiró, dice por cuánto pasó la bola dentro o
// fuera de la zona y qué significa eso.
//
// Lo llena Set con el resultado del tiro; el menú lo abre con SetSample.
public partial class SwingReadout : Control
{
    public const float W = 324, H = 84, HTake = 66;
    // El riel cubre ±120 ms; un swing fuera de ese rango se marca con un chevrón junto al borde.
    public const float RulerMs = 120f;

    private const float Pad = 14f;
    private const float RulerX = 30f;
    private const float RulerW = 264f;
    private const float RulerY = 48f;
    private const float RulerH = 10f;
    private static readonly Color SolidCol = Palette.Green;
    private static readonly Color WeakCol = Color.FromHtml("#9A6A12");

    /// <summary>
    /// Reused buffers avoid allocating on every draw. _tri is shared by Tick, Chevron and Arrow,
    /// and each one fills all three points before drawing.
    /// </summary>
    private readonly Vector2[] _tri = new Vector2[3];
    private readonly Vector2[] _triL = new Vector2[4];

    // Los derivados del último tiro se calculan una vez en Set; _Draw sólo los lee.
    private bool _took;
    private bool _inZone;
    private float _err;
    private float _solid;        // semiancho sólido en ms
    private float _weak;         // semiancho débil en ms
    private float _wordW;        // ancho de _word a su tamaño, el texto de ms se acomoda a ese margen
    private float _chipW;
    private int _dir;
    private string _word = "", _ms = "", _chip = "", _place = "", _means = "";
    private int _wordFs = 26;
    private Color _chipCol = DuelArt.Red;

    // Alto de la tira: más baja cuando no se le tiró.
    public float TicketH => _took ? HTake : H;
    public bool IsTake => _took;

    public SwingReadout()
    {
        // Ignoring the mouse lets clicks pass through to whatever is under the panel.
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(W, H);
        // The panel stays hidden until a result is shown.
        Visible = false;
    }

    public override void _Draw()
    {
        float h = TicketH;
        var r = new Rect2(0, 0, W, h);
        // The shadow is offset by 4 px and drawn first so that the card covers it.
        DrawRect(new Rect2(r.Position + new Vector2(4, 4), r.Size), DuelArt.Ink);
        DrawRect(r, DuelArt.Ink);
        DrawRect(r.Grow(-2), DuelArt.Cream);
        var disp = Fonts.Display;
        var semi = Fonts.MonoSemi;
        var mono = Fonts.Mono;

        if (_took)
        {
            DrawString(disp, new Vector2(Pad, 34), _word, HorizontalAlignment.Left, -1, _wordFs, DuelArt.Ink);
            DrawString(semi, new Vector2(Pad, 54), _place, HorizontalAlignment.Left, -1, 12,
                _inZone ? DuelArt.Red : DuelArt.Soft);
            float mw = mono.GetStringSize(_means, HorizontalAlignment.Left, -1, 11).X;
            DrawString(mono, new Vector2(W - 14 - mw, 54), _means, HorizontalAlignment.Left, -1, 11, DuelArt.Soft);
            return;
        }

        DrawString(disp, new Vector2(Pad, 33), _word, HorizontalAlignment.Left, -1, _wordFs, DuelArt.Ink);
        DrawString(semi, new Vector2(Pad + _wordW + 8, 32), _ms, HorizontalAlignment.Left, -1, 15, DuelArt.Red);
        var chip = new Rect2(W - 14 - _chipW, 13, _chipW, 23);
        DrawRect(chip, DuelArt.Ink);
        DrawRect(chip.Grow(-1.5f), _chipCol);
        float cw = disp.GetStringSize(_chip, HorizontalAlignment.Left, -1, 14).X;
        DrawString(disp, new Vector2(Mathf.Round(chip.Position.X + (_chipW - cw) / 2), 30), _chip,
            HorizontalAlignment.Left, -1, 14, DuelArt.Cream);

        var arr = new Rect2(chip.Position.X - 30, 13, 23, 23);
        DrawRect(arr, DuelArt.Ink);
        // The arrow box gets a darker fill only when the swing has a direction.
        DrawRect(arr.Grow(-1.5f), _dir != 0 ? DuelArt.PaperDark : DuelArt.Cream);
        Arrow(arr.GetCenter(), _dir);

        // ───────── El riel: el centro es timing cero ─────────
        float y = RulerY;
        DrawRect(new Rect2(RulerX, y, RulerW, RulerH), new Color(DuelArt.Red, 0.16f));
        // Banda débil; del lado tarde se recorta en LateSwingCut
        float weak = Math.Min(_weak, RulerMs);
        // The late edge of the weak band is also capped at LateSwingCut, which is converted from
        // seconds to ms. So the band can be shorter on the late side than on the early side.
        float miss = Math.Min(Math.Min(_weak, (float)(ArcadeDuel.LateSwingCut * 1000)), RulerMs);
        DrawRect(new Rect2(RulerPx(-weak), y, RulerPx(miss) - RulerPx(-weak), RulerH), DuelArt.PaperDark);
        // A solid band narrower than half a ms isn't drawn.
        if (_solid > 0.5f)
            DrawRect(new Rect2(RulerPx(-_solid), y, RulerPx(_solid) - RulerPx(-_solid), RulerH),
                new Color(SolidCol, 0.55f));
        DrawRect(new Rect2(RulerX, y, RulerW, RulerH), DuelArt.Ink, false, 1.3f);

        float cx = RulerPx(0);
        DrawLine(new Vector2(cx, y - 3), new Vector2(cx, y + RulerH + 3), DuelArt.Ink, 1.3f);
        // La marca del swing siempre se pinta (recortada al borde); fuera de ±RulerMs se suma un
        // chevrón por fuera del riel, del lado correspondiente.
        Tick(RulerPx(_err), y);
        if (Math.Abs(_err) > RulerMs)
            Chevron(_err < 0 ? RulerX - 8 : RulerX + RulerW + 8, y + RulerH / 2, _err < 0 ? -1 : 1);
        // Rótulos del riel: "TEMPRANO" y "TARDE" en los extremos y el cero al centro.
        DrawString(mono, new Vector2(RulerX, 76), "TEMPRANO", HorizontalAlignment.Left, -1, 9, DuelArt.Soft);
        float cw0 = mono.GetStringSize("0", HorizontalAlignment.Left, -1, 9).X;
        float tw = mono.GetStringSize("TARDE", HorizontalAlignment.Left, -1, 9).X;
        DrawString(mono, new Vector2(cx - cw0 / 2, 76), "0", HorizontalAlignment.Left, -1, 9, DuelArt.Soft);
        DrawString(mono, new Vector2(RulerX + RulerW - tw, 76), "TARDE", HorizontalAlignment.Left, -1, 9, DuelArt.Soft);
    }

    // Recibe el resultado del tiro una sola vez. Los derivados viven en campos; _Draw sólo lee.
    public void Set(ArcadeResult r, PitchFlight f)
    {
        _took = r.Took;
        double off = Math.Abs(f.End.X);
        double hw = 0.2604;
        _inZone = ArcadeDuel.InZone(f.End.X);

        float chipW;
        if (_took)
        {
            _word = "NO LE TIRASTE";
            // hw is treated as the zone's half-width, in the same units as End.X; ×100 gives cm.
            // Max(1, …) means a ball right on the edge still reads as at least 1 cm.
            _place = _inZone ? $"dentro por {Math.Max(1, Math.Round((hw - off) * 100)):0} cm" : $"fuera por {Math.Max(1, Math.Round((off - hw) * 100)):0} cm";
            _means = _inZone ? "en la zona: ponche" : "fuera: boleto";
        }
        else
        {
            var s = r.Swing;
            double err = s.TimingErrMs;
            // A window that isn't positive falls back to 30 ms, so the bands and TimingWord still
            // have a scale.
            double wms = r.EffWindowMs > 0 ? r.EffWindowMs : 30;
            _err = (float)err;
            _word = TimingWord(err, wms);
            // A non-finite error leaves the ms text empty instead of printing NaN or infinity.
            _ms = double.IsFinite(err)
                ? (err < 0 ? "−" : "+") + Math.Round(Math.Abs(err)).ToString(CultureInfo.InvariantCulture) + " ms"
                : "";
            double cost = ArcadeDuel.PitchCost(f);
            // Bandas del riel: sólido hasta la ventana × (1 − costo del pitch), débil hasta WeakEdge.
            _solid = (float)Math.Max(0, wms * (1 - cost));
            _weak = (float)Math.Max(0, wms * (ArcadeDuel.WeakEdge - cost));
            _dir = s.Dir;
            (_chip, _chipCol) = r.Kind switch
            {
                var k when k == ContactKind.Solid => ("SÓLIDO", SolidCol),
                var k when k == ContactKind.Weak => ("DÉBIL", WeakCol),
                _ => ("FALLIDO", DuelArt.Red)
            };
            // Ancho del chip redondeado, para centrar el texto en píxeles enteros.
            _chipW = Mathf.Round(Fonts.Display.GetStringSize(_chip,
                HorizontalAlignment.Left, -1, 14).X + Pad);
        }

        // Espacio que ocupan el chip, la flecha y los ms a la derecha de la palabra.
        chipW = (_took ? 0 : _chipW + RulerX + 8 + Fonts.MonoSemi.GetStringSize(_ms,
                    HorizontalAlignment.Left, -1, 15).X + 8);
        // The size is reset on every Set so that a shrink from an earlier result doesn't carry
        // over.
        _wordFs = 26;
        // La palabra se achica, hasta 18, mientras no quepa en lo que queda.
        while (_wordFs > 18 && (_wordW = Fonts.Display.GetStringSize(_word, HorizontalAlignment.Left, -1, _wordFs).X)
            > 296 - (_took ? 0 : chipW))
            _wordFs--;

        // The height follows TicketH, so the panel is shorter when the pitch wasn't swung at.
        Size = new Vector2(W, TicketH);
        QueueRedraw();
    }

    // "A TIEMPO" dentro del 35 % de la ventana; si no, "TEMPRANO" o "TARDE" según el signo.
    public static string TimingWord(double ms, double w) =>
        Math.Abs(ms) <= 0.35 * w ? "A TIEMPO" : ms < 0 ? "TEMPRANO" : "TARDE";

    // El menú lo abre con un tiro de muestra: se enciende sin jugar.
    public void SetSample(bool take)
    {
        double sx = take ? 0.10 : 0.30;
        var samp = new PitchFlight(PitchType.Recta, new Vec3(0, 17, 0),
            new Vec3(sx, 0.432, 0), 90, 0.42, default, 0, 0, 0.42, take, ArcadeDuel.OutDist(sx), 1);
        // The sample swing, at −22 ms with a 30 ms window, shows the early case with a weak chip.
        // For a take, 0.10 falls inside the zone and 0.30 outside it.
        Set(new ArcadeResult { Took = take, Kind = ContactKind.Weak, EffWindowMs = 30, Swing = SwingInput.Press(-22) },
            samp);
    }

    /// <summary>
    /// Maps ms to x, with zero at the ruler's centre (162 px). For example, −60 ms gives 30 + 132 −
    /// 66 = 96 px. Values beyond ±120 ms are clamped to the ruler's edges (30 and 294), which is
    /// why out-of-range swings also get a chevron.
    /// </summary>
    private float RulerPx(float ms) => RulerX + RulerW / 2 + Math.Clamp(ms, -RulerMs, RulerMs) / RulerMs * (RulerW / 2);

    private void Tick(float x, float y)
    {
        _tri[0] = new Vector2(x, y + RulerH - 2);
        _tri[1] = new Vector2(x - 6, y - 8.4f);
        _tri[2] = new Vector2(x + 6, y - 8.4f);
        DrawColoredPolygon(_tri, DuelArt.Red);
        // The first point is repeated to close the outline around the filled triangle.
        _triL[0] = _tri[0];
        _triL[1] = _tri[1];
        _triL[2] = _tri[2];
        _triL[3] = _tri[0];
        DrawPolyline(_triL, DuelArt.Ink, 1f, true);
    }

    // Marca del swing fuera de ±RulerMs: triángulo que apunta hacia afuera, junto al borde del riel.
    private void Chevron(float x, float y, int side)
    {
        _tri[0] = new Vector2(x + side * 4, y);
        _tri[1] = new Vector2(x - side * 3, y - 5);
        _tri[2] = new Vector2(x - side * 3, y + 5);
        DrawColoredPolygon(_tri, DuelArt.Red);
    }

    private void Arrow(Vector2 c, int dir)
    {
        if (dir == 0)
        {
            DrawLine(c - new Vector2(4, 0), c + new Vector2(4, 0), DuelArt.Soft, 2f);
            return;
        }
        DrawLine(c - new Vector2(dir * 6, 0), c + new Vector2(dir * 3, 0), DuelArt.Ink, 2.2f);
        _tri[0] = c + new Vector2(dir * 7, 0);
        _tri[1] = c + new Vector2(dir, -5);
        _tri[2] = c + new Vector2(dir, 5);
        DrawColoredPolygon(_tri, DuelArt.Ink);
    }
}
