using Godot;
using Alnora.Game.Screens.Calendar;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

// Barra de atajos del calendario: cada tecla en su cápsula con la acción
// al lado. Ancho medido con la misma fuente que se dibuja: los caps se
// ensanchan o encogen con la letra real.
internal sealed partial class CalKeys : Control
{
    private static readonly (string Key, string Lbl)[] Items =
    {
        ("←→", "serie"), ("↑↓", "juego"), ("Enter", "anotación"),
        ("F", "ficha"), ("T", "rival"), ("Inicio", "serie en juego"),
    };

    private readonly float[] _kw = new float[Items.Length];
    private readonly float[] _ww = new float[Items.Length];

    public CalKeys()
    {
        MouseFilter = MouseFilterEnum.Ignore; // (sin el, el clic muere aca)
        SizeFlagsVertical = SizeFlags.ShrinkCenter; // el HBox estira a la fila entera
        var w = 0f;
        for (var i = 0; i < Items.Length; i++) {
            // Ceil keeps fractional glyph widths from shrinking the minimum size below what is
            // drawn.
            _kw[i] = Mathf.Ceil(CalDraw.W(CalDraw.M6, 11, Items[i].Key)) + 10;  // cap: letra + marco
            _ww[i] = Mathf.Ceil(CalDraw.W(Ui.Fonts.Mono, 12, Items[i].Lbl));
            // Total width must match what _Draw advances: each item is cap + 5 gap + label, plus
            // 12 before every item but the first. Two items with caps 30,20 and labels 40,25 give
            // 75 + 50 + 12 = 137.
            w += _kw[i] + 5 + _ww[i] + (i > 0 ? 12 : 0);
        }
        CustomMinimumSize = new Vector2(w, 22);
    }

    public override void _Draw()
    {
        var x = 0f;
        for (var i = 0; i < Items.Length; i++) {
            // The 12 spacing and 5 gap mirror the constructor sum; changing one side only makes
            // the last label clip or leave slack.
            if (i > 0) x += 12;
            var r = new Rect2(x, 1, _kw[i], 19);
            // Sombra + borde, como los chips/cartas del resto del app.
            DrawStyleBox(CalDraw.Flat(CalDraw.Ink, CalDraw.Ink, 0, 4, 0), new Rect2(r.Position + new Vector2(0, 1.5f), r.Size));
            DrawStyleBox(CalDraw.Flat(CalDraw.Card, CalDraw.Ink, 1, 4, 0), r);
            CalDraw.Text(this, CalDraw.M6, 11, Items[i].Key, r.Position.X, r.Position.Y, r.Size.Y, CalDraw.Ink, HorizontalAlignment.Center, r.Size.X);
            x += _kw[i] + 5;
            CalDraw.Text(this, Fonts.Mono, 12, Items[i].Lbl, x, 1, 20, Palette.InkSoft, HorizontalAlignment.Left, -1f);
            x += _ww[i];
        }
    }
}
