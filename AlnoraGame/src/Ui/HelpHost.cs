using Godot;
using System;

namespace Alnora.Game.Ui;

/// <summary>
/// Host del panel de ayuda a ojo (design/interaction.md §1). Es un CanvasLayer propio con
/// Layer &gt; 100, así que va por encima del juego y de las ventanas de la app (DialogLayer).
///
/// Si su padre es un AcceptDialog, mientras el panel está abierto se le desactiva el cierre con Esc
/// para que la tecla cierre solo el panel.
///
/// Los controles bajo el cursor o con el foco se comprueban antes de usarlos (vivos y visibles),
/// para no tocar nunca un objeto destruido.
/// </summary>
public partial class HelpHost : CanvasLayer
{
    /// <summary>True mientras el panel está abierto.</summary>
    public bool Showing { get; private set; }

    // Partes mostrables. Con más de 700 caracteres en total, el cuerpo se ensancha.
    private const int MaxParts = 6;

    private readonly Control _root;
    private readonly Label _title;
    private readonly Label[] _heads;
    private readonly Label[] _bodies;
    private readonly PanelContainer _tip;
    private readonly Label _tipText;
    private Tween _tw;
    private Control _hover, _focus;

    // Diálogo padre, si lo hay: mientras el panel está abierto se le desactiva el cierre con Esc.
    private AcceptDialog _dialog;
    private bool _dialogEsc;
    private HelpEntry _pending;    // petición guardada mientras aún no estamos en el árbol

    public HelpHost()
    {
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _heads = new Label[MaxParts];
        _bodies = new Label[MaxParts];
        _tip = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        // Por encima de todo lo del juego Y de las ventanas (DialogLayer) de El Cajón.
        Layer = 110;
        Name = "Ayuda";
        _root.Theme = ThemeFactory.Shared;
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.Visible = false;
        AddChild(_root);

        var fog = new ColorRect { Color = new Color(Palette.Paper, 0.78f), MouseFilter = Control.MouseFilterEnum.Ignore };
        fog.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(fog);
        // Un clic izquierdo fuera de la tarjeta cierra el panel.
        _root.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) Close(); };

        var dim = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(dim);
        // Stop keeps clicks on the card from reaching _root's GuiInput, so clicking inside does
        // not close the panel.
        var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 28, 22, 5));
        dim.AddChild(card);
        var box = UiKit.VBox(6);
        card.AddChild(box);

        box.AddChild(UiKit.Label("AYUDA", 12, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 3)));
        _title = UiKit.Label("", 34, Palette.Ink, Fonts.Display);
        box.AddChild(_title);
        box.AddChild(UiKit.Rule(3));
        for (int i = 0; i < MaxParts; i++)
        {
            _heads[i] = UiKit.Label("", 13, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2));
            _heads[i].CustomMinimumSize = new Vector2(0, 24);
            _heads[i].VerticalAlignment = VerticalAlignment.Bottom;
            _bodies[i] = UiKit.Label("", 17, Palette.Ink, Fonts.Body);
            _bodies[i].AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _bodies[i].VerticalAlignment = VerticalAlignment.Top;
            _bodies[i].CustomMinimumSize = new Vector2(600, 0);
            box.AddChild(_heads[i]);
            box.AddChild(_bodies[i]);
        }
        box.AddChild(UiKit.Spacer(false, false, 10));
        var close = UiKit.Button("Cerrar · Esc", Close, 150);
        // The button never takes focus, so Space or Enter reach _Input and close the panel instead
        // of pressing a focused button.
        close.FocusMode = Control.FocusModeEnum.None;
        box.AddChild(UiKit.HBox(0, UiKit.Spacer(true), close));

        _tip.Theme = ThemeFactory.Shared;
        _tip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 3, 8, 6, 0));
        _tipText = UiKit.Label("", 15, Palette.Ink, Fonts.Body);
        _tip.AddChild(_tipText);
        AddChild(_tip);
    }

    public override void _Ready()
    {
        _dialog = GetParent() as AcceptDialog;
        // A request made before entering the tree is replayed once _dialog is known.
        if (_pending is { } p) { _pending = null; Open(p); }
    }

    public override void _ExitTree()
    {
        // Stops a pending fade callback from touching _root after the node leaves the tree.
        _tw?.Kill();
    }

    /// <summary>Abre el panel con el contenido dado (snapshot ya hecho por el llamador).</summary>
    public void Open(HelpEntry e)
    {
        if (!IsInsideTree())
        {
            // Aún fuera del árbol: la petición se atiende en _Ready.
            _pending = e;
            return;
        }
        _title.Text = e.Title.ToUpperInvariant();
        int total = 0;
        foreach (var part in e.Parts) total += part.Body.Length;
        // The total counts body characters only. For example, parts of 400 and 301 give 701, so
        // bodies are 880 wide; exactly 700 stays at 600.
        float w = total > 700 ? 880f : 600f;
        for (int i = 0; i < MaxParts; i++)
        {
            // Parts beyond MaxParts are never shown, and unused slots are hidden.
            bool has = i < e.Parts.Length;
            _heads[i].Visible = _bodies[i].Visible = has;
            if (!has) continue;
            _heads[i].Text = e.Parts[i].Head.ToUpperInvariant();
            _bodies[i].Text = e.Parts[i].Body;
            _bodies[i].CustomMinimumSize = new Vector2(w, 0);
        }
        _tip.Visible = false;
        // The dialog's own Esc setting is saved here and restored in Close, so Esc closes only
        // this panel while it is open.
        if (_dialog != null) { _dialogEsc = _dialog.DialogCloseOnEscape; _dialog.DialogCloseOnEscape = false; }
        // Si ya estaba abierto (o su cierre acababa de empezar), retoma desde su opacidad actual.
        float a = _root.Visible ? _root.Modulate.A : 0f;
        Showing = true;
        Help.OpenHost = this;
        _root.MouseFilter = Control.MouseFilterEnum.Stop;
        _root.Modulate = new Color(1, 1, 1, a);
        _root.Visible = true;
        // Killing the running tween matters when reopening during a fade-out, because otherwise
        // its final callback would still hide _root after this Open.
        _tw?.Kill();
        _tw = CreateTween();
        _tw.TweenProperty(_root, "modulate:a", 1.0, 0.32).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }

    public void Close()
    {
        // Repeated Close calls are no-ops, so the dialog setting is restored and OpenHost is
        // cleared only once.
        if (!Showing) return;
        Showing = false;
        // OpenHost is cleared only if it still points at this host, so another host that
        // registered since is not unset.
        if (Help.OpenHost == this) Help.OpenHost = null;
        if (_dialog != null) _dialog.DialogCloseOnEscape = _dialogEsc;
        // While fading out, the overlay lets mouse clicks through to what is underneath, so the
        // game can be used before the fade ends.
        _root.MouseFilter = Control.MouseFilterEnum.Ignore;
        _tw?.Kill();
        _tw = CreateTween();
        _tw.TweenProperty(_root, "modulate:a", 0.0, 0.2).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        // Hidden only once alpha reaches 0. Open checks Visible to resume from the current
        // opacity.
        _tw.TweenCallback(Callable.From(() => _root.Visible = false));
    }

    public override void _Input(InputEvent e)
    {
        if (e is not InputEventKey k) return;
        if (Showing)
        {
            if (k.Pressed && !k.Echo && k.Keycode is Key.Escape or Key.Space or Key.Enter or Key.KpEnter or Key.F1) Close();
            // While the panel is open, every key event is consumed, including releases and other
            // keys, so none reach the game or dialogs underneath.
            GetViewport().SetInputAsHandled();
            return;
        }
        if (!k.Pressed || k.Echo || k.Keycode != Key.F1) return;
        // Control vivo y visible bajo el cursor o, en su defecto, con el foco; si no, no hay ayuda
        // y la tecla no se consume.
        var c = Live(_hover) ?? Live(_focus);
        if (c == null) return;
        Help.Open(Help.IdOf(c), c);
        GetViewport().SetInputAsHandled();
    }

    private static Control Live(Control c) => c != null && GodotObject.IsInstanceValid(c) && c.IsVisibleInTree() ? c : null;
    internal void SetHover(Control c) => _hover = c;
    /// <summary>
    /// Cleared only if it is the same control, so a late exit from an old control does not drop a
    /// newer hover.
    /// </summary>
    internal void ClearHover(Control c) { if (_hover == c) _hover = null; }

    // --- nota a pie del control con teclado ---------------------------------------------------------
    // Diferido, y se vuelve a comprobar antes de pintar, para no asomar el globo si el foco se fue
    // en el ínterin.

    internal void ShowFocusTip(Control c)
    {
        _focus = c;
        // No tip while the panel is open. _focus is still recorded so F1 can use it later.
        if (Showing) return;
        Callable.From(() => { if (_focus == c && !Showing && GodotObject.IsInstanceValid(c) && c.HasFocus(true)) PlaceFocusTip(c); }).CallDeferred();
    }

    private void PlaceFocusTip(Control c)
    {
        _tipText.Text = c.TooltipText;
        var r = c.GetGlobalRect();
        // A zero size lets the container shrink back to its minimum for the new text.
        _tip.Size = Vector2.Zero;       // recompacta al texto
        // The tip sits 6 px below the control's bottom-left corner, in global coordinates.
        _tip.Position = new Vector2(r.Position.X, r.End.Y + 6);
        _tip.Visible = true;
    }

    internal void HideFocusTip(Control c)
    {
        // Same rule as ClearHover: only the matching control clears _focus, though the tip is
        // hidden either way.
        if (_focus == c) _focus = null;
        _tip.Visible = false;
    }
}
