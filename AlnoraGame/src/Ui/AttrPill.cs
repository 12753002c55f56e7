using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// One learned-attribute slot -- the personality *visually learned*
/// rather than numerated. Never named as a score; it reads as a small
/// ledger slot: a token, the held range in tabular numerals, and below
/// a dim 1-20 track showing where on the scale it sits. Uncertainty
/// compresses visibly (the fill narrows as the range tightens) -- the
/// range, never a false precise number.
/// </summary>
public partial class AttrPill : Control {
    private string _key = "";
    private string _val = "";
    private int _lo = 1;
    private int _hi = 1;
    private Color _tone = Palette.Ink;

    // Faint ink for the border and the track.
    private static readonly Color Border = new(Palette.Ink, 0.16f);
    private static readonly Color Track = new(Palette.Ink, 0.10f);

    public AttrPill() {
        CustomMinimumSize = new Vector2(68f, 24f);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Set(string key, int lo, int hi) {
        _key = key;
        _lo = lo;
        _hi = hi;
        // Equal bounds show a single number, so a fully narrowed range reads as one value.
        _val = lo == hi ? lo.ToString() : $"{lo}–{hi}";
        // Integer division truncates the midpoint: 5 and 8 colour as 6.
        _tone = DataTable.BandColor((lo + hi) / 2);
        QueueRedraw();
    }

    public override void _Draw() {
        var w = Size.X;
        var h = Size.Y;

        // Paper fill + faint ink border, flat/unrounded.
        DrawRect(new Rect2(Vector2.Zero, Size), Palette.Paper);
        DrawRect(new Rect2(Vector2.Zero, Size), Border, false, 1.5f);

        // Token: ink-soft, left-aligned, 9px mono.
        DrawString(
            Fonts.Mono,
            new Vector2(4, 13),
            _key,
            HorizontalAlignment.Left,
            -1,
            9,
            Palette.InkSoft);

        // Range: band-tone, right-aligned, 12px mono semi-bold.
        DrawString(
            Fonts.MonoSemi,
            new Vector2(0, 14),
            _val,
            HorizontalAlignment.Right,
            w - 4,
            12,
            _tone);

        // Compression track: a dim baseline with the fill positioned
        // within it; the fill narrows as the range narrows (_lo/_hi
        // normalized 1-20).
        const float trackX = 5;
        var trackW = w - trackX * 2;
        const float trackH = 3f;
        DrawRect(new Rect2(trackX, h - 6f, trackW, trackH), Track);

        // Bounds map 1-20 onto 0-1: 1 gives 0, 20 gives 1, 5 gives about 0.21.
        var lo01 = (_lo - 1) / 19f;
        var hi01 = (_hi - 1) / 19f;
        // The fill is never narrower than 3px, so an exact value still shows a mark.
        var band = Mathf.Max(3, (hi01 - lo01) * trackW);
        // Min keeps the minimum-width fill inside the track; with lo=hi=20 on a 68px pill the
        // track is 58px and x is 5+55.
        var x = trackX + Mathf.Min(lo01 * trackW, trackW - band);
        DrawRect(new Rect2(x, h - 1 - 5f, band, trackH), _tone);
    }
}
