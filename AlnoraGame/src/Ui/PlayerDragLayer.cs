/*
 * Lets a view's rows be dragged and dropped: Wire routes Godot's drag-forwarding callbacks to
 * Begin, Can and a drop lambda, while a floating chip follows the mouse. Begin fills the chip from
 * Describe, starts a short lift animation and turns on per-frame processing. Can asks CanDrop,
 * records the hovered row through SetHover and reports changes through Hover. ShowLine and
 * ShowFrame are public so a caller can place the markers; this class itself only hides them. When
 * Godot sends NotificationDragEnd, End hides everything, resets hover state and calls Ended.
 */
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>
/// 球员拖拽层，可由多个视图共用。
/// 拖起时被拖卡变成跟随鼠标的实心“拖拽卡”
/// （头像 + 名字 + 定位标签 + 红框 + 投影），
/// 悬停其它行时可显示落点——换位（整行红框）或 插入（行上下红色辉光线）。
///
/// 视图只需给每行挂 <see cref="Wire"/> 注册一次。
/// zone/index 是视图自定的坐标，由视图回调解读。
/// </summary>
public partial class PlayerDragLayer : Control
{
    /// <summary>当前是否处于拖拽中。</summary>
    public bool Dragging => _active;

    /// <summary>拖拽被拖起时提供显示信息（头像/名字/定位标签）。null = 此行不可拖。</summary>
    public System.Func<int, int, (int playerId, string name, string tag)?> Describe;

    /// <summary>落点是否允许；为 null 时只排除自身原位。</summary>
    public System.Func<PlayerDrag, int, int, bool> CanDrop;

    /// <summary>悬停落点变化时触发（离开时 zone/index 为 -1）。</summary>
    public System.Action<PlayerDrag, int, int> Hover;

    /// <summary>拖动落到允许的落点松手时触发。</summary>
    public System.Action<PlayerDrag, int, int> Dropped;

    /// <summary>拖拽结束，由视图再刷新一次以恢复定稿结果。</summary>
    public System.Action Ended;

    private readonly Team _team;
    private readonly PanelContainer _chip;
    private readonly Portrait _face;
    private readonly Label _name;
    private readonly Label _tag;
    private readonly ColorRect _line;   // 行间插入红色辉光线
    private readonly Panel _frame;      // 整行换位红框
    /// <summary>
    /// One PlayerDrag instance is reused for every drag and returned as the payload. Can and the
    /// drop lambda compare by reference, so data from any other drag source is refused.
    /// </summary>
    private readonly PlayerDrag _drag = new();
    private bool _active;
    private Control _hoverRow;
    /// <summary>
    /// -1 is the "no target" sentinel, and it is also what Hover receives when the pointer leaves.
    /// </summary>
    private int _hoverZone = -1, _hoverIndex = -1;
    private Vector2 _mouse;
    private Tween _tw;

    public PlayerDragLayer(Team team, int anyPlayerId,
        float portraitHeight = 44f)
    {
        _team = team;
        TopLevel = true;                       // 画在交界面之上、不占布局
        ZIndex = 50;
        MouseFilter = MouseFilterEnum.Ignore;  // 不截获其它交互
        SetProcess(false);                     // 仅拖拽期间运行每帧跟随/悬停

        _line = new ColorRect { Color = Palette.Red, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_line);
        _frame = new Panel { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _frame.AddThemeStyleboxOverride("panel", ThemeFactory.Box(new Color(Palette.Red, 0.07f), Palette.Red, 3, 3));
        AddChild(_frame);

        _chip = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        var cb = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 4, 10, 4);
        cb.ShadowColor = new Color(Palette.Ink, 0.32f);
        cb.ShadowOffset = new Vector2(5, 7);
        _chip.AddThemeStyleboxOverride("panel", cb);

        var h = UiKit.HBox(10);
        h.MouseFilter = MouseFilterEnum.Ignore;
        _face = new Portrait(team, anyPlayerId, bust: true, height: portraitHeight);
        h.AddChild(_face);
        var col = UiKit.VBox(-2);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _name = UiKit.Label("", 20, Palette.Ink, Fonts.DisplayBold);
        _tag = UiKit.Label("", 12, Palette.Red, Fonts.MonoSemi);
        col.AddChild(_name);
        col.AddChild(_tag);
        h.AddChild(col);
        _chip.AddChild(h);
        AddChild(_chip);
    }

    /// <summary>把视图里的某一行交给本层拖拽托管。zone/index 视图自定；
    /// source/target 控制该行能否拖起 / 能否作落点。</summary>
    public void Wire(Control row, int zone, int index, bool source = true, bool target = true)
    {
        row.MouseFilter = MouseFilterEnum.Stop;
        row.SetDragForwarding(
            Callable.From<Vector2, Variant>(_ => source ? Begin(zone, index) : default),
            Callable.From<Vector2, Variant, bool>((_, d) => target && Can(row, d, zone, index)),
            Callable.From<Vector2, Variant>((_, d) =>
            {
                // The identity check is repeated at drop time, so only this layer's own payload
                // reaches Dropped.
                if (target && d.AsGodotObject() is PlayerDrag pd && ReferenceEquals(pd, _drag))
                    Dropped?.Invoke(pd, zone, index);
            }));
    }

    /// <summary>拖动过程中悬停到某行上：判断能否落下并更新悬停落点。</summary>
    private bool Can(Control row, Variant d, int zone, int index)
    {
        if (!_active || d.AsGodotObject() is not PlayerDrag pd || !ReferenceEquals(pd, _drag)) return false;
        // Default rule example: lifting zone 0 index 2, hovering zone 0 index 2 gives false, and
        // zone 1 index 2 gives true.
        var ok = CanDrop == null ? (zone != pd.Zone || index != pd.Index) : CanDrop(pd, zone, index);
        if (ok)
        {
            SetHover(row, zone, index);
            return ok;
        }
        // Hover is cleared only when the rejected row is the one currently hovered. Otherwise a
        // refusal on some other row would erase a valid marker.
        if (ReferenceEquals(_hoverRow, row)) SetHover(null, -1, -1);
        return ok;
    }

    private void SetHover(Control row, int zone, int index)
    {
        // Godot calls Can repeatedly while the pointer moves over a row, so this early return
        // makes Hover fire only when the target actually changes.
        if (ReferenceEquals(row, _hoverRow) && zone == _hoverZone && index == _hoverIndex) return;
        _hoverRow = row;
        _hoverZone = zone;
        _hoverIndex = index;
        // Leaving clears the markers here; entering draws nothing, so drawing is up to the Hover
        // handler.
        if (row == null) ClearMark();
        Hover?.Invoke(_drag, zone, index);
    }

    /// <summary>插入提示线：贴在行的上方/下方。</summary>
    public void ShowLine(Control row, bool below)
    {
        var r = row.GetGlobalRect();
        _frame.Visible = false;
        // The 4 px line is centred on the row edge and reaches 6 px past each side. Example: rect
        // at (100,200), size 300x40, below gives position (94,238) and size 312x4.
        _line.Position = new Vector2(r.Position.X - 6, (below ? r.End.Y : r.Position.Y) - 2);
        _line.Size = new Vector2(r.Size.X + 12, 4);
        _line.Visible = true;
    }

    /// <summary>换位提示框：环绕该行。</summary>
    public void ShowFrame(Control row)
    {
        var r = row.GetGlobalRect();
        _line.Visible = false;
        // The frame sits 2 px outside the row on every side.
        _frame.Position = r.Position - new Vector2(2, 2);
        _frame.Size = r.Size + new Vector2(4, 4);
        _frame.Visible = true;
    }

    public void ClearMark()
    {
        _line.Visible = false;
        _frame.Visible = false;
    }

    private Variant Begin(int zone, int index)
    {
        var info = Describe?.Invoke(zone, index);
        if (info == null) return default;
        _drag.PlayerId = info.Value.playerId;
        _drag.Zone = zone;
        _drag.Index = index;
        _face.Apply(_team, info.Value.playerId);
        _name.Text = info.Value.name;
        _tag.Text = info.Value.tag;
        _tag.Visible = info.Value.tag.Length > 0;
        // Shrinks the chip to fit the new name and tag before its Size is used for placement and
        // the pivot.
        _chip.ResetSize();
        // _Input updates _mouse only on motion, so the start position is read directly.
        _mouse = GetViewport().GetMousePosition();
        _active = true;
        _hoverRow = null;
        _hoverZone = _hoverIndex = -1;
        Follow();
        _chip.Visible = true;              // 先显现，让 Size 就位以设枢轴
        // A centred pivot makes the scale and rotation animate around the chip's middle.
        _chip.PivotOffset = _chip.Size / 2;

        // Any earlier tween is stopped so two animations never drive the chip at once.
        _tw?.Kill();
        _chip.Scale = new Vector2(0.94f, 0.94f);
        _chip.Modulate = new Color(1, 1, 1, 0.4f);
        _chip.Rotation = 0f;
        // In parallel mode the 0.10 s fade finishes before the 0.14 s scale and tilt.
        _tw = CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        _tw.TweenProperty(_chip, "scale", new Vector2(1.04f, 1.04f), 0.14f);
        _tw.TweenProperty(_chip, "modulate:a", 1f, 0.10f);
        _tw.TweenProperty(_chip, "rotation", Mathf.DegToRad(-1.6f), 0.14f);   // 轻微不对称抬起

        SetProcess(true);
        return _drag;
    }

    /// <summary>
    /// Puts the chip's left edge 34 px left of the pointer and centres it vertically. Example:
    /// mouse (500,300) and chip height 60 give (466,270).
    /// </summary>
    private void Follow() => _chip.Position = _mouse + new Vector2(-34, -_chip.Size.Y * 0.5f);

    public override void _Ready()
    {
        SetProcess(_active);   // 被拖起后、_Ready 之前若已激活则补上
    }

    public override void _Input(InputEvent e)
    {
        if (!_active) return;
        // Keeps _mouse current for Follow and for the hover-exit test in _Process.
        if (e is InputEventMouseMotion m) _mouse = m.Position;
    }

    public override void _Process(double delta)
    {
        // IsInstanceValid is checked first, so the short-circuit never reads the rect of a freed
        // row.
        Follow();
        // 指针离开悬停行（或该行已释放）=> 清除落点提示
        if (_hoverRow != null
            && (!GodotObject.IsInstanceValid(_hoverRow) || !_hoverRow.GetGlobalRect().HasPoint(_mouse)))
        {
            SetHover(null, -1, -1);
        }
    }

    /// <summary>
    /// The _active guard keeps drag ends this layer did not start from running End or firing Ended.
    /// </summary>
    public override void _Notification(int what)
    {
        // 拖放结束（无论落下或取消）=> 收尾
        if (what == NotificationDragEnd && _active) End();
    }

    /// <summary>拖拽结束：收尾落点提示、由视图再刷新一次以恢复定稿结果。</summary>
    private void End()
    {
        // State is reset before Ended fires, so Dragging already reads false inside the handler.
        _active = false;
        _tw?.Kill();
        _tw = null;
        _chip.Visible = false;
        ClearMark();
        _hoverRow = null;
        _hoverZone = _hoverIndex = -1;
        SetProcess(false);
        Ended?.Invoke();
    }

    public override void _ExitTree()
    {
        // The tween is stopped on leaving the tree so it no longer animates the chip.
        _tw?.Kill();
        _tw = null;
    }
}
