/*
 * Draws a batter card: a team-coloured flood under a clipped portrait, then a divider, the surname
 * with jersey number, and a small mono stat line. Prewarm may build the portrait early, and Setup
 * then reuses it through Apply instead of adding a second one. Setup also stores the texts and
 * sizes the name font. _Draw paints the background and text, while the portrait and order overlay
 * are children drawn over it.
 */
using System;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/** Tarjeta del bateador: foto sobre el color del equipo, nombre, dorsal y línea. */
public sealed partial class TicketCard : Control
{
    public const float W = 142, PicH = 132, H = 191;
    const float PortraitH = 178.2f;
    /// <summary>
    /// Clips the portrait to the 138 × 132 photo area, so the 178.2 px tall portrait is cut off at
    /// the divider.
    /// </summary>
    readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    Portrait _pic;
    Color _flood;
    static readonly StyleBoxFlat CardBox = ThemeFactory.BoxCached(BugArt.Card, BugArt.Ink, 2, 4, 0, 0, 0);
    string _name = "", _num = "", _line = "", _ord = "";
    int _nameFs = 22;
    public Vector2 Home;

    /* overlay del orden encima de la foto */
    sealed partial class OrdOver : Control
    {
        public TicketCard Card;
        public OrdOver()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            // ZIndex 1 keeps the order digit above the portrait, which is added to the same clip
            // after this overlay.
            ZIndex = 1;
        }

        public override void _Draw()
        {
            if (Card == null || Card._ord.Length == 0) return;
            var f = Ui.Fonts.Display;
            // The text is right-aligned to end at x = 130 inside the clip, in a faded card colour.
            DrawString(f, new Vector2(130 - BugArt.Width(f, 26, Card._ord), BugArt.Base(f, 26, 4)),
                Card._ord, HorizontalAlignment.Left, -1, 26, new Color(BugArt.Card, 0.35f));
        }
    }
    readonly OrdOver _ordOver = new();

    public TicketCard()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(W, H);
        PivotOffset = new Vector2(W / 2, H / 2);
        _clip.Position = new Vector2(2, 2);
        _clip.Size = new Vector2(W - 4, PicH);
        AddChild(_clip);
        _ordOver.Card = this;
        _clip.AddChild(_ordOver);
    }

    /** Crea el retrato por adelantado si aún no existe. */
    public void Prewarm(Team t, int playerId)
    {
        if (_pic == null)
        {
            _pic = new Portrait(t, playerId, true, PortraitH);
            _clip.AddChild(_pic);
            Fit();
        }
    }

    public void Setup(BugBatter b)
    {
        if (b == null) return;
        _flood = BugArt.Flood(b.T);
        if (_pic == null)
        {
            _pic = new Portrait(b.T, b.P.Id, true, PortraitH);
            _clip.AddChild(_pic);
        }
        else
            _pic.Apply(b.T, b.P.Id);
        Fit();
        _name = b.P.LastName.ToUpperInvariant();
        _num = b.P.JerseyNumber > 0 ? $"#{b.P.JerseyNumber}" : "";
        _line = b.Line;
        _ord = b.Order > 0 ? b.Order.ToString() : "";
        _ordOver.QueueRedraw();
        _nameFs = 22;
        // Steps the font down from 22 until the surname, a 5 px gap and the number fit in W - 16 =
        // 126 px. It stops at 13 even if the text still overflows.
        while (_nameFs > 13 && BugArt.Width(Fonts.Display, _nameFs, _name)
                               + 5 + BugArt.Width(Fonts.Display, _nameFs, _num) > W - 16) _nameFs--;
        QueueRedraw();
    }

    /** Centra el retrato horizontalmente dentro del recorte. */
    void Fit()
    {
        if (_pic == null) return;
        float pw = _pic.CustomMinimumSize.X;
        _pic.Size = new Vector2(pw, PortraitH);
        // pw is the portrait's minimum width; a portrait wider than the clip gets a negative x and
        // is cut evenly on both sides.
        _pic.Position = new Vector2((_clip.Size.X - pw) / 2, 2);
    }

    public override void _Draw()
    {
        DrawStyleBox(CardBox, new Rect2(0, 0, W, H));
        DrawRect(new Rect2(2, 2, W - 4, PicH), _flood);
        var f = Fonts.Display;
        float by = PicH + 2, ny = by + 2 + 7;
        DrawRect(new Rect2(2, by, W - 4, 2), BugArt.Ink);
        // Moves the baseline down by half the shrink, for example 4 px for an 18 px font, so a
        // shrunken name stays centred in the 22 px band.
        float nb = BugArt.Base(f, _nameFs, ny + (22 - _nameFs) / 2f);
        DrawString(f, new Vector2(10, nb), _name, HorizontalAlignment.Left, -1, _nameFs, BugArt.Ink);
        if (_num.Length > 0) DrawString(f, new Vector2(10 + BugArt.Width(f, _nameFs, _name) + 5, nb),
            _num, HorizontalAlignment.Left, -1, _nameFs, BugArt.Red);
        var fMono = Fonts.Spaced(Fonts.MonoSemi, 1);
        DrawString(fMono, new Vector2(10, BugArt.Base(fMono, 11, ny + 22 + 5)),
            _line, HorizontalAlignment.Left, -1, 11, BugArt.Muted);
    }
}
