using System;
using Godot;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// Cụm controls góc trái dưới = [Pitch | Bat | Play] + [ResultCard].
/// Đổi mode khi idle: ẩn cụm cũ, hiện cụm mới + Intro.
/// Kết quả: lật ngang thẻ hiện tại + mode card rơi/mờ song song → Result IN → giữ →
/// Result tan + mode card hiện lại.
/// </summary>
public partial class DuelControls : Control
{
    public const float W = 600f, H = 400f, Margin = 24f;
    public DeckMode Mode { get; private set; } = DeckMode.Pitch;
    /// <summary>
    /// Stage 3 counts as not showing, so SetMode during the fade-back swaps groups right away.
    /// </summary>
    public bool ResultShowing => _stage is 1 or 2;

    public readonly PitchFan Pitch = new(H);
    public readonly BatCards Bat = new(H);
    public readonly PlayCards Play = new(H);
    public readonly PlayCards Play2 = new(H); // hot-seat: cụm Play của người chơi thứ hai
    public readonly ResultCard Result = new();
    private bool _hotSeat;
    private const float HotScale = 0.84f, HotPlay2X = 566f;
    private int _stage; // 0 hidden | 1 out(lật+rơi) | 2 in | 3 back(result tan)
    private float _rt, _holdUntil;
    private Control? _group, _flip;
    private readonly Chan _flipX = new(1f), _drop = new(0), _resIn = new(0), _back = new(1), _resOut = new(1);

    public DuelControls()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = AnchorRight = 0f; AnchorTop = AnchorBottom = 1f;
        OffsetLeft = Margin; OffsetRight = Margin + W;
        OffsetTop = -(H + Margin); OffsetBottom = -Margin;
        foreach (Control c in new Control[] { Pitch, Bat, Play })
        {
            AddChild(HudKit.At(c, 0, 0, W, H));
            c.Visible = false;
        }
        AddChild(HudKit.Pin(Result, 0f, 1f, 0f, 0f)); // sibling, không phải child của PlayCards
        Result.Visible = false;
        string[] a = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(a, "--qa-seat-hud");
        if (i >= 0 && i + 1 < a.Length) // QA offline: gán seat + màu theo tham số dòng lệnh
        {
            // Any value other than "J2" falls back to Seat.P1.
            Seat s = a[i + 1] == "J2" ? Seat.P2 : Seat.P1;
            Color col = s == Seat.P1 ? new Color(0.78f, 0.38f, 0.17f) : new Color(0.10f, 0.19f, 0.40f);
            Pitch.SetSeat(s, col); Bat.SetSeat(s, col); Play.SetSeat(s, col);
            Play.QaFielding = true;
        }
    }

    private Control? GroupOf(DeckMode m) => m switch
    {
        DeckMode.Pitch => Pitch,
        DeckMode.Bat => Bat,
        DeckMode.Play => Play,
        _ => null,
    };
    private Control? FlipOf(DeckMode m) => m switch
    {
        DeckMode.Pitch => Pitch.FlipTarget,
        DeckMode.Bat => Bat.FlipTarget,
        DeckMode.Play => Play.FlipTarget,
        _ => null,
    };

    /// <summary>Đổi chế độ. Idle → ẩn cụm cũ, hiện cụm mới + Intro; Result đang hiện → đổi ngầm.</summary>
    public void SetMode(DeckMode m)
    {
        if (m == Mode && (ResultShowing || GroupOf(m) is { Visible: true })) return;
        Control? from = GroupOf(Mode); Mode = m;
        if (ResultShowing)
        {
            // While a result shows, the new group is kept hidden; ToBack later reveals it because
            // it looks up GroupOf(Mode) again.
            if (from != null) { Reset(from); from.Visible = false; }
            // If the old card was still flipping or dropping, those tweens now point at a hidden
            // group, so the code skips straight to the result.
            if (_stage == 1) ToShown();
        }
        else
        {
            if (from != null) { Reset(from); from.Visible = false; }
            Control? to = GroupOf(m);
            if (to != null) { Reset(to); to.Visible = true; Intro(m); }
        }
    }
    /// <summary>Phát lại intro của mode hiện tại khi không có kết quả đang hiện.</summary>
    public void ReplayIntro() { if (_stage == 0) { Control? to = GroupOf(Mode); if (to != null && to.Visible) Intro(Mode); } }
    private void Intro(DeckMode m) { switch (m) { case DeckMode.Pitch: Pitch.Intro(); break; case DeckMode.Bat: Bat.Intro(); break; case DeckMode.Play: Play.Intro(); if (_hotSeat) Play2.Intro(); break; } }
    public void SetHotSeat(Color j1, Color j2)
    {
        // Hot-seat can be enabled only once; a second call would add Play2 to Play again.
        if (_hotSeat) return;
        _hotSeat = true;
        Play.SetSeat(Seat.P1, j1);
        Play2.SetSeat(Seat.P2, j2);
        // With the pivot at the bottom-left, the 0.84 scale keeps Play anchored to the bottom of
        // the area.
        Play.PivotOffset = new Vector2(0f, H);
        Play.Scale = new Vector2(HotScale, HotScale);
        // Play2 is a child of Play, so it takes on Play's scale, visibility and fades.
        Play.AddChild(HudKit.At(Play2, HotPlay2X, 0f, W, H));
    }
    /// <summary>Hot-seat: đặt bên tấn công cho hai cụm Play.</summary>
    public void SetPlaySides(bool offenseIsP1) { if (_hotSeat) { Play.SetOffense(offenseIsP1); Play2.SetOffense(!offenseIsP1); } }

    /// <summary>Hiện kết quả: lật ngang 0.18s + mode card rơi/mờ 0.25s song song → Result IN 0.26s, giữ <paramref name="hold"/> giây.</summary>
    public void ShowResult(string tag, Color tagColor, string big, string line, float hold = 2.7f)
    {
        Result.Set(tag, tagColor, big, line);
        // While a result is on screen, a new result replaces its text and restarts the hold from
        // now without replaying the flip or drop.
        if (ResultShowing) { _holdUntil = _rt + hold; return; } // có kết quả đang hiện: chỉ gia hạn giữ
        _rt = 0;
        _holdUntil = hold;
        _group = GroupOf(Mode);
        if (_group is { Visible: true })
        {
            _stage = 1;
            _flip = FlipOf(Mode);
            _flipX.From(1f, 0f, 0.18f, HudKit.In); // lật ngang tại chỗ
            _drop.From(0f, 1f, 0.25f, HudKit.In, 0.12f); // mode card rơi + mờ song song
        }
        else ToShown();
        SetProcess(true);
    }

    /// <summary>Kết thúc giữ kết quả sớm.</summary>
    public void EndResult()
    {
        if (_stage is not (1 or 2)) return;
        // Setting the hold end to the current time lets stage 2 move to ToBack on the next frame.
        _holdUntil = _rt;
        if (_stage == 1) ToShown();
        SetProcess(true);
    }
    private void ToShown()
    {
        if (_group != null) { Reset(_group); _group.Visible = false; }
        _stage = 2;
        Result.Visible = true;
        Result.Modulate = Colors.White;
        _resIn.From(0f, 1f, 0.26f, HudKit.Out); ApplyResIn();
    }
    private void ToBack()
    {
        _stage = 3; _group = GroupOf(Mode);
        if (_group != null)
        {
            Reset(_group);
            _group.Visible = true;
            _back.From(0f, 1f, 0.3f); _group.Modulate = new Color(1f, 1f, 1f, 0f);
        }
        _resOut.From(1f, 0f, 0.30f); // cùng 0.30 với mode card hiện lại
    }
    private void Reset(Control g)
    {
        g.OffsetTop = 0f; g.OffsetBottom = H;
        g.Modulate = Colors.White;
        // Every reset also restores the flipped card's horizontal scale and forgets it, so a card
        // cut off mid-flip never stays squashed.
        if (_flip != null) { _flip.Scale = Vector2.One; _flip = null; }
    }
    private void ApplyResIn()
    {
        // The pivot sits at the bottom-left, so the result card grows out from its left edge.
        Result.PivotOffset = new Vector2(0, Result.Size.Y);
        // The scale is clamped to 0.001 so the width never reaches zero at the start of the tween.
        Result.Scale = new Vector2(Math.Max(0.001f, _resIn.Value), 1f);
    }
    public override void _Notification(int what)
    {
        // When hot-seat was never enabled, Play2 has no parent and is not freed with this node's
        // tree, so it is freed here.
        if (what == NotificationPredelete && !_hotSeat && IsInstanceValid(Play2) && Play2.GetParent() == null) Play2.Free();
    }

    public override void _Process(double delta)
    {
        // Each frame advances by at most 0.1s, so a long stall (for example 0.5s) moves the
        // timeline only 0.1s and never skips a whole stage.
        float d = (float)Math.Min(delta, 0.1);
        _rt += d;
        switch (_stage)
        {
            case 1: // lật tại chỗ + mode card rơi song song
                if (_flipX.Step(d) && _flip != null) _flip.Scale = new Vector2(Math.Max(0.001f, _flipX.Value), 1f);
                if (_drop.Step(d) && _group != null)
                {
                    float dy = _drop.Value * 30f;
                    _group.OffsetTop = dy; _group.OffsetBottom = H + dy;
                    _group.Modulate = new Color(1, 1, 1, 1f - _drop.Value);
                }
                // Stage 1 ends only when both the flip and the drop have settled; the drop starts
                // 0.12s late and lasts 0.25s, so this takes about 0.37s.
                if (!_drop.Active && !_flipX.Active) { ToShown(); return; }
                break;
            case 2: // Result IN + giữ
                if (_resIn.Step(d)) ApplyResIn();
                if (_rt >= _holdUntil) { ToBack(); return; }
                break;
            case 3:
                bool go = _back.Step(d), ro = _resOut.Step(d);
                if (go && _group != null) _group.Modulate = new Color(1, 1, 1, _back.Value);
                if (ro) Result.Modulate = new Color(1, 1, 1, _resOut.Value);
                // Result is hidden and its scale restored only after both fades finish, so it
                // stays drawn during the crossfade.
                if (!go && !ro) { Result.Visible = false; Result.Scale = Vector2.One; _stage = 0; } // cuối mới tắt
                break;
            default: SetProcess(false); break;
        }
    }
}
