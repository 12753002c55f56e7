/*
 * A modal overlay that confirms deletion of a saved game. The constructor builds a fixed-size card
 * and keeps it centred as the overlay resizes. Open fills the card from a SaveSummary, preselects
 * Cancel and fades in unless reduced motion is set. Keys, ticket focus wiring and clicks on the
 * dimmed backdrop all end in Close or Confirm, and Confirm hands the remembered save to the delete
 * callback. One tween field is killed before each new animation so that an opening and a closing
 * animation never overlap.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>La carátula confirma antes de borrar — irreversible, pero reversible el acto.</summary>
public partial class BorrarDialog : Control
{
    private readonly Godot.Label _title;
    private readonly Godot.Label _meta;
    private readonly TextureRect _logo;
    private readonly InkTicket _no;
    private readonly InkTicket _yes;
    private readonly System.Action<SaveSummary> _onDelete;
    private SaveSummary _save;
    private Tween _tw;
    /// <summary>
    /// Index of the highlighted ticket: 0 is Cancel and 1 is Borrar. Select keeps it in step with
    /// the tickets' visual state.
    /// </summary>
    private int _sel;

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Stop on the card consumes clicks inside it, so only clicks on the backdrop reach GuiInput
    /// and close the dialog.
    /// </summary>
    private readonly Control _card = new() { MouseFilter = MouseFilterEnum.Stop, Size = new Vector2(560, 236) };

    public BorrarDialog(System.Action<SaveSummary> onDelete)
    {
        _onDelete = onDelete;
        // Stop on the overlay blocks mouse input to whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        ZIndex = 20;
        AddChild(_card);
        _card.AddChild(new Face { Size = _card.Size });

        var strip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(22, -18) };
        strip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 0, 12, 1));
        strip.AddChild(UiKit.Label("BORRAR PARTIDA", 18, Palette.Card, Fonts.Spaced(Fonts.Display, 1)));
        _card.AddChild(strip);

        _logo = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(26, 34), Size = new Vector2(92, 92) };
        _card.AddChild(_logo);

        _title = UiKit.Label("", 32, Palette.Ink, Fonts.Display);
        _title.ClipText = true;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.Position = new Vector2(136, 30);
        _title.Size = new Vector2(400, 36);
        _card.AddChild(_title);

        _meta = UiKit.Label("", 12, Palette.InkSoft, Fonts.Mono);
        _meta.Position = new Vector2(136, 70);
        _card.AddChild(_meta);

        var q = UiKit.Label("Se borra la partida del disco. No se puede recuperar.", 15, Palette.Ink, Fonts.BodySemi);
        q.Position = new Vector2(136, 96);
        _card.AddChild(q);

        var keys = UiKit.Label("← → elegir · Enter · Esc cancela", 11, Palette.InkSoft, Fonts.Mono);
        keys.Position = new Vector2(22, 182);
        _card.AddChild(keys);

        _no = new InkTicket("Cancelar", 20);
        _yes = new InkTicket("Borrar", 20, red: true);
        // Borrar is right-aligned to x=538 (card width 560 minus the 22 margin), and Cancel sits
        // 12 px to its left. For example, a 100-wide Borrar starts at 438, so a 110-wide Cancel
        // starts at 316.
        _yes.Place(new Vector2(538 - _yes.Size.X, 172), _yes.Size);
        _no.Place(new Vector2(538 - _yes.Size.X - 12 - _no.Size.X, 172), _no.Size);
        _card.AddChild(_no);
        _card.AddChild(_yes);
        PosterFocus.Wire(_no, () => Select(0), Close);
        PosterFocus.Wire(_yes, () => Select(1), Confirm);

        // The centre is floored to whole pixels. A 1280x720 overlay gives (360, 242).
        Resized += () => _card.Position = ((Size - _card.Size) / 2).Floor();
        GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && IsOpen) Close();
        };
    }

    public override void _Draw() =>
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(Palette.Paper, 0.62f));

    public void Open(SaveSummary s)
    {
        _save = s;
        _title.Text = "¿BORRAR «" + s.Name.ToUpperInvariant() + "»?";
        // Unreadable saves show a fixed notice instead of season, phase and record.
        _meta.Text = s.Readable ? $"{s.Season} Serie Nacional · {SaveIndex.PhaseLine(s)} · {SaveIndex.Record(s)}" : "Partida de una versión anterior";
        _logo.Texture = s.Abbr != null ? Art.Logo(s.Abbr) : null;
        IsOpen = true;
        Visible = true;
        // Each open starts on Cancel, without animating the switch.
        Select(0, false);
        _tw?.Kill();
        if (Settings.ReducedMotion)
        {
            Modulate = Colors.White;
            return;
        }

        Modulate = new Color(1, 1, 1, 0);
        // The centre is recomputed here because Resized may not have fired yet. The card starts 10
        // px low and rises while the overlay fades in parallel.
        var final = ((Size - _card.Size) / 2).Floor();
        _card.Position = final + new Vector2(0, 10);
        _tw = CreateTween().SetParallel();
        _tw.TweenProperty(this, "modulate:a", 1.0f, 0.24f);
        _tw.TweenProperty(_card, "position", final, 0.32f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    private void Close()
    {
        // Repeat calls return early, so the fade never restarts and the callback never runs twice.
        if (!IsOpen) return;
        IsOpen = false;
        _tw?.Kill();
        if (Settings.ReducedMotion)
        {
            Visible = false;
            return;
        }

        _tw = CreateTween();
        _tw.TweenProperty(this, "modulate:a", 0.0f, 0.18f);
        // The overlay is hidden only after the fade ends. During the fade it still catches input,
        // but IsOpen is already false.
        _tw.TweenCallback(Callable.From(() => Visible = false));
    }

    private void Confirm()
    {
        if (!IsOpen || _save == null) return;
        // The save is captured before Close, so the callback runs after the dialog has started
        // closing.
        var s = _save;
        Close();
        _onDelete(s);
    }

    private void Select(int i, bool animate = true)
    {
        _sel = i;
        _no.SetOn(i == 0, animate);
        _yes.SetOn(i == 1, animate);
    }

    public void Key(InputEventKey k)
    {
        // Echoes are ignored so that holding an arrow key doesn't keep toggling.
        if (k.Echo) return;
        switch (k.Keycode)
        {
            // 1 - _sel flips between 0 and 1.
            case Godot.Key.Left or Godot.Key.Right or Godot.Key.Tab: Select(1 - _sel); break;
            case Godot.Key.Enter or Godot.Key.KpEnter or Godot.Key.Space:
                if (_sel == 1) Confirm();
                else Close();

                break;
            case Godot.Key.Escape: Close(); break;
        }
    }

    public override void _ExitTree()
    {
        // Any running tween is stopped when the dialog leaves the tree.
        _tw?.Kill();
        _tw = null;
    }

    private sealed partial class Face : Control
    {
        private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8, 6);
        private readonly StyleBoxFlat _shadow = ThemeFactory.Box(Palette.Ink, null, 0, 6, 8, 6);

        public Face() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw()
        {
            // The shadow is offset 8 px down and right under the box. The paper footer from y=150
            // and its ink rule are inset 3 px to sit inside the border.
            DrawStyleBox(_shadow, new Rect2(new Vector2(8, 8), Size));
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));
            DrawRect(new Rect2(3, 150, Size.X - 6, Size.Y - 153), Palette.Paper);
            DrawRect(new Rect2(3, 150, Size.X - 6, 2), Palette.Ink);
        }
    }
}
