/*
 * Shows saved careers as cards on a fixed 1440×900 stage that is centred in the window, three
 * cards per row. A clip shows two rows, and the grid inside it scrolls by whole rows. Selection is
 * held in _sel and _scroll. Select lights a card and slides the grid only when the card's row
 * falls outside the visible pair. Keys, card clicks and the delete ticket end in Select, Load,
 * AskDelete, Back or NewCareer, and _leaving blocks input once a screen change starts.
 * BorrarDialog is handed DoDelete, which removes the save and re-slots the remaining cards. When
 * none are left, DoDelete shows the empty state with a new-career button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Cargar partida. Grid 3 por fila que avanza una fila entera al pasar de
/// ella; la última fila puede quedar corta. Sin nada guardado: la CTA
/// "Carrera nueva ›".
/// </summary>
public partial class LoadGameScreen : Control
{
    // Referencia 1440×900: rejilla 3×2, columnas 412+42(=454), filas 288+46(=334).
    private const int Cols = 3;
    private const float CardW = 412, CardH = 288;
    private const float GapX = 42, GapY = 46;
    private const float GridX = 60, GridTop = 36;
    private const float RowStep = CardH + GapY; // 334
    private static readonly Vector2 StageSize = new(1440, 900);
    private readonly Main _main;
    /// <summary>
    /// Everything is placed in stage coordinates, and Layout moves only this node.
    /// </summary>
    private readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly Control _clip = new() { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>
    /// Scrolling moves this grid up by whole multiples of RowStep.
    /// </summary>
    private readonly Control _grid = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly List<SaveCard> _cards = [];
    private readonly BorrarDialog _dlg;
    private readonly Label _count;
    private Control? _empty;
    private InkTicket? _newCta;
    private int _sel;
    private int _scroll;                // fila superior visible
    /// <summary>
    /// Set when a load, back or new-career move starts. Input is refused from then on, and only a
    /// failed load clears it.
    /// </summary>
    private bool _leaving;
    private Tween? _scrollTw;

    public LoadGameScreen(Main main)
    {
        _main = main;
        MouseFilter = MouseFilterEnum.Pass;
        // Added first so the page background draws behind the stage.
        AddChild(MenuParts.Page(2), false, Node.InternalMode.Disabled);
        AddChild(_stage);
        _stage.Size = StageSize;

        TextureRect logo = Art.Picture(Art.Tex("res://assets/league/ALNORA_Manager_logo.png"), 92f, 92f)!;
        logo.Position = new Vector2(22, 4);
        _stage.AddChild(logo);
        Label back1 = UiKit.Label("MENÚ PRINCIPAL", 12, Palette.Red, Fonts.Spaced(Fonts.Mono, 2));
        back1.Position = new Vector2(128, 22);
        _stage.AddChild(back1);
        Label t = UiKit.Label("CARGAR PARTIDA", 54, Palette.Ink, Fonts.Display);
        t.Position = new Vector2(126, 32);
        _stage.AddChild(t);
        var backTkt = new InkTicket("‹ Menú · Esc", 17, false);
        backTkt.Place(new Vector2(StageSize.X - GridX - backTkt.Size.X, 40), backTkt.Size);
        PosterFocus.Wire(backTkt, () => backTkt.SetOn(true, true), Back);
        backTkt.MouseExited += () => backTkt.SetOn(false, true);
        _stage.AddChild(backTkt);

        IReadOnlyList<SaveSummary> saves = SaveIndex.All;
        _count = UiKit.Label(
            saves.Count == 0 ? "" : saves.Count == 1 ? "1 partida" : $"{saves.Count} partidas · la última jugada primero",
            13, Palette.InkSoft, Fonts.Mono);
        // Right-aligns the label 60 px from the stage edge by measuring its text.
        _count.Position = new Vector2(StageSize.X - GridX - _count.GetCombinedMinimumSize().X, 108);
        _stage.AddChild(_count);

        _clip.Position = new Vector2(0, 140);
        _clip.Size = new Vector2(StageSize.X, 676); // 2 filas enteras
        _clip.AddChild(_grid);
        _stage.AddChild(_clip);
        foreach (SaveSummary s in saves)
        {
            var card = new SaveCard(s);
            // The index is looked up on each focus, not captured, so it stays right after
            // deletions shift the list.
            PosterFocus.Wire(card, () => Select(_cards.IndexOf(card)), () => Load(card.Save));
            // The card is selected first because AskDelete acts on _sel.
            card.DeleteAsked += () => { Select(_cards.IndexOf(card)); AskDelete(); };
            _cards.Add(card);
            _grid.AddChild(card);
        }
        if (_cards.Count == 0) BuildEmpty();

        HBoxContainer hint = _cards.Count > 0
            ? MenuParts.Hint(Palette.Ink, Palette.InkSoft, "← → ↑ ↓", "elegir", "Enter", "cargar", "Supr", "borrar", "Esc", "menú")
            : MenuParts.Hint(Palette.Ink, Palette.InkSoft, "Enter", "carrera nueva", "Esc", "menú");
        hint.Position = new Vector2(GridX, 780 + 66);
        _stage.AddChild(hint);

        // The dialog is given DoDelete as its callback, and Layout sizes it to the whole screen.
        _dlg = new BorrarDialog(DoDelete);
        AddChild(_dlg);
        Resized += Layout;
        PlaceCards(false);
        if (_cards.Count > 0) _cards[0].SetOn(true, false);
    }

    public static void RequestSaveArt()
    {
        // Distinct turns a team shared by several saves into one request.
        foreach (string abbr in SaveIndex.All.Where(s => s.Readable)
                     .Select(s => s.Abbr).Distinct())
        {
            Art.Request(Art.LogoBigPath(abbr));
            Art.Request(Art.LogoPath(abbr));
        }
    }

    public static int QueueAssets()
    {
        MenuParts.RequestCommon();
        RequestSaveArt();
        return Art.PendingCount;
    }

    private void BuildEmpty()
    {
        VBoxContainer col = UiKit.VBox(12, UiKit.Label("SIN PARTIDAS", 34, Palette.Ink, Fonts.Display, HorizontalAlignment.Left),
            UiKit.Label("Cuando empieces una carrera, se guarda sola y aparece aquí.", 16, Palette.InkSoft, Fonts.Body, HorizontalAlignment.Left));
        col.Position = new Vector2(GridX, 220);
        _stage.AddChild(col);
        _empty = col;
        _newCta = new InkTicket("Carrera nueva ›", 24, true)
        {
            FaceFocus = Palette.Red,
            ShadowFocus = Palette.Ink, BorderW = 3f, Radius = 6,
            ShadowAt = new Vector2(5, 5), ShadowFocusAt = new Vector2(8, 9), LiftBy = new Vector2(-2, -4)
        };
        _newCta.Changed = null;
        _newCta.Place(new Vector2(GridX, 330), _newCta.Size);
        PosterFocus.Wire(_newCta, () => { }, NewCareer);
        _stage.AddChild(_newCta);
        _newCta.SetOn(true, false);
    }

    private void Layout()
    {
        // Centres the stage, floored to whole pixels. In a window smaller than 1440×900 the offset
        // clamps to 0, so the stage pins to the top-left.
        Vector2 o = ((Size - StageSize) / 2).Floor();
        _stage.Position = new Vector2(Math.Max(0, o.X), Math.Max(0, o.Y));
        _dlg.Size = Size;
    }

    /// <summary>
    /// Example: i = 4 is column 1, row 1, giving (60 + 454, 36 + 334) = (514, 370). The third
    /// column ends at 60 + 2·454 + 412 = 1380, which mirrors the 60 px left margin.
    /// </summary>
    private Vector2 Slot(int i) => new(GridX + (i % Cols) * (CardW + GapX), GridTop + (i / Cols) * RowStep);

    private void PlaceCards(bool animate)
    {
        for (int i = 0; i < _cards.Count; i++)
        {
            if (!animate || Settings.ReducedMotion)
                _cards[i].Place(Slot(i), new Vector2(CardW, CardH));
            else
                _cards[i].Glide(Slot(i));
        }
    }

    // --- navegación --------------------------------------------------------
    private void Select(int i)
    {
        // Out-of-range indexes are refused, such as -1 from IndexOf on a removed card.
        if (_leaving || _dlg.IsOpen || i < 0 || i >= _cards.Count) return;
        // Reselecting the lit card does nothing. DoDelete turns the card off first when it needs
        // this method to fix the scroll.
        if (i == _sel && _cards[i].IsOn) return;
        if (_sel < _cards.Count) _cards[_sel].SetOn(false, true);
        _sel = i;
        _cards[i].SetOn(true, true);
        int row = i / Cols;
        // Clamping keeps the visible row pair unless the row leaves it. With _scroll = 0, row 2
        // gives 1. With _scroll = 1, row 0 gives 0. Row 1 keeps either value.
        int ns = Math.Clamp(_scroll, row - 1, row);
        if (ns != _scroll)
        {
            _scroll = ns;
            _scrollTw?.Kill();
            Vector2 to = new(0, -_scroll * RowStep);
            if (Settings.ReducedMotion) { _grid.Position = to; return; }
            _scrollTw = CreateTween();
            _scrollTw.TweenProperty(_grid, "position", to, 0.6)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed || _leaving) return;
        // Every key press is consumed here, mapped or not.
        GetViewport().SetInputAsHandled();
        if (_dlg.IsOpen) { _dlg.Key(k); return; }
        int n = _cards.Count;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter or Key.Space:
                // Actions ignore key repeat, while the arrows below accept it so a held key keeps
                // moving.
                if (k.Echo) break;
                if (n > 0) Load(_cards[_sel].Save);
                else NewCareer();
                break;
            case Key.Delete or Key.Backspace:
                if (!k.Echo && n > 0) AskDelete();
                break;
            case Key.Escape:
                if (!k.Echo) Back();
                break;
            // Left and right stop at row edges without wrapping. Down clamps to the last card:
            // with 5 cards, 2 goes to 4, and on the last row Down can move right (3 to 4).
            case Key.Left when n > 0 && _sel % Cols > 0: Select(_sel - 1); break;
            case Key.Right when n > 0 && _sel % Cols < Cols - 1 && _sel + 1 < n: Select(_sel + 1); break;
            case Key.Up when _sel - Cols >= 0: Select(_sel - Cols); break;
            case Key.Down when n > 0: Select(Math.Min(n - 1, _sel + Cols)); break;
        }
    }

    // --- acciones ---------------------------------------------------------
    private void Load(SaveSummary s)
    {
        if (_leaving || _dlg.IsOpen) return;
        _leaving = true;
        // _leaving stays true while the career loads. On failure, the callback reopens input and
        // shows the message in red in the count label, right-aligned again.
        _main.ContinueCareer(s, null, msg =>
        {
            _leaving = false;
            _count.Text = msg;
            _count.AddThemeColorOverride("font_color", Palette.Red);
            _count.Position = new Vector2(StageSize.X - GridX - _count.GetCombinedMinimumSize().X, 108);
        });
    }

    private void Back()
    {
        if (_leaving || _dlg.IsOpen) return;
        _leaving = true;
        // Tells the menu which entry to focus on return.
        MainMenuScreen.ReturnFocus = "load";
        _main.ShowMenu();
    }

    private void NewCareer()
    {
        if (_leaving) return;
        _leaving = true;
        _main.ShowNewCareer();
    }

    private void AskDelete()
    {
        if (_cards.Count == 0 || _dlg.IsOpen) return;
        _dlg.Open(_cards[_sel].Save);
    }

    private void DoDelete(SaveSummary s)
    {
        // Matches the save with ==, and a save not in the list is ignored.
        int i = _cards.FindIndex(c => c.Save == s);
        if (i < 0) return;
        SaveIndex.Delete(s);
        SaveCard gone = _cards[i];
        _cards.RemoveAt(i);
        gone.Vanish();
        // Selection keeps its index or moves to the new last card: deleting index 4 of 5 leaves
        // _sel = 3.
        _sel = Math.Min(i, _cards.Count - 1);
        _count.Text = _cards.Count == 0 ? "" : _cards.Count == 1 ? "1 partida" : $"{_cards.Count} partidas · la última jugada primero";
        _count.Position = new Vector2(StageSize.X - GridX - _count.GetCombinedMinimumSize().X, 108);
        if (_cards.Count == 0) { BuildEmpty(); return; }
        PlaceCards(true);
        _cards[_sel].SetOn(true, true);
        // If the selected row is now above the top visible row, the card is switched off so Select
        // gets past its early return and clamps _scroll. For example, _scroll = 1 with _sel
        // falling to 2 (row 0) scrolls to 0.
        int maxOff = _sel / Cols;
        if (_scroll > maxOff) { _cards[_sel].SetOn(false, false); Select(_sel); } // que la nueva última fila entre en vista
    }

    public override void _ExitTree()
    {
        _scrollTw?.Kill();
    }

    public void DebugDelete() { if (_cards.Count > 0) AskDelete(); }

    /// <summary>
    /// With no cards this passes 0, which Select refuses.
    /// </summary>
    public void DebugFocus(int i) => Select(Math.Clamp(i, 0, Math.Max(0, _cards.Count - 1)));
}
