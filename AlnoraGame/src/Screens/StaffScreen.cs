/*
 * Shows the user team's staff as four role cards, a strip with GM points and season goals, and a
 * staff tree view. Construction runs as one enumerator that yields after each small piece, so a
 * host can spread the work over frames through StagedSteps. EnsureBuilt runs whatever steps remain
 * on that same enumerator, and _Process does so on the first frame. The selected card and the open
 * tree tab live in the StaffDraft and are applied once building ends. Key presses move between
 * cards, open the tree or a member's card, and go to the tree while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Season;
using QualeNix.Staff;
using Alnora.Game.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class StaffScreen : VBoxContainer, IStaffTreeHost, IStagedBuild
{
    private readonly Shell _shell;
    private readonly StaffDraft _d;
    private StaffTreeView _tree;
    /// <summary>
    /// Indexed by StaffRole cast to int; an entry stays null until BuildCard has run for it, which
    /// Focus and OpenTree allow for.
    /// </summary>
    private readonly Card[] _cards = new Card[4];
    /// <summary>
    /// One shared enumerator, so steps the host has already run are not repeated by EnsureBuilt.
    /// </summary>
    private IEnumerator<bool> _steps;
    /// <summary>
    /// Filled by FillHead for occupied roles only, then shown together by the ArtGate callback.
    /// </summary>
    private readonly List<(StaffPortraitSlot, StaffMember)> _faces = [];

    // Con el paso de staff abierto se muestra la pantalla del paso; si no, esta.
    public static Control Make(Shell s) =>
        s.Career.League.Staff == null || !StaffSystem.StepOpen(s.Career) ? new StaffScreen(s) : new StaffStepScreen(s);

    private Career C => _shell.Career;
    private int Me => C.State.UserTeamId;

    public StaffScreen(Shell shell)
    {
        _shell = shell;
        _d = StaffActions.Draft(shell.Career);
        AddThemeConstantOverride("separation", 12);
        UiKit.Expand(this);
    }

    /// <summary>
    /// Hands out the same instance EnsureBuilt drains; ??= creates it once.
    /// </summary>
    public IEnumerator<bool> StagedSteps() => _steps ??= BuildSteps();

    private void EnsureBuilt()
    {
        _steps ??= BuildSteps();
        // A finished iterator's MoveNext returns false at once, so calling this again costs
        // nothing.
        while (_steps.MoveNext()) { }
    }

    public override void _Process(double delta)
    {
        EnsureBuilt();
        // Turned off so the drain happens on the first frame only.
        SetProcess(false);
    }

    private IEnumerator<bool> BuildSteps()
    {
        StaffProf.Start();
        var c = C; var staff = c.League.Staff; var step = staff == null ? null : StaffSystem.Step(c, Me);
        StaffProf.Mark("step");
        AddChild(UiKit.HBox(14, UiKit.Title("Staff", 32),
            UiKit.Mono($"Cuerpo técnico · {step?.Staff.Count ?? 0} de 4 · los árboles se compran en el receso", 13)));
        // With no staff data, step is null and the screen stops after the header and this message.
        if (step == null) { AddChild(UiKit.Paragraph("Esta carrera no tiene cuerpo técnico.", 15)); yield break; }

        // Los retratos se piden ahora, antes de pintar las fichas.
        foreach (var m in step.Staff) StaffPortraitSlot.Request(c.League, m);
        var row = UiKit.Expand(UiKit.HBox(18));
        row.AddThemeConstantOverride("separation", 18);
        AddChild(row);
        yield return true;

        for (int i = 0; i < 4; i++)
        {
            // A role with no member gives null, which FillHead and FillRest draw as a vacancy; if
            // two members share a role only the first is used.
            var role = (StaffRole)i; var m = step.Staff.FirstOrDefault(x => x.Role == role);
            row.AddChild(BuildCard(i, role));
            yield return true;
            // Each card takes three steps: the empty frame, the name block, then contract, perk
            // and tree block.
            FillHead(i, m);
            yield return true;
            FillRest(i, m);
            yield return true;
        }
        StaffProf.Mark("fichas");

        // Metas y árbol: se construyen por pasos, sin bloquear lo ya visible.
        foreach (var _ in GoalsStrip(step)) yield return true;
        StaffProf.Mark("metas");
        _tree = new StaffTreeView(this, () => _shell.Career, false, null, true);
        // When the tree closes, the card index it reports is highlighted again.
        _tree.ClosedTo += Focus;
        yield return true;
        var parts = _tree.BuildSteps();
        while (parts.MoveNext()) yield return true;
        AddChild(_tree);
        yield return true;
        var tree = _tree;
        AddChild(new ArtGate(() =>
        {
            // Every collected portrait and the tree's art are shown in the same callback.
            foreach (var (slot, m) in _faces) slot.Show(C.League, m, C.UserTeam);
            tree.ArtIn();
        }, 1.5));
        Focus(_d.Card);
        // Reapplies the tab that was open in the draft.
        if (_d.TreeOpen) _tree.Open((int)_d.TreeTab, null);
        StaffProf.Mark("árbol");
        StaffProf.End("Staff");
    }

    // Al liberarse la pantalla, el árbol que no cuelga de ningún nodo se libera también.
    public override void _Notification(int what)
    {
        // Only a tree without a parent is freed here, which is the case when building stopped
        // before AddChild(_tree); once added, it goes with this node.
        if (what == NotificationPredelete && _tree != null && GodotObject.IsInstanceValid(_tree) && _tree.GetParent() == null)
            _tree.Free();
    }

    private Control BuildCard(int i, StaffRole role)
    {
        var outer = UiKit.Expand(UiKit.VBox());
        // Pestaña con el rol sobre la ficha.
        var tabMargin = new MarginContainer();
        tabMargin.AddThemeConstantOverride("margin_left", 12);
        var tab = UiKit.Tab(StaffPerks.RoleName(role), Palette.Red, 13);
        tab.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        tabMargin.AddChild(tab);
        outer.AddChild(tabMargin);

        // Stored before its content exists so Focus can already style it.
        var card = _cards[i] = new Card();
        card.Panel = UiKit.Expand(new PanelContainer());
        card.Panel.AddThemeStyleboxOverride("panel", StaffUi.CardStyle(false));
        card.Panel.MouseFilter = Control.MouseFilterEnum.Stop;
        int idx = i;
        // A left click anywhere on the panel selects this card.
        card.Panel.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Focus(idx); };
        outer.AddChild(card.Panel);

        var body = UiKit.VBox();
        card.Panel.AddChild(body);
        card.Slot = UiKit.Expand(new StaffPortraitSlot(140, false, null), true, false);
        // No handler yet; FillHead sets OnOpen only for a filled role, so a vacant portrait opens
        // nothing.
        card.SlotLink = CardLink.Wrap(card.Slot, null);
        body.AddChild(card.SlotLink);
        body.AddChild(UiKit.Rule(3));
        card.Body = UiKit.VBox(6);
        body.AddChild(StaffUi.Pad(card.Body, 14, 8, 14, 10));
        return outer;
    }

    private void FillHead(int i, StaffMember m)
    {
        var card = _cards[i];
        // M stays null for a vacancy, and OpenTree and the F/Enter keys check it.
        card.M = m;
        var body = card.Body;
        if (m == null)
        {
            body.AddChild(StaffUi.Name("Vacante", 26));
            body.AddChild(UiKit.Mono("Se cubre en el receso.", 12));
            return;
        }
        _faces.Add((card.Slot, m));
        card.SlotLink.OnOpen = () => { Focus(i); CardOpen.Staff(m.Id); };
        body.AddChild(new CardLink(StaffUi.Name(m.FullName, 26)) { OnOpen = () => { Focus(i); CardOpen.Staff(m.Id); } });
        body.AddChild(StaffUi.Meta(m));
    }

    private void FillRest(int i, StaffMember m)
    {
        var card = _cards[i];
        int idx = i;
        var body = card.Body;
        // El bloque del árbol enfoca la ficha y abre el árbol.
        card.Tree = new StaffTreeBlock(() => { Focus(idx); OpenTree(); });
        if (m == null) card.Tree.Visible = false;
        else
        {
            // A member with 1 season or fewer left gets the contract line in red; 2 seasons stays
            // in ink.
            bool last = m.ContractSeasons <= 1;
            body.AddChild(UiKit.Label(StaffUi.ContractSeason(m), 12, last ? Palette.Red : Palette.Ink, Fonts.Spaced(Fonts.MonoSemi, 1)));
            body.AddChild(StaffUi.Perk(StaffPerks.Def(m.Perk)));
            card.Tree.Set(m);
        }
        // The spacer pushes the tree block to the bottom of the card.
        body.AddChild(UiKit.Spacer(false, true, 0));
        body.AddChild(card.Tree);
    }

    private void Focus(int card)
    {
        // No wrap: Left on card 0 asks for -1 and stays at 0; Right on card 3 asks for 4 and stays
        // at 3.
        card = Math.Clamp(card, 0, 3);
        _d.Card = card;
        for (int i = 0; i < 4; i++)
        {
            if (_cards[i] == null) continue; // ficha aún sin pintar
            _cards[i].Panel.AddThemeStyleboxOverride("panel", StaffUi.CardStyle(i == card));
            _cards[i].Tree?.SetFocused(i == card);
        }
    }

    public void OpenTreeFor(StaffRole role)
    {
        // Finishes any pending steps so the cards and _tree exist even when called early.
        EnsureBuilt();
        Focus((int)role);
        // An open tree just changes tab, with no anchor rect; a closed one opens anchored to the
        // card panel.
        if (_tree is { IsOpen: true }) _tree.Open((int)role, null);
        else OpenTree();
    }

    private void OpenTree()
    {
        var card = _cards[_d.Card];
        // A vacant card or a tree not built yet does nothing.
        if (card?.M == null || _tree == null) return;
        _tree.Open(_d.Card, card.Panel.GetGlobalRect());
    }

    public override void _Input(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } k || !IsVisibleInTree()) return;
        var vp = GetViewport();
        // Keys are left alone while a text field has focus or an embedded subwindow is open.
        if (vp.GuiGetFocusOwner() is LineEdit or TextEdit || vp.GetEmbeddedSubwindows().Count > 0) return;
        if (_tree is { IsOpen: true })
        {
            // While the tree is open every key goes to it, and the event is marked handled only if
            // the tree used it.
            if (_tree.HandleKey(k)) vp.SetInputAsHandled();
            return;
        }
        switch (k.Keycode)
        {
            case Key.Left: Focus(_d.Card - 1); break;
            case Key.Right: Focus(_d.Card + 1); break;
            case Key.A:
                // Held A is ignored so the tree does not reopen on key repeat; arrows do repeat.
                if (k.Echo) return;
                OpenTree();
                break;
            case Key.F or Key.Enter or Key.KpEnter:
                if (k.Echo) return;
                if (_cards[_d.Card]?.M is { } fm) CardOpen.Staff(fm.Id);
                break;
            // Other keys return without being marked handled, so they keep travelling.
            default: return;
        }
        vp.SetInputAsHandled();
    }

    private IEnumerable<bool> GoalsStrip(StaffStep step)
    {
        var inside = UiKit.HBox(30);
        var score = UiKit.VBox(0);
        score.CustomMinimumSize = new Vector2(200, 0);
        score.AddChild(UiKit.Label("PUNTOS DEL GM", 11, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 2)));
        score.AddChild(UiKit.Label(step.Points.ToString(), 58, Palette.Ink, Fonts.Display));
        var note = UiKit.Paragraph(step.Goals.Count == 0 ? "Las metas llegan con la temporada." : "", 13);
        note.AddThemeColorOverride("font_color", Palette.InkSoft);
        score.AddChild(note);
        inside.AddChild(score);
        AddChild(StaffUi.Panel(inside, 20, 14));
        // Sums the points each goal's progress would give; goals worth 3 and 5 show "+8 si la
        // temporada termina así".
        int projected = 0;
        for (int i = 0; i < step.Goals.Count; i++)
        {
            // Yields before each goal so each progress calculation runs in its own step.
            yield return true;
            var gp = SeasonGoals.Progress(C, step.Goals[i]);
            projected += StaffUi.Points(gp.Item1);
            inside.AddChild(UiKit.Expand(StaffUi.Goal(C, step.Goals[i], true, gp), true, false));
        }
        // With goals present the note starts empty and gets the projected total once all goals are
        // added.
        if (step.Goals.Count > 0) note.Text = $"+{projected} si la temporada termina así";
        yield return true;
    }

    /// <summary>
    /// Holds each role card's widgets and member so focus, tree and key handlers can reach them by
    /// index.
    /// </summary>
    private sealed class Card
    {
        public PanelContainer Panel;
        public StaffTreeBlock Tree;
        public StaffMember M;
        public StaffPortraitSlot Slot;
        public CardLink SlotLink;
        public VBoxContainer Body;
    }
}
