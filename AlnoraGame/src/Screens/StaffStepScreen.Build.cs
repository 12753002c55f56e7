using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Staff;
using Alnora.Game.Staff;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.Palette;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

/// <summary>
/// El paso de staff del receso: arriba las cuatro fichas del cuerpo técnico (renovar, despedir,
/// comprar en el árbol), abajo el mercado por rol con la opinión de quien tiene el foco y las
/// ofertas ya enviadas. Tab cambia entre fichas y mercado; «Continuar» cierra el paso.
/// </summary>
public partial class StaffStepScreen
{
    public StaffStepScreen(Shell shell)
    {
        _shell = shell;
        _d = StaffActions.Draft(shell.Career);
        AddThemeConstantOverride("separation", 12);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        _tabs = new Button[4];
        _tables = new VBoxContainer[4];
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new();
        _roleAsked = new bool[4];
        _roleIn = new bool[4];
        _built = new bool[4];
        _next = new int[4];
        _market = new List<StaffMember>[4];
        _pend = new List<(StaffPortraitSlot, StaffMember)>[4];
        var market = StaffSystem.Step(C, Me).Market;
        for (var r = 0; r < 4; r++)
        {
            _market[r] = market.Where(m => m.Role == (StaffRole)r).ToList();
            _pend[r] = new();
        }

        // La primera vez en este receso, el foco va al primer puesto que pide algo: vacante o
        // con el contrato que vence.
        if (!_d.Placed)
        {
            var first = Enumerable.Range(0, 4).Where(r => RolePending((StaffRole)r)).DefaultIfEmpty(_d.Card).First();
            _d.Card = first;
            _d.Tab = (StaffRole)first;
            _d.Placed = true;
        }

        _points = Label(S.Gm(Me).Points.ToString(), 34, Ink, Fonts.Display);
        _status = Label("", 14, Green, Fonts.BodySemi);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.CustomMinimumSize = new Vector2(10, 0);
        AddChild(HBox(14, Title("Staff · receso", 32),
            Mono("Renueva, despide y ficha · A árbol · E extender · D despedir · Tab mercado · C continuar", 13),
            Spacer(), Label("PUNTOS DEL GM", 11, InkSoft, Fonts.Spaced(Fonts.MonoSemi, 2)), _points));
        AddChild(_status);

        var cards = HBox(18);
        for (var i = 0; i < 4; i++) cards.AddChild(BuildCard(i));
        AddChild(cards);
        foreach (var m in S.Of(Me)) StaffPortraitSlot.Request(C.League, m);

        _offersHead = Label("", 13, Ink, Fonts.Spaced(Fonts.DisplayBold, 1));
        _offersList = VBox(0);
        var offers = StaffUi.Panel(VBox(6, _offersHead, Scroll(_offersList)), 14, 12);
        offers.CustomMinimumSize = new Vector2(250, 0);
        var bottom = HBox(14, BuildMarket().Expand(true, true), BuildOffer(), offers);
        AddChild(bottom.Expand(true, true));

        _tree = new StaffTreeView(this, CurrentCareer, true, BuyNode);
        _tree.ClosedTo += FocusOnCard;
        AddChild(_tree);
        // Las caras llegan juntas cuando su arte está listo, no ficha a ficha.
        AddChild(new ArtGate(() =>
        {
            _artIn = true;
            for (var i = 0; i < 4; i++)
                if (_cards[i].M is { } m) _cards[i].Slot.Show(C.League, m, C.UserTeam);
            _tree.ArtIn();
        }, 1.5));

        SelectTab(_d.Tab, true, build: false);
        SetZone(_d.InMarket);
        FocusCard(_d.Card);
        UpdateOffers();
        if (_d.TreeOpen) _tree.Open((int)_d.TreeTab);
        SetProcess(true);
    }

    /// <summary>
    /// Arma hasta <paramref name="max"/> filas más de la tabla del mercado de <paramref name="role"/>,
    /// siguiendo desde donde se quedó; al llegar al final la tabla queda hecha.
    /// </summary>
    void BuildRows(StaffRole role, int max)
    {
        int r = (int)role;
        if (_built[r]) return;
        var list = _market[r];
        var table = _tables[r];
        // A rebuild starts from row 0, so whatever the table showed before goes first.
        if (_next[r] == 0) { table.ClearChildren(); _pend[r].Clear(); }
        if (list.Count == 0)
        {
            var none = Small("Nadie libre en este puesto ahora mismo.", true);
            table.AddChild(StaffUi.Pad(none, 14, 14, 14, 14));
            _built[r] = true;
            return;
        }
        int end = (int)Math.Min(list.Count, (long)_next[r] + max);
        for (; _next[r] < end; _next[r]++)
        {
            int i = _next[r];
            var m = list[i];
            // Each row owns its box: SelectRow recolours it in place.
            var box = ThemeFactory.Box(i % 2 == 1 ? RowAlt : Palette.Card, Red, 0, 0, 12, 0, 0);
            var row = new PanelContainer { CustomMinimumSize = new Vector2(0, RowH), MouseFilter = MouseFilterEnum.Stop };
            row.AddThemeStyleboxOverride("panel", box);

            var slot = new StaffPortraitSlot(48, true, RowH - 6) { CustomMinimumSize = new Vector2(ColPortrait, RowH - 6) };
            if (_roleIn[r]) slot.Show(C.League, m, C.UserTeam);
            else _pend[r].Add((slot, m));
            var name = Label(m.FullName, 15, Ink, Fonts.BodyBold);
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            name.ClipText = true;
            name.CustomMinimumSize = new Vector2(10, 0);
            var who = Small("", true);
            var whoCol = VBox(0, new CardLink(name, CardRef.Staff(m.Id)), who);
            whoCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            whoCol.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var pers = Small(QualeNix.Util.PlayerText.Personality(m.Personality));
            pers.CustomMinimumSize = new Vector2(ColPers, 0);
            var prov = Small(StaffUi.HomeLine(m), true);
            prov.CustomMinimumSize = new Vector2(ColProv, 0);
            var tree = Small($"P{m.Tier} · {StaffPerks.Def(m.Perk).Name}");
            tree.CustomMinimumSize = new Vector2(ColTree, 0);
            var h = HBox(8, slot, whoCol, pers, prov, tree);
            h.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(h);
            int id = m.Id;
            row.GuiInput += e =>
            {
                if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b) return;
                SetZone(true);
                SelectRow(id);
                // A double click opens the coach's card, like F.
                if (b.DoubleClick) CardOpen.Staff(id);
            };
            table.AddChild(row);
            _rows[id] = (row, who, i);
        }
        if (_next[r] >= list.Count) _built[r] = true;
        // The new rows take the selection stripe and the «TU OFERTA» notes at once.
        if (role == _d.Tab) SelectRow(_d.MarketStaffId);
    }
}
