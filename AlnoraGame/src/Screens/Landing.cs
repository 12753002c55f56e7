// Single-canvas crossfade cell: BOTH layers live on one control and `_land`
// drives the crossfade directly — no tween, no Control.Hide/Show. Draws
// happen in the PaintLayer callbacks only, so redraws always reflect the
// CURRENT `_land`.
using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

internal partial class PaintLayer : Control
{
    public Action<PaintLayer> Paint;
    public PaintLayer() { MouseFilter = MouseFilterEnum.Ignore; }
    public override void _Draw() => Paint?.Invoke(this);
}

internal abstract partial class LandingCell : Control
{
    protected readonly PaintLayer Pend = new();
    protected readonly PaintLayer Card = new();
    /// <summary>
    /// The -1 sentinel lies outside the usual 0..1 progress, so a first Land(0) is not skipped as
    /// unchanged.
    /// </summary>
    float _land = -1; public bool Landed { get; private set; }
    protected LandingCell()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // The hover line is added last so it draws above both paint layers.
        AddChild(Pend); AddChild(Card); AddChild(_hoverLine);
        Pend.Paint = DrawPending; Card.Paint = DrawCard;
        Resized += () => { Pend.Size = Size; Card.Size = Size;
            _hoverLine.Position = new Vector2(0, Size.Y - 2);
            _hoverLine.Size = new Vector2(Size.X, 2); };
        MouseEntered += () => _hoverLine.Visible = _linked;
        MouseExited += () => _hoverLine.Visible = false;
    }
    protected abstract void DrawPending(PaintLayer l);
    protected abstract void DrawCard(PaintLayer l);

    // Click-through to the game card (0 = no card). A red line flush to the
    // cell bottom shows on hover while the cell is linked.
    protected int GameId;
    readonly ColorRect _hoverLine = new() { Color = Palette.Red, Visible = false,
        MouseFilter = MouseFilterEnum.Ignore };
    bool _linked;
    void SyncLink()
    {
        // A cell is clickable only after it has landed and has a real game id. An id of 0 or below
        // stays inert.
        bool want = Landed && GameId > 0;
        if (want == _linked) return;
        _linked = want;
        // Stop is needed for GuiInput and the enter/exit events to reach an unlinked-ignoring
        // cell.
        MouseFilter = want ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        MouseDefaultCursorShape = want ? CursorShape.PointingHand : CursorShape.Arrow;
        if (!want) _hoverLine.Visible = false;
    }

    // Only live when linked.
    public override void _GuiInput(InputEvent e)
    {
        if (_linked && e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        { AcceptEvent(); CardOpen.Game(GameId); }
    }

    protected void Reset()
    {
        Landed = false; _land = -1; SyncLink();
        Pend.Modulate = Colors.White; Pend.Visible = true;
        // The card starts 8px low, which matches Land at ease 0, so the first frame does not jump.
        Card.Visible = false; Card.Position = new Vector2(0, 8);
        Pend.QueueRedraw(); Card.QueueRedraw();
    }

    // Crossfade at progress p: the card lifts Y 8→0 while fading in; the
    // pend layer fades out by opacity only.
    public void Land(float p)
    {
        // Linking happens before the unchanged-progress check, so repeated equal calls still mark
        // the cell landed.
        if (!Landed) { Landed = true; SyncLink(); }
        if (Mathf.IsEqualApprox(p, _land)) return;
        _land = p; float e = SimInk.Ease(p);
        Card.Visible = true;
        Card.Modulate = new Color(1, 1, 1, e);
        // At e=0.5 the card sits 4px low. Rounding keeps it on whole pixels.
        Card.Position = new Vector2(0, MathF.Round(8f * (1 - e)));
        Pend.Modulate = new Color(1, 1, 1, 1 - e);
        // The pending layer is hidden once fully covered, so it stops drawing under the card.
        Pend.Visible = e < 1f;
    }
}

readonly record struct CellMetrics(float LogoH, float LogoW, int Font, float PadX, float PadY, bool Label);
