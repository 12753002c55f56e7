/*
 * Draws the small tab above the scorebug and animates label changes on it. Set stores the outgoing
 * and incoming text and the start time, and the parent's per-frame Step turns the elapsed time
 * into a wipe position for Layout. Layout splits the tab between two clipping children, new on the
 * left and old on the right. The "● EN JUEGO" label also gets three pip dots that pop, and Step
 * keeps asking for frames while a wipe or a recent pop is running.
 */
using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Tab above the scorebug. A new label wipes in from the left over the old one across <see cref="Dur"/>;
/// an instant set shows it at once. The "● EN JUEGO" label also draws three live pips.
/// </summary>
public sealed partial class BugTab : Control
{
    public const float W = 130f, H = 20f;
    private const float Dur = .36f;
    private static readonly StyleBoxFlat Box = MakeBox();
    private readonly Clip _new = new(), _old = new();
    /// <summary>
    /// Start time of the current wipe; -9 puts it long past, so the wipe counts as finished.
    /// </summary>
    private float _at = -9f;
    private Vector2 _pos;

    public BugTab()
    {
        MouseFilter = MouseFilterEnum.Ignore; Size = new(W, H);
        AddChild(_old); AddChild(_new);
        ZIndex = 1;
    }

    public void Set(string text, float now, bool instant = false)
    {
        // A repeated animated set is ignored, so the wipe does not restart; an instant set always
        // applies.
        if (!instant && text == _new.P.Text) return;
        // An instant set leaves the old side empty, so only the new text shows.
        _old.P.Text = instant ? "" : _new.P.Text;
        _new.P.Text = text; _at = instant ? -9f : now;
        Layout(instant ? 1 : 0);
    }

    /// <summary>Called once per frame by the parent; true while anything here still wants frames.</summary>
    public bool Step(float now, float bx, float by, bool open, bool[] pipOn, float[] pipAt)
    {
        // The position is written only when it changes, which avoids touching the node every
        // frame.
        var pos = Scorebug.Origin + new Vector2(bx + 98f, by - H);
        if (pos != _pos) Position = _pos = pos;
        // pipOn and pipAt need at least three entries, since the painters copy three of each.
        _new.P.SetPips(pipOn, pipAt, now); _old.P.SetPips(pipOn, pipAt, now);
        // Math.Max keeps a time before _at at 0. Past Dur the layout is fixed at 1.
        float e = now - _at; Layout(e >= Dur ? 1 : BugArt.EIO.Y(Math.Max(0, e) / Dur));
        bool pops = false;
        // A pip changed less than .45s ago is still popping, so both painters must redraw each
        // frame.
        for (int i = 0; i < 3; i++) pops |= now - pipAt[i] < .45f;
        if (pops) { _new.P.QueueRedraw(); _old.P.QueueRedraw(); }
        // The extra .05s asks for a few frames past the wipe so the final layout is drawn.
        return e < Dur + .05f || pops;
    }

    private void Layout(float p)
    {
        // Border between the two labels, from 2.5 to 127.5. At p = .5 it is 65: new gets 2.5–65,
        // old 65–127.5.
        float firstW = 2.5f + 125f * p;
        _new.Position = new(2.5f, 2.5f); _new.Size = new(Math.Max(0, firstW - 2.5f), 17.5f);
        _new.P.Position = Vector2.Zero;
        _old.Position = new(firstW, 2.5f); _old.Size = new(Math.Max(0, 127.5f - firstW), 17.5f);
        // Moving the old painter back by the clip's offset keeps its text fixed in tab space (65 +
        // 2.5 − 65 = 2.5), so the wipe covers it and does not slide it.
        _old.P.Position = new(2.5f - firstW, 0);
        _old.Visible = p < 1 && _old.P.Text.Length > 0;
    }

    /// <summary>
    /// The box is 22 tall, 2 more than H, and MakeBox removes its bottom border and corners.
    /// </summary>
    public override void _Draw() => DrawStyleBox(Box, new(0, 0, W, 22f));

    private static StyleBoxFlat MakeBox()
    {
        var b = Ui.ThemeFactory.Box(BugArt.Red, BugArt.Ink, 3, 5, 0);
        b.BorderWidthBottom = 0; b.CornerRadiusBottomLeft = b.CornerRadiusBottomRight = 0;
        return b;
    }

    /// <summary>Clips its painter to the part of the tab this label currently owns.</summary>
    private sealed partial class Clip : Control { public readonly Painter P = new(); public Clip() { ClipContents = true; MouseFilter = MouseFilterEnum.Ignore; AddChild(P); } }
    private sealed partial class Painter : Control
    {
        private bool _pips; private readonly float[] _onAt = [-9, -9, -9]; private float _now;
        public Painter() { MouseFilter = MouseFilterEnum.Ignore; Size = new(125, 17.5f); }
        public string Text {
            // Only this exact label turns pips on. The width is measured here so _Draw can centre
            // the text.
            get => _text; set { _text = value; _pips = value == "● EN JUEGO"; _w = BugArt.Width(F, 12, value); QueueRedraw(); }
        }
        private string _text = ""; private float _w;
        private static Font F => Ui.Fonts.Spaced(Ui.Fonts.Display, 1);
        public void SetPips(bool[] on, float[] at, float now)
        { if (!_pips) return; Array.Copy(on, _on, 3); Array.Copy(at, _onAt, 3); _now = now; }
        private readonly bool[] _on = new bool[3];
        public override void _Draw()
        {
            if (_text.Length == 0) return;
            // Text and pip area are centred as one block. With _w = 80 and pips, w = 115, x0 = 5,
            // and the pips sit at 94, 105 and 116.
            float w = _w + (_pips ? 35 : 0), x0 = (125 - w) / 2, mid = 9.25f;
            DrawString(F, new(x0, BugArt.Mid(F, 12, mid)), _text, fontSize: 12, modulate: BugArt.Card);
            if (!_pips) return;
            float px = x0 + _w + 5 + 4;
            for (int i = 0; i < 3; i++) BugArt.Pip(this, new(px + i * 11, mid), 4, 1.5f, BugArt.Card, BugArt.Red, BugArt.Card, Scorebug.Pop(_now, _onAt[i], _on[i]));
        }
    }
}
