using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Staff;
using QualeNix.Util;
using Alnora.Game.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// La persona de staff como ficha completa, en tarjeta alta (Nivel 3): retrato, oficios que
/// trae, su árbol de medallitas y su trayectoria. Es lectura; el árbol se compra en el espejo.
/// La abren la cédula, la plantilla y las listas de mercado, sobre cualquier vista.
/// </summary>
public partial class StaffDialog : VBoxContainer, Alnora.Game.Ui.IStagedBuild
{
    private readonly Shell _shell;
    private readonly QualeNix.Season.Career _c;
    private readonly StaffMember _m;

    private bool _staged;
    public StaffDialog(Shell shell, int staffId)
    {
        _shell = shell;
        _c = shell.Career;
        _m = _c.League.Staff.Get(staffId);

        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(1060, 700);
    }

    public IEnumerator<bool> StagedSteps()
    {
        // Set before the enumerator runs, so _Ready that fires during staging skips its own
        // synchronous build.
        _staged = true;
        return Build().GetEnumerator();
    }

    public override void _Ready()
    {
        // When the dialog is built in stages through StagedSteps, the flag stops a second full
        // build here. The same guard, set before the loop, keeps the two build paths from both
        // adding children.
        if (_staged) return;
        _staged = true;
        foreach (var _ in Build()) { }
    }

    /// <summary>
    /// A member of the user's team who is marked free does not count as one's own staff, so no tree
    /// button and no paid-tier row appear.
    /// </summary>
    private bool Mine => _m.TeamId == _c.State.UserTeamId && !_m.Free;

    private IEnumerable<bool> Build()
    {
        var header = Header();
        // Each part yields at every ThenAdd step so a staged build can spread the work across
        // frames; a plain _Ready build just runs the steps to the end.
        foreach (var s in ScreenStage.ThenAdd(this, header)) yield return true;

        // Dos columnas: izquierda oficios y trayectoria; derecha el árbol.
        var cols = UiKit.HBox(12);
        cols.SizeFlagsVertical = SizeFlags.ExpandFill;
        var left = UiKit.VBox(10);
        left.CustomMinimumSize = new Vector2(470, 0);
        var right = UiKit.Expand(UiKit.VBox(10));
        cols.AddChild(left);
        cols.AddChild(right);
        AddChild(cols);
        yield return true;

        var oficios = Oficios();
        foreach (var s in ScreenStage.ThenAdd(left, oficios)) yield return true;
        var trail = Trail();
        foreach (var s in ScreenStage.ThenAdd(left, trail)) yield return true;
        var tree = TreeCard();
        foreach (var s in ScreenStage.ThenAdd(right, tree)) yield return true;

        AddChild(Foot());
    }

    private Control Header()
    {
        var m = _m;
        var zona = StaffPortraitSlot.UniformOf(_c.League, m);
        var box = FichaParts.Header(out var bar);
        // With no zona the portrait falls back to the user's team as its base, and street clothes
        // then replace that uniform.
        var pic = new Portrait(zona ?? _c.UserTeam, Portrait.StaffFace(m.Face), false, 170f);
        if (zona == null) pic.StreetClothes(m.Id); // sin zona: ropa de calle, no el azul de nadie
        bar.AddChild(FichaParts.PortraitBox(pic));
        var col = FichaParts.InfoColumn(bar);

        var t = UiKit.HBox(10);
        t.AddChild(FichaParts.Title(m.FullName));
        if (m.IsMaestro)
            t.AddChild(FichaParts.Tag("MAESTRO", Palette.Ink, Palette.Gold));
        if (m.Free) t.AddChild(FichaParts.Tag("LIBRE"));
        else if (m.Expiring) t.AddChild(FichaParts.Tag("VENCE AHORA"));
        col.AddChild(t);
        var hk = StaffUi.Home(m);
        // The home origin suffix is left empty when there is no home record, and the province then
        // comes from HomeProvince.
        var origen = hk == null ? ""
            : hk.Zone == Zone.Occidental
                ? " · OCCIDENTAL" : " · ORIENTAL";
        col.AddChild(UiKit.Mono(
            $"{StaffPerks.RoleName(m.Role).ToUpperInvariant()} · DE {(hk?.Province ?? m.HomeProvince).ToUpperInvariant()}{origen}",
            14, Palette.Red));

        if (zona != null)
            col.AddChild(UiKit.HBox(8, CardLink.Name(zona.Province.ToUpperInvariant(), 18,
                    CardRef.Team(zona.Id), Fonts.DisplayBold, null, false),
                UiKit.Label(zona.Nickname.ToUpperInvariant(), 18, Palette.Red, Fonts.DisplayBold)));
        else
            col.AddChild(UiKit.Label("SIN EQUIPO · EN EL MERCADO", 18, Palette.Red, Fonts.DisplayBold));

        // Personalidad y contrato en una fila, debajo de la zona.
        var chips = UiKit.HBox(8);
        chips.AddChild(FichaParts.Chip("Personalidad", PlayerText.Personality(m.Personality), Palette.Ink)
            .WithHelp(PlayerDialog.PersonalityHelp(m.Personality), true));
        // The receso contract text appears only while the staff step is open; otherwise one season
        // or fewer reads as the last season.
        var enReceso = _c.League.Staff != null && StaffSystem.StepOpen(_c);
        var cont = m.Free ? "Libre"
            : enReceso ? StaffUi.ContractReceso(m)
            : m.ContractSeasons <= 1 ? "Última temporada" : $"{m.ContractSeasons} temporadas";
        chips.AddChild(FichaParts.Chip("Contrato", cont,
            !m.Free && m.ContractSeasons <= 1 ? Palette.Red : Palette.Ink));
        chips.AddChild(FichaParts.Chip("Puntos en su árbol", $"{m.TreePoints} de {10}", Palette.Ink));
        col.AddChild(UiKit.Spacer(false, true));
        col.AddChild(chips);

        // El sello a montar según los peldaños pagados, sin paréntesis que repiten su nombre.
        bar.AddChild(FichaParts.InkBox("ÁRBOL", $"P{m.Tier}"));
        return box;
    }

    /// <summary>
    /// Los dos o tres oficios de su rol: el de llegada (P1) y, si el tablero lo dio, el que
    /// quedó al subir a P4 y el del árbol que llega al pico P10.
    /// </summary>
    private Control Oficios()
    {
        var m = _m;
        var col = UiKit.VBox(10);

        var baseP = StaffPerks.Def(m.Perk);
        col.AddChild(FichaParts.Card("Oficio · P1",
            PerkBody(baseP.Name, baseP.Base), right: UiKit.Mono("con el que llegó", 12)));

        // Def is looked up twice for the same id, once for the name and once for the effect text.
        Control segundo = m.SecondPerk is { } p
            ? PerkBody(StaffPerks.Def(p).Name, StaffPerks.Def(p).Base)
            : FichaParts.Wrap("Se elige en el peldaño P4, entre los otros dos oficios de su rol.",
                14, Palette.InkSoft, Fonts.Body);
        col.AddChild(FichaParts.Card("Segundo oficio · P4", segundo));

        Control maestria = m.IsMaestro
            ? PerkBody(StaffTree.Def(m.Maestria).Name, StaffTree.Def(m.Maestria).Text)
            : FichaParts.Wrap("Llega en el P10: la Maestría de uno de sus dos oficios.",
                14, Palette.InkSoft, Fonts.Body);
        col.AddChild(FichaParts.Card("Maestría · P10", maestria));
        return col;
    }

    /// <summary>Un oficio: nombre y su línea de efecto, en dos renglones.</summary>
    private static Control PerkBody(string name, string text)
        => UiKit.VBox(2,
            UiKit.Label(name, 17, Palette.Ink, Fonts.BodyBold),
            FichaParts.Wrap(text, 14, Palette.InkSoft, Fonts.Body));

    /// <summary>Sus clubes: de dónde vendrá, por quién pasó y cuánto le pagaron.</summary>
    private Control Trail()
    {
        // Null, zero and team ids no longer in the league are all treated as unknown, so
        // _c.League.Team is only reached for teams that exist.
        bool Known(int? id) => id is int t && t != 0 && _c.League.Teams.Any(x => x.Id == t);
        Control TeamLink(int teamId) => CardLink.Name(_c.League.Team(teamId).Province, 15,
            CardRef.Team(teamId), Fonts.BodySemi, null, false);

        var m = _m;
        var rows = FichaParts.Grid();
        var hay = false;
        if (Known(m.MaestroWithTeamId))
        {
            FichaParts.Kv(rows, "Maestro con", TeamLink(m.MaestroWithTeamId!.Value));
            hay = true;
        }
        // When the team the member left is the one they are on now, the row is left out, since it
        // would show the current club again.
        if (Known(m.LeftTeamId) && m.LeftTeamId != m.TeamId)
        {
            FichaParts.Kv(rows, "Viene de", TeamLink(m.LeftTeamId!.Value));
            hay = true;
        }
        if (Known(m.FiredBy))
        {
            FichaParts.Kv(rows, "Lo despidió", TeamLink(m.FiredBy!.Value));
            hay = true;
        }
        // Paid tiers count only for the user's own team and are read only for own staff, so a
        // rival's ficha never shows them.
        var pagados = Mine ? m.PaidTiers(_c.State.UserTeamId) : 0;
        if (Mine)
        {
            FichaParts.Kv(rows, "Pagados por ti", pagados == 1 ? "1 peldaño" : $"{pagados} peldaños");
            hay = true;
        }
        // With no other row shown, a placeholder keeps the Trayectoria card from being empty.
        if (!hay) FichaParts.Kv(rows, "Equipos", "Sin otros equipos todavía.");
        return FichaParts.Card("Trayectoria", rows);
    }

    /// <summary>
    /// El árbol, vista previa: su rol ya enmarcado y sus peldaños diez a diez, lo que pagó
    /// y lo que falta. Lo que le falta se consigue en
    /// "Ver el árbol". Su cajón de cuerpo la ancla; los peldaños van dentro de un scroll.
    /// </summary>
    private Control TreeCard()
    {
        var m = _m;
        var col = UiKit.VBox(8);

        // El tramo que lleva y en qué peldaño está, antes de los diez nombres.
        var ladder = new StaffLadder(10, 14, false) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        ladder.Set(m);
        col.AddChild(UiKit.HBox(10, ladder,
            UiKit.Label($"P{m.Tier}/P10", 13, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1))));
        col.AddChild(UiKit.Rule(2));

        var rows = UiKit.VBox(0);
        // Owned nodes fill tiers in order from P1. With three owned, t reaches 4 and P4 to P10
        // show as still to buy, so the list always ends at P10.
        var t = 1;
        foreach (var id in m.Owned)
        {
            var d = StaffTree.Def(id);
            rows.AddChild(PathRow(t, d, m.Role));
            t++;
        }
        for (; t <= 10; t++)
        {
            var row = UiKit.HBox(10, TierTag(t, false),
                UiKit.Label("Por comprar", 14, Palette.Muted, Fonts.Body));
            row.CustomMinimumSize = new Vector2(0, 26);
            rows.AddChild(row);
        }

        col.AddChild(UiKit.Expand(UiKit.Scroll(rows), true, true));
        col.SizeFlagsVertical = SizeFlags.ExpandFill;

        var field = Mine ? "su camino · se compra en el receso" : "su camino · solo lectura";
        var card = FichaParts.Card("Árbol · La ceiba", col, right: UiKit.Mono(field, 12));
        card.SizeFlagsVertical = SizeFlags.ExpandFill;
        return card;
    }

    /// <summary>La etiqueta de un peldaño: su número y la estrella del hito.</summary>
    private static Control TierTag(int tier, bool owned)
    {
        var star = StaffLadder.StarTier(tier);
        // A star tier is drawn red only once it is bought; tiers still to buy are muted whether or
        // not they carry a star.
        var label = UiKit.Label($"P{tier}{(star ? "★" : "")}", 13,
            owned ? (star ? Palette.Red : Palette.Ink) : Palette.Muted,
            Fonts.MonoSemi, HorizontalAlignment.Left);
        label.CustomMinimumSize = new Vector2(44, 0);
        return label;
    }

    /// <summary>Un peldaño de su línea: tipo (rol o maestría), nombre y el efecto, en una fila.</summary>
    private static Control PathRow(int tier, StaffNodeDef def, StaffRole role)
    {
        // The two wing sides are named by the role's own wing name, Maestria as Maestría and any
        // other side as Oficio.
        var txt = def.Side is StaffSide.Left or StaffSide.Right
            ? StaffTree.SideName(role, def.Side)
            : def.Side == StaffSide.Maestria ? "Maestría" : "Oficio";
        var nombre = UiKit.Label(def.Name, 15, Palette.Ink, Fonts.BodyBold);
        var efecto = UiKit.Label(def.Text, 12, Palette.InkSoft, Fonts.Body);
        // The effect line is cut with an ellipsis and shown in full in the tooltip. The small
        // minimum width lets the label shrink below its text, and Pass lets the hover reach the
        // tooltip without blocking the row.
        efecto.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        efecto.ClipText = true;
        efecto.CustomMinimumSize = new Vector2(10, 0);
        efecto.TooltipText = def.Text;
        efecto.MouseFilter = MouseFilterEnum.Pass;
        var clase = UiKit.Label(txt.ToUpperInvariant(), 11, Palette.Red,
            Fonts.Spaced(Fonts.MonoSemi, 1), HorizontalAlignment.Right);
        clase.CustomMinimumSize = new Vector2(110, 0);
        var fila = UiKit.HBox(10, TierTag(tier, true), UiKit.Expand(UiKit.VBox(-2, nombre, efecto)), clase);
        fila.CustomMinimumSize = new Vector2(0, 40);
        return fila;
    }

    private Control Foot()
    {
        var bar = UiKit.HBox(10);
        bar.AddChild(FichaParts.Keys(Mine ? "A  ver el árbol · Esc  cierra" : "Esc  cierra"));
        bar.AddChild(UiKit.Spacer(true));
        if (Mine) bar.AddChild(UiKit.PrimaryButton("Ver el árbol  A", OpenTree));
        return bar;
    }

    public override void _Input(InputEvent e)
    {
        // Echo repeats are skipped so holding A opens the tree once, not on every autorepeat.
        if (e is not InputEventKey k || !k.Pressed || k.Echo || k.Keycode != Key.A) return;
        if (!IsVisibleInTree() || !Mine) return;
        // Only the card on top takes the key, so an A press never opens the tree from a dialog
        // buried under another card.
        if (Ui.CardOpen.TopContent != (Control)this) return;
        // The event is marked handled before OpenTree closes the cards, so no other node sees the
        // same press.
        GetViewport().SetInputAsHandled();
        OpenTree();
    }

    /// <summary>
    /// "Ver el árbol": cierra la ficha y lleva al receso de staff a su árbol del rol,
    /// donde los peldaños se compran. La intención queda en el borrador de staff.
    /// </summary>
    private void OpenTree()
    {
        if (!Mine) return;
        var role = _m.Role;
        var shell = _shell;
        // Cards are closed before the draft is written and before navigating; role and shell are
        // copied first so nothing is read from this dialog after it closes.
        Ui.CardOpen.CloseAll();

        var d = StaffActions.Draft(shell.Career);
        d.Card = (int)role;
        d.TreeTab = role;
        // Clearing the node makes the tree open with no tier selected, rather than on one left
        // from an earlier visit.
        d.TreeNode = StaffNodeId.None;

        // Ya están en el receso de staff: solo dales el encargo de abrir
        // el árbol y cámbiales de rol, sin rehacer la sala.
        if (shell.CurrentScreen is IStaffTreeHost host) { host.OpenTreeFor(role); return; }

        // The fresh staff screen reads this flag from the draft to open the tree on arrival.
        d.TreeOpen = true;
        shell.Navigate("Staff");
    }
}
