/*
 * Shows a fixed bottom-right panel that reveals a day's results one after another, then fades away
 * on its own. Play fills the header, the player's own cell and up to eight small cells, schedules
 * a landing time per finish position, fades in and starts per-frame processing. _Process advances
 * the clock and drives each cell's Land progress. After the hold that follows the last landing, it
 * calls Fold, which fades out, hides, stops processing and raises Folded.
 */
using System;
using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// La sobremesa de un avance con muchos partidos: abajo a la derecha, fija, y se retira sola.
public partial class SimCorner : PanelContainer
{
    private const float W = 620;
    private const float Hold = 4f;
    private static readonly CellMetrics Small = new(22f, 28f, 22, 7f, 6f, false);
    private bool _logosWait;

    private readonly Label _title, _count;
    private readonly MiniMineCell _mine;
    private readonly Control _mineBox;
    private readonly HBoxContainer _rest;
    private readonly MarginContainer _restBox;
    private readonly PlateCell[] _cells = new PlateCell[8];
    /// <summary>
    /// Maps a finish position to the index of the cell that shows it; the value 8 marks the
    /// player's own cell instead of one of the eight small ones.
    /// </summary>
    private readonly int[] _order = new int[9];
    /// <summary>
    /// Landing time in seconds for each finish position, on the same clock as _t.
    /// </summary>
    private readonly float[] _landAt = new float[9];
    private int _n;
    private float _t, _end;
    private bool _folding;
    private Tween? _fade;
    public Action? Folded;

    public SimCorner()
    {
        // A top-level control ignores its parent's transform, so Place can position it against the
        // viewport directly.
        TopLevel = true;
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        Theme = ThemeFactory.Shared;
        // Sólo el ancho; la altura se pide sola.
        CustomMinimumSize = new Vector2(W, 0);
        var panel = ThemeFactory.Box(Palette.Ink, Palette.Paper, 2, 7, 16, 14);
        panel.ContentMarginBottom = 18;
        panel.ShadowColor = Palette.Red;
        panel.ShadowOffset = new Vector2(6, 6);
        panel.ShadowSize = 0;
        AddThemeStyleboxOverride("panel", panel);

        var v = UiKit.VBox(12);
        v.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(v, forceReadableName: false, Node.InternalMode.Disabled);

        var badge = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        badge.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Red, Palette.Ink, 2, 3, 10, 2));
        badge.AddChild(UiKit.Label("● EL COMISIONADO AVANZÓ", 15, Palette.Card, Fonts.Display, HorizontalAlignment.Left),
            forceReadableName: false, Node.InternalMode.Disabled);
        _title = UiKit.Label("JORNADA", 30, Palette.Paper, Fonts.Display, HorizontalAlignment.Left);
        _count = UiKit.Label("", 13, SimInk.Gold2, Fonts.MonoSemi, HorizontalAlignment.Left);
        var head = UiKit.HBox(14, badge, _title, _count);
        head.MouseFilter = MouseFilterEnum.Ignore;
        v.AddChild(head, forceReadableName: false, Node.InternalMode.Disabled);

        _mine = new MiniMineCell();
        var mineBox = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        mineBox.AddThemeConstantOverride("margin_top", 6);
        mineBox.AddChild(_mine, forceReadableName: false, Node.InternalMode.Disabled);
        _mineBox = mineBox;
        v.AddChild(mineBox, forceReadableName: false, Node.InternalMode.Disabled);

        _rest = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        _rest.AddThemeConstantOverride("separation", 8);
        for (int i = 0; i < _cells.Length; i++)
        {
            _cells[i] = new PlateCell(Small);
            _rest.AddChild(_cells[i], forceReadableName: false, Node.InternalMode.Disabled);
        }
        _restBox = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        _restBox.AddChild(_rest, forceReadableName: false, Node.InternalMode.Disabled);
        v.AddChild(_restBox, forceReadableName: false, Node.InternalMode.Disabled);

        // Re-anchors whenever the height changes, so the bottom-right gap stays fixed.
        Resized += Place;
        SetProcess(false);
    }

    public override void _ExitTree()
    {
        _fade?.Kill();
        _fade = null;
    }

    public void Play(PlateDay d)
    {
        SimLogos.Request();
        _logosWait = !SimLogos.Ready;
        _title.Text = d.Title;
        _count.Text = $"{d.Count} FINALES";
        _mine.Set(d.Mine);
        _mineBox.Visible = d.Mine != null;
        int n = d.Rest.Length;
        // Fits n cells with 8-pixel gaps into 588 pixels, capped at 77: for 8 cells (588 - 56) / 8
        // = 66.5 floors to 66; for 3 cells the cap gives 77.
        float side = MathF.Floor(Math.Min(77f, (588f - (n - 1) * 8) / Math.Max(1, n)));
        for (int i = 0; i < _cells.Length; i++)
            _cells[i].Set(i < n ? d.Rest[i] : null, side, 64);
        _restBox.AddThemeConstantOverride("margin_bottom", d.Playoff ? 22 : 0);
        _n = d.Count;
        // Finish values index _order directly, so they must stay below its length.
        for (int k = 0; k < n; k++) _order[d.Rest[k].Finish] = k;
        if (d.Mine != null) _order[d.Mine.Finish] = 8;
        // Se acota el paso entre resultados; el primero cae a medio segundo.
        float step = Math.Clamp(2.2f / Math.Max(1, _n), 0.25f, 0.9f);
        for (int step0 = 0; step0 < _n; step0++) _landAt[step0] = 0.5f + step0 * step;
        _end = _landAt[Math.Max(0, _n - 1)] + 0.2f + Hold;
        _t = 0;
        _folding = false;
        _fade?.Kill();
        Modulate = new Color(1, 1, 1, 0);
        Visible = true;
        // Shrinks to fit the new content before Place reads Size, so a shorter day does not keep
        // the previous height.
        ResetSize();
        Place();
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 1f, 0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        SetProcess(true);
    }

    public void Fold()
    {
        // Calls made while already fading out are ignored, so one fold raises Folded only once.
        if (!Visible || _folding) return;
        _folding = true;
        _fade?.Kill();
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 0f, 0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        // Hiding and stopping processing wait until the fade ends; Play kills this tween, so a day
        // started mid-fade skips the callback.
        _fade.TweenCallback(Callable.From(() => { Visible = false; SetProcess(false); Folded?.Invoke(); }));
    }

    private void Place()
    {
        Vector2 rect = GetViewportRect().Size;
        // Keeps 24 pixels from the right edge and 82 from the bottom.
        Position = new Vector2(rect.X - 24f - Size.X, rect.Y - 82f - Size.Y);
    }

    public override void _Process(double delta)
    {
        // Cuando los logos terminan de cargar, las tarjetas los vuelven a pedir.
        if (_logosWait && SimLogos.Collect())
        {
            _logosWait = false;
            _mine.Relogo();
            foreach (var c in _cells) c.Relogo();
        }
        _t += (float)delta;
        for (int i = 0; i < _n; i++)
        {
            // Each landing animates over 0.2 seconds: at _t = 0.6 the first result, due at 0.5,
            // has u = 0.5.
            float u = (_t - _landAt[i]) / 0.2f;
            if (u <= 0) continue;
            u = Math.Min(1, u);
            bool mine = _order[i] == 8;
            if (mine) _mine.Land(u); else _cells[_order[i]].Land(u);
        }
        // Once folding has begun Fold returns early, so reaching this every later frame starts
        // nothing new.
        if (_t >= _end) Fold();
    }
}
