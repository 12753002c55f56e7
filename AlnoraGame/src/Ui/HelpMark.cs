using Godot;

namespace Alnora.Game.Ui;

// 도움말 표식 `(?)`. 마우스를 올리면 툴팁.
// 대상 행 Control 기준 우측 상단, 앵커가 Label 이면 텍스트 끝 뒤에 붙는다. 입력은 통과(MOUSE_FILTER_PASS),
// 표식에 마우스가 들어오면 `Help.Hovered(_target)` 를 호출해 대상 행으로 팁을 이어 간다.
public partial class HelpMark : Control
{
    private readonly Control _target;   // 이 표식이 속한 행 Control
    private readonly Control _anchor;   // 배치 기준 (행, 또는 Label)
    private string _lastText = "";      // 배치 캐시 — 앵커가 Label 일 때만, 텍스트 바뀔 때 재배치
    private Color _color = new Color(Palette.InkSoft, 0.75f);   // 표식 색
    private readonly float _d;          // 표식 한 변

    public HelpMark(Control target, Control anchor, string tip)
    {
        _target = target;
        _anchor = anchor;
        // 표식 한 변 — 앵커 글자 크기에 따라 3단계 (Label 이 아니면 15 기준)
        int sz = (anchor is Label lb ? lb.GetThemeFontSize("font_size") : 15);
        // Sizes step at font 18 and 14: 12, 10 or 9 px.
        _d = sz >= 18 ? 12f : (sz >= 14 ? 10f : 9f);
        var d = new Vector2(_d, _d);
        CustomMinimumSize = d;
        Size = d;
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.Help;   // 도움말 커서
        TooltipText = tip;   // 표식 자체에 호버해도 팁 표시
        anchor.Resized += () => Place(true);
        if (anchor is Label)
        {
            // Label text changes may not resize the label, so each redraw defers a re-place;
            // Place(false) skips the work when the text is unchanged.
            anchor.Draw += () => Godot.Callable.From(() => Place(false)).CallDeferred();
        }
        MouseEntered += () => Help.Hovered(_target);
    }

    public override void _Ready()
    {
        // 앵커가 Label 이면 글자색 밝기에 따라 표식 색을 고른다.
        if (_anchor is Label lbl)
        {
            Color fc = lbl.GetThemeColor("font_color");
            _color = (fc.Luminance > 0.6f) ? new Color(Palette.OnInk, 0.7f) : new Color(Palette.InkSoft, 0.8f);
        }
        Place(true);
    }

    private void Place(bool force)
    {
        if (!GodotObject.IsInstanceValid(_anchor)) return;
        var size = _anchor.Size;
        if (_anchor is not Label lbl)
        {
            // Non-label anchors pin the mark 3 px inside the top-right corner; a 100 px wide row
            // with a 10 px mark puts it at x = 87.
            Position = new Vector2(size.X - _d - 3.0f, 3.0f);   // 행 우측상단
            return;
        }
        string text = lbl.Text;
        if (!force && text == _lastText) return;   // 텍스트 그대로면 재배치 생략
        _lastText = text;
        var font = lbl.GetThemeFont("font");
        int fs = lbl.GetThemeFontSize("font_size");
        float w = font.GetStringSize(text, HorizontalAlignment.Left, -1, fs).X;
        float th = font.GetHeight(fs);
        // Vertical centring on the font line height, clamped at zero so a label shorter than one
        // line never pushes the mark above it.
        float y = Mathf.Max(0.0f, (size.Y - th) / 2.0f) + 1.0f;
        float x = lbl.HorizontalAlignment switch
        {
            HorizontalAlignment.Center => (size.X + w) / 2.0f + 3.0f,
            HorizontalAlignment.Right => size.X - w - _d - 3.0f,
            _ => w + 3.0f,   // 왼쪽 정렬 = 텍스트 직후
        };
        Position = new Vector2(x, y);
    }

    public override void _Draw()
    {
        // 원 테두리 + `i` 기호 (점과 세로줄)
        var c = new Vector2(_d / 2.0f, _d / 2.0f);
        DrawArc(c, _d / 2.0f - 0.8f, 0.0f, Mathf.Tau, 24, _color, 1.2f, true);
        DrawCircle(new Vector2(c.X, _d * 0.29f), _d * 0.085f, _color);
        DrawLine(new Vector2(c.X, _d * 0.44f), new Vector2(c.X, _d * 0.76f), _color, _d * 0.13f, true);
    }
}
