/*
 * Runs the staff step of the off-season: four role cards for the user's current staff (extend,
 * fire, open the upgrade tree) sit beside a per-role market where offers are previewed, sent and
 * withdrawn. The static _active and _passed keys, built by StepKey, decide whether OpenStep enters
 * the step and whether the sim bar shows Continue; Continue marks the key as passed. Changes go
 * through Act. After a successful offer, withdrawal, extension or firing, UpdateAll clears the
 * opinion cache and redraws the cards, the market rows and the offer list. _Process builds market
 * rows and requests portraits a little at a time over several frames. Key presses go from _Input
 * to the open tree, the card zone or the market zone, depending on _d.InMarket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;
using Alnora.Game.Staff;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.Palette;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

public partial class StaffStepScreen : VBoxContainer, IStaffTreeHost
{
    /// <summary>
    /// The season-count buttons use a card-coloured box when unselected and a solid ink box when
    /// selected; ShowYears swaps between the two.
    /// </summary>
    static readonly StyleBoxFlat YearOff = ThemeFactory.Box(Palette.Card, Ink, 2, 4, 0, 0, 0);
    static readonly StyleBoxFlat YearOn = ThemeFactory.Box(Ink, Ink, 2, 4, 0, 0, 0);
    /// <summary>
    /// The tab and market-panel styles are built once and shared by every instance, because
    /// SelectTab and SetZone only swap them and never mutate them.
    /// </summary>
    static readonly StyleBoxFlat TabOff = TabStyle(false);
    static readonly StyleBoxFlat TabOn = TabStyle(true);
    static readonly StyleBoxFlat MarketOn = MarketStyle(true);
    static readonly StyleBoxFlat MarketOff = MarketStyle(false);

    // El paso del receso que está abierto y a la espera, o null. Dura lo que la sesión.
    static string _active;
    // El paso ya se jugó: volver a Staff no lo vuelve a abrir.
    static string _passed;

    /// <summary>
    /// The shell supplies the career through C, and Continue hands control back to it.
    /// </summary>
    readonly Shell _shell;
    /// <summary>
    /// Holds the UI selection state: focused card, market tab and row, offer and extension years,
    /// pending fire confirmation, and whether the market zone is active.
    /// </summary>
    readonly StaffDraft _d;
    /// <summary>
    /// Checked before showing a new holder's portrait in UpdateCard; while false, a staff change
    /// leaves the slot as it is.
    /// </summary>
    bool _artIn;
    StaffTreeView _tree;
    Label _status, _points;
    readonly Button[] _tabs;
    readonly VBoxContainer[] _tables;
    readonly ScrollContainer _scroll;
    /// <summary>
    /// Keyed by staff id, each entry holds the row panel, the label that shows the coach's origin,
    /// and the row index that SelectRow uses to alternate background colours.
    /// </summary>
    readonly Dictionary<int, (PanelContainer, Label, int)> _rows;
    /// <summary>
    /// One list per role, indexed by the role's int value, as are _tabs, _tables, _built, _next,
    /// _roleAsked, _roleIn and _pend.
    /// </summary>
    readonly List<StaffMember>[] _market;
    readonly Button[] _offerYears = new Button[3];
    PanelContainer _marketPanel;
    Label _offerAsk, _offerWord, _offerWho, _offerQuote;
    TradeMeter _offerMeter;
    Button _offerSend;
    PanelContainer _offerPanel;
    VBoxContainer _offersList;
    Label _offersHead;
    /// <summary>
    /// _roleAsked marks roles whose portraits have been requested; _roleIn marks roles whose art
    /// gate has fired, after which queued slots may show.
    /// </summary>
    readonly bool[] _roleAsked, _roleIn;
    /// <summary>
    /// Portrait slots of each role that wait for RoleIn; it shows them and empties the list.
    /// </summary>
    readonly List<(StaffPortraitSlot, StaffMember)>[] _pend;
    // Mismos argumentos, mismas palabras en toda la pantalla.
    readonly Dictionary<(int, int, bool), (StaffResult, double)> _ask = new();
    /// <summary>
    /// _built flags roles whose rows are done; BuildTable resets both the flag and the matching
    /// _next counter before rebuilding.
    /// </summary>
    readonly bool[] _built;
    readonly int[] _next;
    /// <summary>
    /// Counts _Process calls and times the staggered portrait requests.
    /// </summary>
    int _frames;

    /// <summary>
    /// Column widths in pixels for the market header; the name column has no fixed width and
    /// expands to fill the rest.
    /// </summary>
    const int ColPortrait = 56;
    const int ColPers = 86;
    const int ColProv = 150;
    const int ColTree = 140;
    const int RowH = 58;

    /// <summary>
    /// Online games key by the game id, offline ones by the state name; the season number follows.
    /// An offline state named Liga in season 3 gives "Liga|3", so a new season makes a new key and
    /// reopens the step.
    /// </summary>
    static string StepKey(Career c) => $"{GameState.Online?.Id.ToString() ?? c.State.Name}|{c.State.SeasonNumber}";

    // Entra al receso del staff si el paso está abierto y no se jugó ya.
    public static bool OpenStep(Shell s)
    {
        var c = s.Career;
        if (c.League.Staff == null || !StaffSystem.StepOpen(c) || _passed == StepKey(c)) return false;
        _active = StepKey(c);
        s.Navigate("Staff");
        return true;
    }

    /// <summary>
    /// True only while this season's step has been opened and not yet continued; _Input also
    /// requires it before C triggers Continue.
    /// </summary>
    public bool FillsSimBar => _active == StepKey(C) && _passed != StepKey(C);
    Career C => _shell.Career;
    int Me => C.State.UserTeamId;
    StaffLeague S => C.League.Staff;
    static IStaffActions Act => Alnora.Game.Staff.StaffActions.Current;

    /// <summary>
    /// From frame 10, every twelfth frame (10, 22, 34, 46…) requests portraits for the first role
    /// not yet asked, one role per tick. From frame 2, rows are built in batches of 3: the open tab
    /// first, then the lowest unbuilt role, one per frame. Processing stops only once every role is
    /// built and asked.
    /// </summary>
    public override void _Process(double delta)
    {
        _frames++;
        if (_frames >= 10 && _frames % 12 == 10)
            for (var r = 0; r < 4; r++)
                if (!_roleAsked[r]) { AskRole(r); break; }
        if (_frames < 2) return;
        if (!_built[(int)_d.Tab]) BuildRows(_d.Tab, 3);
        else
        {
            // The return makes each frame build at most one role, and keeps SetProcess(false) from
            // running while any role is still unbuilt.
            for (var r = 0; r < 4; r++)
                if (!_built[r]) { BuildRows((StaffRole)r, 3); return; }
            if (_roleAsked.All(x => x)) SetProcess(false);
        }
    }

    /// <summary>
    /// Runs at most once per role, whether triggered by _Process or by SelectTab. It requests a
    /// portrait for every market member of the role, then adds an ArtGate child with a 2.5 argument
    /// whose callback is RoleIn.
    /// </summary>
    void AskRole(int r)
    {
        if (_roleAsked[r]) return;
        _roleAsked[r] = true;
        foreach (var m in _market[r]) StaffPortraitSlot.Request(C.League, m);
        AddChild(new ArtGate(() => RoleIn(r), 2.5));
    }

    /// <summary>
    /// Marks the role ready and shows every queued slot with the league and user team. Clearing the
    /// queue keeps a later call from showing the same slots again.
    /// </summary>
    void RoleIn(int r)
    {
        _roleIn[r] = true;
        foreach (var (slot, m) in _pend[r]) slot.Show(C.League, m, C.UserTeam);
        _pend[r].Clear();
    }

    /// <summary>
    /// Card slots never built stay null and are skipped; each meter still alive is reset to null
    /// with no animation.
    /// </summary>
    public override void _ExitTree()
    {
        foreach (var k in _cards)
            if (k != null && GodotObject.IsInstanceValid(k.Meter)) k.Meter.Set(null, false);
    }

    (StaffResult, double) Ask(StaffMember m, int years, bool ext)
    {
        if (_ask.TryGetValue((m.Id, years, ext), out var hit)) return hit;
        var r = ext ? StaffSystem.ExtendOpinion(C, Me, m.Id, years)
            : StaffSystem.Opinion(C, Me, m.Id, years);
        var fit = r.Ok ? StaffSystem.Fit(C, m, Me, years, ext) : 0d;
        return _ask[(m.Id, years, ext)] = (r, fit);
    }

    /// <summary>
    /// One card per role, indexed by the role's int value (0 to 3).
    /// </summary>
    readonly RCard[] _cards = new RCard[4];

    /// <summary>
    /// Widget references for one role card, plus M, the holder last drawn, which UpdateCard
    /// compares to spot a change of holder.
    /// </summary>
    sealed class RCard
    {
        public PanelContainer Panel;
        public StaffPortraitSlot Slot;
        public Label Role, Name, ChipText;
        public PanelContainer Chip;
        public StaffTreeBlock Tree;
        public CardLink NameLink, SlotLink;
        public VBoxContainer Dial, Confirm, Vacant;
        public Label DialAsk, DialWord, DialNote, ConfirmText, VacantText;
        public TradeMeter Meter;
        public readonly Button[] Years = new Button[3];
        public Button Extend, Fire;
        public StaffMember M;
    }

    /// <summary>
    /// Builds the card for role i and stores its parts in _cards[i]. Each click handler first
    /// leaves the market zone and focuses this card, so the action that follows acts on the right
    /// holder. idx is a local copy of i for those closures.
    /// </summary>
    Control BuildCard(int i)
    {
        _cards[i] = new RCard();
        _cards[i].Panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop }.Expand();
        _cards[i].Panel.AddThemeStyleboxOverride("panel", StaffUi.CardStyle(false));
        int idx = i;
        _cards[i].Panel.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            {
                SetZone(false);
                FocusCard(idx);
            }
        };
        var col = VBox(0);
        _cards[i].Panel.AddChild(col);
        col.SizeFlagsVertical = SizeFlags.ExpandFill;

        var who = HBox(10);
        _cards[i].Slot = new StaffPortraitSlot(96f, false);
        // Retrato y apellido: cada uno abre la ficha del técnico.
        _cards[i].SlotLink = new CardLink(_cards[i].Slot)
        {
            OnOpen = () => { SetZone(false); FocusCard(idx); if (_cards[idx].M != null) CardOpen.Staff(_cards[idx].M.Id); }
        };
        who.AddChild(_cards[i].SlotLink);
        var text = VBox(3);
        text.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _cards[i].Role = Label(StaffPerks.RoleName((StaffRole)i).ToUpperInvariant(), 11,
            Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 1));
        _cards[i].Role.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _cards[i].Role.CustomMinimumSize = new Vector2(10, 0);
        _cards[i].Name = StaffUi.Name("", 22);
        _cards[i].Chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        _cards[i].ChipText = Label("", 12, Palette.Ink, Fonts.Spaced(Fonts.Mono, 1));
        _cards[i].Chip.AddChild(_cards[i].ChipText);
        text.AddChild(_cards[i].Role);
        _cards[i].NameLink = new CardLink(_cards[i].Name) { OnOpen = () => { SetZone(false); FocusCard(idx); if (_cards[idx].M != null) CardOpen.Staff(_cards[idx].M.Id); } };
        text.AddChild(_cards[i].NameLink);
        text.AddChild(_cards[i].Chip);
        who.AddChild(text.Expand());
        col.AddChild(StaffUi.Pad(who, 12, 8, 12, 0));
        col.AddChild(Rule(3));
        var arbol = VBox(6);
        col.AddChild(StaffUi.Pad(arbol, 12, 8, 12, 12).Expand(true, true));
        // Clicking the tree block opens the tree for this card; OpenTree does nothing for a vacant
        // role.
        _cards[i].Tree = new StaffTreeBlock(() =>
        {
            SetZone(false);
            FocusCard(idx);
            OpenTree();
        });
        arbol.AddChild(_cards[i].Tree);

        _cards[i].Dial = VBox(2);
        _cards[i].DialAsk = Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1),
            HorizontalAlignment.Center);
        _cards[i].Meter = new TradeMeter(150, 84);
        _cards[i].DialWord = Label("", 24, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
        _cards[i].Dial.AddChild(_cards[i].DialAsk);
        _cards[i].Dial.AddChild(_cards[i].Meter);
        _cards[i].Dial.AddChild(_cards[i].DialWord);
        // A chosen season count is stored per staff id in ExtendYears, so each expiring holder
        // keeps its own choice; the card is then redrawn so the meter and note follow.
        _cards[i].Dial.AddChild(YearsRow(_cards[i].Years, y =>
        {
            _d.ExtendYears[_cards[i].M.Id] = y;
            FocusCard(idx);
            UpdateCard(idx);
        }));
        _cards[i].DialNote = Label("", 11, Palette.InkSoft, Fonts.Mono,
            HorizontalAlignment.Center);
        _cards[i].Dial.AddChild(_cards[i].DialNote);
        arbol.AddChild(_cards[i].Dial);

        _cards[i].Vacant = VBox(4);
        _cards[i].VacantText = Paragraph("", 13);
        _cards[i].Vacant.AddChild(_cards[i].VacantText);
        // The vacancy text and the fire prompt get fixed minimum heights, so the card keeps its
        // size when UpdateCard swaps which box is visible.
        _cards[i].Vacant.CustomMinimumSize = new Vector2(0, 128);
        arbol.AddChild(_cards[i].Vacant);

        _cards[i].Confirm = VBox(2);
        _cards[i].ConfirmText = Label("", 12, Palette.Red, Fonts.BodySemi);
        _cards[i].ConfirmText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _cards[i].ConfirmText.CustomMinimumSize = new Vector2(10, 0);
        _cards[i].Confirm.AddChild(_cards[i].ConfirmText);
        _cards[i].Confirm.CustomMinimumSize = new Vector2(0, 46);
        arbol.AddChild(_cards[i].Confirm);
        arbol.AddChild(Spacer(false, true));

        var actions = HBox(6);
        _cards[i].Extend = SmallButton("Extender", "E", () =>
        {
            SetZone(false);
            FocusCard(idx);
            Extend();
        });
        _cards[i].Fire = SmallButton("Despedir", "D", () =>
        {
            SetZone(false);
            FocusCard(idx);
            Fire();
        });
        actions.AddChild(_cards[i].Extend);
        actions.AddChild(_cards[i].Fire);
        arbol.AddChild(actions);
        return _cards[i].Panel;
    }

    /// <summary>
    /// Appends the shortcut key after two spaces, so "Extender" with "E" reads "Extender  E".
    /// FocusMode None stops the button from taking keyboard focus, so arrows and Enter still reach
    /// this screen's _Input.
    /// </summary>
    static Button SmallButton(string text, string key, Action onPressed, bool primary = false)
    {
        var b = primary ? PrimaryButton(text + "  " + key, onPressed) : Button(text + "  " + key, onPressed);
        b.FocusMode = Control.FocusModeEnum.None;
        b.CustomMinimumSize = new Vector2(0, 30);
        b.AddThemeFontSizeOverride("font_size", 15);
        return b;
    }

    /// <summary>
    /// Creates buttons labelled 1 to 3 and stores them in into[0..2]. yy gives each handler its own
    /// copy of the loop value, so every button passes its own count to pick.
    /// </summary>
    static Control YearsRow(Button[] into, Action<int> pick)
    {
        var bs = HBox(6);
        bs.Alignment = BoxContainer.AlignmentMode.Center;
        bs.AddChild(Label("TEMPORADAS", 11, Palette.InkSoft,
            Fonts.Spaced(Fonts.MonoSemi, 1)));
        for (var y = 1; y <= 3; y++)
        {
            var yy = y;
            var b = new Button { Text = $"{y}" };
            b.CustomMinimumSize = new Vector2(34, 30);
            b.FocusMode = Control.FocusModeEnum.None;
            b.AddThemeFontOverride("font", Fonts.Display);
            b.AddThemeFontSizeOverride("font_size", 18);
            b.Pressed += () => pick(yy);
            into[y - 1] = b;
            bs.AddChild(b);
        }
        return bs;
    }

    /// <summary>
    /// Highlights the button at index years-1, so years = 2 lights the middle one. A value outside
    /// 1 to 3 leaves all three plain. The pressed state always uses the selected style.
    /// </summary>
    static void ShowYears(Button[] bs, int years)
    {
        for (var i = 0; i < 3; i++)
        {
            var on = i == years - 1;
            var box = on ? YearOn : YearOff;
            bs[i].AddThemeStyleboxOverride("normal", box);
            bs[i].AddThemeStyleboxOverride("hover", box);
            bs[i].AddThemeStyleboxOverride("pressed", YearOn);
            bs[i].AddThemeColorOverride("font_color", on ? OnInk : Ink);
            bs[i].AddThemeColorOverride("font_hover_color", on ? OnInk : Red);
        }
    }

    /// <summary>
    /// Redraws card i from the live league state rather than from k.M. A vacant role shows the
    /// vacancy text and offer count and disables both actions. A held role shows the tree, the
    /// contract chip and, only when the contract is expiring, the extension dial with its opinion.
    /// </summary>
    void UpdateCard(int i)
    {
        var role = (StaffRole)i;
        var k = _cards[i];
        var m = S.Holder(Me, role);
        // The comparison is null-safe, so vacant-to-vacant counts as unchanged and vacant-to-held
        // counts as changed.
        bool staffChanged = k.M?.Id != m?.Id;
        k.M = m;
        // The focus frame is drawn only while the card zone is active; in the market zone no card
        // looks focused.
        var focused = _d.Card == i && !_d.InMarket;
        k.Panel.AddThemeStyleboxOverride("panel", StaffUi.CardStyle(focused));
        if (m == null)
        {
            k.Slot.Clear();
            k.Name.Text = "VACANTE";
            k.NameLink.Enabled = k.SlotLink.Enabled = false;
            SetChip(k, "SIN CONTRATO", false);
            // Counts the user's market offers to staff of this same role; one offer gives "Tienes
            // 1 oferta en el mercado…", and none gives the hint to use Tab.
            var incoming = S.Gm(Me).Offers.Count(o => S.Get(o.StaffId)?.Role == role);
            k.VacantText.Text = incoming > 0 ? "Tienes " + incoming + (incoming == 1 ? " oferta" : " ofertas") + " en el mercado. Si nadie firma, al continuar llega el mejor libre por 1 temporada."
                : "Ofrece en el mercado (Tab). Si no, al continuar llega el mejor libre por 1 temporada.";
            k.Tree.Visible = k.Dial.Visible = false;
            k.Vacant.Visible = true;
            k.Confirm.Visible = false;
            k.Extend.Disabled = k.Fire.Disabled = true;
            return;
        }
        // The portrait is redrawn only when the holder changed and the art gate is open, so
        // ordinary refreshes don't reload it.
        if (staffChanged && _artIn) k.Slot.Show(C.League, m, C.UserTeam);
        k.Name.Text = m.LastName.ToUpperInvariant();
        k.NameLink.Enabled = k.SlotLink.Enabled = true;
        SetChip(k, StaffUi.ContractReceso(m), m.Expiring);
        k.Vacant.Visible = false;

        var expiring = m.Expiring;
        k.Tree.Visible = true;
        k.Tree.Set(m);
        k.Tree.SetFocused(focused);
        k.Tree.HintVisible = !expiring;
        k.Dial.Visible = expiring;
        k.Extend.Disabled = !m.Expiring;
        k.Extend.TooltipText = m.Expiring ? "" : "Su contrato no termina en este receso.";
        k.Fire.Disabled = false;
        if (expiring)
        {
            // Años pedidos + opinión.
            var years = _d.ExtendYears.GetValueOrDefault(m.Id, 2);
            ShowYears(k.Years, years);
            k.DialAsk.Text = "¿QUÉ OPINA " + m.LastName.ToUpperInvariant() + "?";
            var (history, f) = Ask(m, years, true);
            k.DialWord.Text = history.Ok ? history.Word.ToUpperInvariant() : "—";
            k.DialWord.AddThemeColorOverride("font_color", StaffUi.WordColor(history.Band));
            // The second argument is false while the screen is outside the tree, so the meter is
            // set without depending on a live frame loop.
            k.Meter.Set(history.Ok ? f : null, IsInsideTree());
            // Only a Caliente band counts as signing; anything lower is described as going to the
            // market.
            k.DialNote.Text = history.Band == TradeInterest.Caliente ? "Firma si extiendes." : "Así no firma: se iría al mercado.";
        }
        // Fire arms this id on its first press; while it matches, the card shows the warning and
        // the button asks for confirmation.
        var confirming = _d.ConfirmFire == m.Id;
        k.Confirm.Visible = confirming;
        if (confirming) k.ConfirmText.Text = "¿Despedir a " + m.LastName + "? Baja la moral del equipo. D o Enter confirma · Esc cancela.";
        k.Fire.Text = confirming ? "¿SEGURO?  D" : "DESPEDIR  D";
        k.Fire.AddThemeColorOverride("font_color", confirming ? Red : Ink);
    }

    /// <summary>
    /// With red set, the chip is a red box with card-coloured text, used for expiring contracts.
    /// Otherwise it is paper with ink text.
    /// </summary>
    static void SetChip(RCard k, string text, bool red)
    {
        k.ChipText.Text = text;
        k.ChipText.AddThemeColorOverride("font_color", red ? Palette.Card : Ink);
        k.Chip.AddThemeStyleboxOverride("panel", red
            ? ThemeFactory.BoxCached(Red, Red, 1, 3, 6, 0, 0)
            : ThemeFactory.BoxCached(Paper, Ink, 1, 3, 6, 0, 0));
    }

    /// <summary>
    /// Clamps the index, so Left on card 0 gives -1 and stays on 0. A pending fire is cancelled
    /// when the newly focused card holds someone else. The old card is redrawn only if focus
    /// actually moved, so its highlight is removed.
    /// </summary>
    void FocusCard(int card)
    {
        var old = _d.Card;
        _d.Card = Math.Clamp(card, 0, 3);
        // En otra casilla, el despido se desarma.
        if (_d.ConfirmFire is int fid && _cards[_d.Card].M?.Id != fid) _d.ConfirmFire = null;
        if (old != _d.Card && old >= 0 && old < 4) UpdateCard(old);
        UpdateCard(_d.Card);
    }

    /// <summary>
    /// Builds the tab row and the framed market table. Each tab button enters the market zone and
    /// selects its role without keeping the current row. All four role tables sit inside one scroll
    /// container, and SelectTab hides every table but one.
    /// </summary>
    Control BuildMarket()
    {
        var col = VBox(0);
        var phTabs = HBox(6);
        var phRow = StaffUi.Pad(phTabs, 10, 0, 0, 0);
        for (var i = 0; i < 4; i++)
        {
            var r = i;
            var b = new Button { FocusMode = Control.FocusModeEnum.None };
            b.CustomMinimumSize = new Vector2(0, 30);
            b.AddThemeFontOverride("font", Fonts.DisplayBold);
            b.AddThemeFontSizeOverride("font_size", 15);
            b.Pressed += () =>
            {
                SetZone(true);
                SelectTab((StaffRole)r, false);
            };
            _tabs[i] = b;
            phTabs.AddChild(b);
        }
        col.AddChild(phRow);
        _marketPanel = new PanelContainer().Expand(true, true);
        var marketBox = ThemeFactory.Box(Palette.Card, Ink, 2, 6, 0, 0, 4);
        // The square top-left corner matches the tab row built above the panel.
        marketBox.CornerRadiusTopLeft = 0;
        _marketPanel.AddThemeStyleboxOverride("panel", marketBox);
        var box = VBox(0);
        _marketPanel.AddChild(box);
        var mhead = new PanelContainer();
        mhead.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, null, 0, 0, 12, 5, 0));
        mhead.AddChild(HBox(8,
            Head("", ColPortrait), Head("TÉCNICO", 0, true), Head("PERSONALIDAD", ColPers), Head("PROVINCIA", ColProv), Head("ÁRBOL", ColTree)));
        box.AddChild(mhead);
        _scroll.Expand(true, true);
        // Una tabla por rol, y solo la de la pestaña activa se ve.
        var tablas = VBox(0);
        tablas.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        for (var i = 0; i < 4; i++)
        {
            _tables[i] = VBox(0);
            tablas.AddChild(_tables[i]);
        }
        _scroll.AddChild(tablas);
        box.AddChild(_scroll);
        col.AddChild(_marketPanel);
        return col;
    }

    /// <summary>
    /// Passing expand lets the name column take the leftover width, while the other columns keep
    /// the fixed widths above.
    /// </summary>
    static Label Head(string t, int w, bool expand = false)
    {
        var l = Label(t, 13, OnInk, Fonts.Spaced(Fonts.DisplayBold, 1));
        l.CustomMinimumSize = new Vector2(w, 0);
        if (expand) l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return l;
    }

    /// <summary>
    /// Reloads one role's market from StaffSystem.Step. The old ids are dropped from _rows first,
    /// so staff who left the market don't keep stale row entries. The role is then marked unbuilt
    /// and rebuilt in full at once.
    /// </summary>
    void BuildTable(StaffRole role)
    {
        foreach (var id in _market[(int)role].Select(m => m.Id))
            _rows.Remove(id);
        var fresh = StaffSystem.Step(C, Me).Market.Where(m => m.Role == role).ToList();
        _market[(int)role].Clear();
        _market[(int)role].AddRange(fresh);
        _built[(int)role] = false;
        _next[(int)role] = 0;
        BuildRows(role, int.MaxValue);
    }

    /// <summary>
    /// A 12-pixel body label that word-wraps and shows at most two lines; a soft label uses the
    /// lighter ink.
    /// </summary>
    static Label Small(string s, bool soft = false)
    {
        var l = Label(s, 12, soft ? InkSoft : Ink, Fonts.Body);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.MaxLinesVisible = 2;
        l.CustomMinimumSize = new Vector2(10, 0);
        return l;
    }

    /// <summary>
    /// The open tab is solid ink. Both styles drop the bottom border and round only the top, so the
    /// tab sits flush on the panel below.
    /// </summary>
    static StyleBoxFlat TabStyle(bool on)
    {
        var box = ThemeFactory.Box(on ? Ink : PaperDark, Ink, 2, 6, 14, 3, 0);
        box.BorderWidthBottom = 0;
        box.CornerRadiusBottomLeft = box.CornerRadiusBottomRight = 0;
        return box;
    }

    /// <summary>
    /// With build set, the role's portraits are requested and all its rows are built now, not over
    /// later frames. Tab labels show each market's current size. With keepRow, the selected row is
    /// kept only if it is still in this role's market; otherwise the first row is selected, or none
    /// if the market is empty.
    /// </summary>
    void SelectTab(StaffRole role, bool keepRow, bool build = true)
    {
        _d.Tab = role;
        if (build)
        {
            AskRole((int)role);
            BuildRows(role, int.MaxValue);
        }
        for (var i = 0; i < 4; i++)
        {
            var on = i == (int)role;
            _tabs[i].Text = $"{TabName((StaffRole)i)} ({_market[i].Count})";
            foreach (var name in new[] { "normal", "hover", "pressed" })
                _tabs[i].AddThemeStyleboxOverride(name, on ? TabOn : TabOff);
            _tabs[i].AddThemeColorOverride("font_color", on ? OnInk : Ink);
            _tabs[i].AddThemeColorOverride("font_hover_color", on ? OnInk : Red);
            _tables[i].Visible = on;
        }
        var m = _market[(int)role];
        if (!keepRow || _d.MarketStaffId is not int cur || !m.Any(x => x.Id == cur))
            _d.MarketStaffId = m.FirstOrDefault()?.Id;
        SelectRow(_d.MarketStaffId);
    }

    /// <summary>
    /// Any role other than the three named ones is labelled SCOUT.
    /// </summary>
    static string TabName(StaffRole r) => r switch
    {
        StaffRole.Director => "DIRECTOR",
        StaffRole.CoachPitcheo => "PITCHEO",
        StaffRole.CoachBateo => "BATEO",
        _ => "SCOUT"
    };

    /// <summary>
    /// Moving to a coach who already has a pending offer loads that offer's season count into the
    /// year buttons, so changing the offer starts from what was sent. Each row's style box is
    /// fetched and edited in place, which assumes every row panel owns its own StyleBoxFlat; a
    /// shared box would recolour all rows at once.
    /// </summary>
    void SelectRow(int? id)
    {
        var offers = S.Gm(Me).Offers;
        if (id != _d.MarketStaffId && offers.FirstOrDefault(x => x.StaffId == id) is { } prev)
            _d.OfferYears = prev.Years;
        _d.MarketStaffId = id;
        foreach (var (sid, (panel, who, i)) in _rows)
        {
            var box = (StyleBoxFlat)panel.GetThemeStylebox("panel");
            var on = sid == id;
            // The selected row is highlighted with a 4-pixel red left border. Other rows alternate
            // by index: odd rows use RowAlt and even rows the card colour.
            box.BgColor = on ? Highlight : i % 2 == 1 ? RowAlt : Palette.Card;
            box.BorderColor = Red;
            box.BorderWidthLeft = on ? 4 : 0;
            var m = S.Get(sid);
            var own = offers.FirstOrDefault(x => x.StaffId == sid);
            // The origin column shows, in this order: TU OFERTA when the user has an offer; the
            // maestro's team if that team still exists; the team the coach left if it exists;
            // otherwise Libre.
            who.Text = own != null ? "TU OFERTA"
                : m?.MaestroWithTeamId is int mt && C.League.Teams.Any(t => t.Id == mt) ? "Maestro con " + C.League.Team(mt).Province
                : m?.LeftTeamId is int lt && C.League.Teams.Any(t => t.Id == lt) ? "Viene de " + C.League.Team(lt).Province : "Libre";
            who.AddThemeColorOverride("font_color", own != null ? Red : InkSoft);
            // Scrolling is skipped outside the tree, where the row has no layout yet.
            if (on && IsInsideTree()) _scroll.EnsureControlVisible(panel);
        }
        UpdateOffer();
    }

    Control BuildOffer()
    {
        var col = VBox(4);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        _offerAsk = Label("", 12, InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1),
            HorizontalAlignment.Center);
        _offerMeter = new TradeMeter(170, 96);
        _offerWord = Label("", 26, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
        _offerWho = Label("", 11, Palette.Ink, Fonts.Spaced(Fonts.MonoSemi, 1),
            HorizontalAlignment.Center);
        _offerQuote = Label("", 13, InkSoft, Fonts.Body, HorizontalAlignment.Center);
        _offerQuote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _offerQuote.CustomMinimumSize = new Vector2(240, 54);
        _offerQuote.VerticalAlignment = VerticalAlignment.Top;
        col.AddChild(_offerAsk);
        col.AddChild(_offerMeter);
        col.AddChild(_offerWord);
        col.AddChild(_offerWho);
        col.AddChild(_offerQuote);
        col.AddChild(YearsRow(_offerYears, y =>
        {
            _d.OfferYears = y;
            SetZone(true);
            UpdateOffer();
        }));
        _offerSend = SmallButton("Enviar oferta", "ENTER", SendOffer, primary: true);
        _offerSend.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        col.AddChild(_offerSend);
        _offerPanel = StaffUi.Panel(col, 14, 12);
        _offerPanel.CustomMinimumSize = new Vector2(290, 0);
        return _offerPanel;
    }

    /// <summary>
    /// The preview needs a selected coach who is Free; otherwise it shows the hint and disables
    /// sending. An opinion that isn't Ok shows its error in red. An Ok opinion shows the word, a
    /// quote and the meter, and resets the quote colour to soft ink so an earlier error's red
    /// doesn't remain.
    /// </summary>
    void UpdateOffer()
    {
        ShowYears(_offerYears, _d.OfferYears);
        var m = _d.MarketStaffId is int id ? S.Get(id) : null;
        if (m == null || !m.Free)
        {
            _offerAsk.Text = "¿QUÉ OPINA?";
            _offerWord.Text = "";
            _offerWho.Text = "";
            _offerQuote.Text = "Escoge un técnico del mercado (Tab).";
            _offerMeter.Set(null, IsInsideTree());
            _offerSend.Disabled = true;
            return;
        }
        _offerAsk.Text = "¿QUÉ OPINA " + m.LastName.ToUpperInvariant() + "?";
        var (r, f) = Ask(m, _d.OfferYears, false);
        var hasOffer = S.Gm(Me).Offers.Any(o => o.StaffId == m.Id);
        // The same button sends a new offer or replaces an existing one, and its label shows
        // which.
        _offerSend.Text = (hasOffer ? "Cambiar oferta  ENTER" : "Enviar oferta  ENTER").ToUpperInvariant();
        if (!r.Ok)
        {
            _offerWord.Text = "";
            _offerWho.Text = "";
            _offerQuote.Text = r.Error ?? "";
            _offerQuote.AddThemeColorOverride("font_color", Red);
            _offerMeter.Set(null, IsInsideTree());
            _offerSend.Disabled = true;
            return;
        }
        _offerWord.Text = r.Word.ToUpperInvariant();
        _offerWord.AddThemeColorOverride("font_color", StaffUi.WordColor(r.Band));
        _offerWho.Text = m.LastName.ToUpperInvariant();
        _offerQuote.Text = "«" + Quote(m, r.Band, _d.OfferYears, false) + "»";
        _offerQuote.AddThemeColorOverride("font_color", InkSoft);
        _offerMeter.Set(f, IsInsideTree());
        // Sending needs at least the Interesado band. Below that the quote is shown, but the button
        // stays disabled.
        _offerSend.Disabled = r.Band < TradeInterest.Interesado;
    }

    /// <summary>
    /// Builds the coach's spoken reply. A coach fired by this team always refuses, whatever the
    /// band. same compares the coach's home province with the team abbreviation; zone is false when
    /// the home province is unknown. For a non-extension Interesado at 2 seasons from another zone,
    /// the reply is "&lt;team province&gt; me queda lejos de &lt;home province&gt;. Con más
    /// temporadas, lo hablamos."
    /// </summary>
    string Quote(StaffMember m, TradeInterest band, int years, bool extension)
    {
        var me = C.League.Team(Me);
        if (m.FiredBy == Me) return "Me despidieron aquí. Este receso, no.";
        var home = StaffUi.Home(m);
        var same = m.HomeProvince == me.Abbr;
        var zone = home != null && home.Zone == me.Zone;
        var len = years == 1 ? "una temporada" : $"{years} temporadas";
        // Capitalizes only the first character: "una temporada" becomes "Una temporada", while "2
        // temporadas" is unchanged because it starts with a digit.
        var big = char.ToUpperInvariant(len[0]) + len[1..];
        return band switch
        {
            TradeInterest.Caliente => extension
                ? big + " más. Me quedo."
                : same
                    ? "En casa y con " + len + ": acepto."
                    : big + ". Así sí me mudo.",
            TradeInterest.Interesado => extension
                ? years < 3 ? "Así no firmo: quiero algo más largo." : "No me convence. Así, me voy al mercado."
                : !zone && home != null
                    ? me.Province + " me queda lejos de " + home.Province + "."
                        + (years < 3 ? " Con más temporadas, lo hablamos." : " Lo pienso.")
                    : years < 3 ? "Con más temporadas, lo hablamos." : "Lo pienso hasta el cierre del receso.",
            _ => extension ? "No. Me voy al mercado."
                : !zone ? me.Province + " me queda muy lejos." : "Ahora mismo no me interesa."
        };
    }

    // Las ofertas que el GM tiene en el mercado, a la vista.
    void UpdateOffers()
    {
        // Rebuilds the whole list each time. Offers whose staff id no longer resolves are skipped,
        // but they are still counted in the header.
        var offers = S.Gm(Me).Offers;
        _offersHead.Text = $"TUS OFERTAS ({offers.Count})";
        _offersList.ClearChildren();
        foreach (var o in offers)
        {
            var s = S.Get(o.StaffId);
            if (s == null) continue;
            var col = VBox(1);
            var who = Label(s.FullName, 15, Palette.Ink, Fonts.BodyBold, HorizontalAlignment.Left);
            who.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            who.ClipText = true;
            who.CustomMinimumSize = new Vector2(10, 0);
            col.AddChild(new CardLink(who, CardRef.Staff(s.Id)));
            var role = UiKit.Mono($"{StaffPerks.RoleName(s.Role)} · {o.Years} {(o.Years == 1 ? "temporada" : "temporadas")}", 11);
            role.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            role.CustomMinimumSize = new Vector2(10, 0);
            col.AddChild(role);
            // Uses the cached opinion, so each listed offer shows the same word as the preview
            // panel for that coach and season count.
            var (rr, _) = Ask(s, o.Years, false);
            var opinion = Label(rr.Ok ? rr.Word.ToUpperInvariant() : "—", 16,
                StaffUi.WordColor(rr.Band), Fonts.Display, HorizontalAlignment.Left);
            // id is copied before the closure, so each Retirar link withdraws its own offer.
            var id = s.Id;
            var cancel = new LinkButton { Text = "Retirar", FocusMode = Control.FocusModeEnum.None };
            cancel.Underline = LinkButton.UnderlineMode.OnHover;
            cancel.AddThemeFontOverride("font", Fonts.MonoSemi);
            cancel.AddThemeFontSizeOverride("font_size", 11);
            cancel.AddThemeColorOverride("font_color", Red);
            cancel.Pressed += () => Withdraw(id);
            col.AddChild(HBox(8, opinion, Spacer(true, false), cancel));
            _offersList.AddChild(StaffUi.Pad(col, 0, 6, 0, 6));
            _offersList.AddChild(
                new ColorRect { Color = new Color(Palette.Ink, 0.16f), CustomMinimumSize = new Vector2(0, 1.5f) });
        }
    }

    /// <summary>
    /// Returns null on success, or the reason the purchase can't happen. Expiring holders are
    /// blocked first, then StaffSystem.CannotBuy's reason. The tier for the message is read before
    /// the purchase: a holder at tier 2 reports P3.
    /// </summary>
    string BuyNode(StaffMember m, StaffNodeId node)
    {
        if (m.Expiring) return "Extiende su contrato antes de comprar.";
        var reason = StaffSystem.CannotBuy(C, Me, m.Id, node);
        if (reason != null) return reason;
        var tier = m.Tier + 1;
        var done = Act.BuyNode(C, m.Id, node);
        if (!done.Ok) return done.Error ?? "No se pudo.";
        Done($"{m.LastName}: {StaffTree.Def(node).Name} comprado (P{tier}).");
        _points.Text = S.Gm(Me).Points.ToString();
        UpdateCard((int)m.Role);
        return null;
    }

    /// <summary>
    /// If the tree is already open it only switches to this role's tab; otherwise it opens it from
    /// the newly focused card.
    /// </summary>
    public void OpenTreeFor(StaffRole role)
    {
        SetZone(false);
        FocusCard((int)role);
        if (_tree.IsOpen) _tree.Open((int)role);
        else OpenTree();
    }

    /// <summary>
    /// A vacant card has no tree to open. Any pending fire is cancelled first, and the tree opens
    /// at the focused card's index with that card's screen rectangle.
    /// </summary>
    void OpenTree()
    {
        var k = _cards[_d.Card];
        if (k.M == null) return;
        _d.ConfirmFire = null;
        _tree.Open(_d.Card, k.Panel.GetGlobalRect());
    }

    /// <summary>
    /// Sends the season count shown on the dial, with the same default of 2. A failure is reported
    /// and the game is saved anyway. A failure also rebuilds that role's market table, while a
    /// success only refreshes cards and offers.
    /// </summary>
    void Extend()
    {
        var k = _cards[_d.Card];
        var m = k.M;
        if (m == null || !m.Expiring)
        {
            if (k.M != null) Say("Su contrato no termina en este receso.", false);
            return;
        }
        var years = _d.ExtendYears.GetValueOrDefault(m.Id, 2);
        var done = Act.Extend(C, m.Id, years);
        if (done.Ok) Done($"{m.LastName} renueva por {years} {(years == 1 ? "temporada" : "temporadas")}.");
        else
        {
            Say(done.Error ?? "", false);
            GameState.Save();
        }
        UpdateAll(!done.Ok, m.Role);
    }

    /// <summary>
    /// Works in two steps: the first call for a holder only arms the confirmation, and a second
    /// call on the same holder fires. Success saves, reports in red and rebuilds that role's market
    /// table, where the fired coach now appears.
    /// </summary>
    void Fire()
    {
        var m = _cards[_d.Card].M;
        if (m == null) return;
        if (_d.ConfirmFire != m.Id) { _d.ConfirmFire = m.Id; UpdateCard(_d.Card); return; }
        _d.ConfirmFire = null;
        var done = Act.Fire(C, m.Id);
        if (!done.Ok) { Say(done.Error ?? "", false); UpdateCard(_d.Card); return; }
        Done($"{m.FullName} despedido: se va al mercado. La moral del equipo baja.", true);
        UpdateAll(true, m.Role);
    }

    /// <summary>
    /// Does nothing without a selected coach who still exists. The status line includes the word
    /// returned by MakeOffer.
    /// </summary>
    void SendOffer()
    {
        if (_d.MarketStaffId is not int id || S.Get(id) is not { } m) return;
        var done = Act.MakeOffer(C, id, _d.OfferYears);
        if (!done.Ok) { Say(done.Error ?? "", false); return; }
        Done($"Oferta a {m.FullName}: {_d.OfferYears} {(_d.OfferYears == 1 ? "temporada" : "temporadas")} · {done.Word}.");
        UpdateAll(false);
    }

    /// <summary>
    /// Returns early when the user has no offer to that id, so Delete on a row without an offer
    /// does nothing.
    /// </summary>
    void Withdraw(int id)
    {
        if (S.Gm(Me).Offers.All(o => o.StaffId != id)) return;
        var done = Act.WithdrawOffer(C, id);
        if (!done.Ok) { Say(done.Error ?? "", false); return; }
        Done("Oferta a " + S.Get(id)?.FullName + " retirada.");
        UpdateAll(false);
    }

    /// <summary>
    /// Saves before showing the message. red flips the status colour, so a successful firing is
    /// reported in red.
    /// </summary>
    void Done(string text, bool red = false) { GameState.Save(); Say(text, !red); }

    void Say(string text, bool ok)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", ok ? Green : Red);
    }

    /// <summary>
    /// Clears the opinion cache first, because the action just taken changes the answers. A
    /// role-specific rebuild reloads only that table; otherwise all four are reloaded. Processing
    /// is turned back on if any table is still unbuilt, and the tab is reselected with its row kept
    /// if that coach is still listed.
    /// </summary>
    void UpdateAll(bool rebuildMarket, StaffRole? role = null)
    {
        _ask.Clear();
        _points.Text = S.Gm(Me).Points.ToString();
        if (rebuildMarket)
        {
            if (role is { } r) BuildTable(r);
            else for (var i = 0; i < 4; i++) BuildTable((StaffRole)i);
            SetProcess(_built.Contains(false));
            SelectTab(_d.Tab, true);
        }
        for (var i = 0; i < 4; i++) UpdateCard(i);
        SelectRow(_d.MarketStaffId);
        UpdateOffers();
    }

    static StyleBoxFlat MarketStyle(bool on)
    {
        var box = ThemeFactory.Box(Palette.Card, on ? Red : Ink, on ? 3 : 2, 6, 0, 0, 4);
        box.CornerRadiusTopLeft = 0;
        return box;
    }

    /// <summary>
    /// Entering the market cancels a pending fire. All four cards are redrawn because their focus
    /// frame depends on the zone.
    /// </summary>
    void SetZone(bool market)
    {
        _d.InMarket = market;
        if (market) _d.ConfirmFire = null;
        _marketPanel.AddThemeStyleboxOverride("panel", market ? MarketOn : MarketOff);
        for (var i = 0; i < 4; i++) UpdateCard(i);
    }

    /// <summary>
    /// Only key presses are handled, and only while the screen is visible, no text field has focus
    /// and no embedded window is open. The open tree gets keys first. Tab, Escape and 1 to 3 are
    /// shared by both zones; other keys go to CardKey or MarketKey, which mark the event handled
    /// themselves.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } k || !IsVisibleInTree()) return;
        var vp = GetViewport();
        if (vp.GuiGetFocusOwner() is LineEdit or TextEdit) return;
        if (vp.GetEmbeddedSubwindows().Count > 0) return;
        // El árbol va por delante de la base: Esc cierra y no vuelve a Inicio.
        if (_tree.IsOpen) { if (_tree.HandleKey(k)) vp.SetInputAsHandled(); return; }
        if (k.Keycode == Key.C && !k.Echo && FillsSimBar) { Continue(); vp.SetInputAsHandled(); return; }
        switch (k.Keycode)
        {
            case Key.Tab when !k.Echo: SetZone(!_d.InMarket); break;
            // Escape first cancels a pending fire, then leaves the market. Only when neither
            // applies does it return without handling the event, so Escape can reach other
            // handlers.
            case Key.Escape when !k.Echo:
                if (_d.ConfirmFire != null) { _d.ConfirmFire = null; UpdateCard(_d.Card); break; }
                if (_d.InMarket) { SetZone(false); break; }
                return;
            case Key.Key1 or Key.Key2 or Key.Key3 or Key.Kp1 or Key.Kp2 or Key.Kp3 when !k.Echo:
            {
                // Top-row and keypad digits both map to 1 to 3. In the market they set the offer
                // length; on cards they set the extension length only for an expiring holder.
                int y = k.Keycode is Key.Key1 or Key.Kp1 ? 1 : k.Keycode is Key.Key2 or Key.Kp2 ? 2 : 3;
                if (_d.InMarket) { _d.OfferYears = y; UpdateOffer(); break; }
                if (_cards[_d.Card].M is { Expiring: true } m) { _d.ExtendYears[m.Id] = y; UpdateCard(_d.Card); }
                break;
            }
            default:
                if (_d.InMarket) MarketKey(k); else CardKey(k);
                return;
        }
        vp.SetInputAsHandled();
    }

    /// <summary>
    /// Repeats from a held key are ignored for one-shot actions (A, E, D, Enter, F), while Left and
    /// Right repeat to move between cards. Unlisted keys return without marking the event handled.
    /// </summary>
    void CardKey(InputEventKey k)
    {
        var vp = GetViewport();
        switch (k.Keycode)
        {
            case Key.A: if (k.Echo) return; OpenTree(); break;
            case Key.Left: FocusCard(_d.Card - 1); break;
            case Key.Right: FocusCard(_d.Card + 1); break;
            case Key.E: if (k.Echo) return; Extend(); break;
            case Key.D: if (k.Echo) return; Fire(); break;
            // Enter confirms a pending fire first; otherwise it extends an expiring holder, and on
            // any other card it does nothing.
            case Key.Enter or Key.KpEnter:
                if (k.Echo) return;
                if (_d.ConfirmFire != null) Fire();
                else if (_cards[_d.Card].M is { Expiring: true }) Extend();
                break;
            case Key.F: if (k.Echo) return; if (_cards[_d.Card].M is { } vm) CardOpen.Staff(vm.Id); break;
            default: return;
        }
        vp.SetInputAsHandled();
    }

    /// <summary>
    /// Up and Down step through the current tab's market. FindIndex gives -1 when the selection
    /// isn't in the list, and Math.Max turns that into 0, so Down then selects the second row. Left
    /// and Right cycle tabs: from role 0, (0 + 3) % 4 gives 3.
    /// </summary>
    void MarketKey(InputEventKey k)
    {
        var vp = GetViewport();
        var market = _market[(int)_d.Tab];
        switch (k.Keycode)
        {
            case Key.F: if (k.Echo || _d.MarketStaffId is not int fid) return; CardOpen.Staff(fid); break;
            case Key.Up or Key.Down:
                {
                    if (market.Count <= 0) return;
                    var at = Math.Max(0, market.FindIndex(m => m.Id == _d.MarketStaffId));
                    at = Math.Clamp(at + (k.Keycode == Key.Down ? 1 : -1), 0, market.Count - 1);
                    SelectRow(market[at].Id);
                    break;
                }
            case Key.Left: SelectTab((StaffRole)(((int)_d.Tab + 3) % 4), false); break;
            case Key.Right: SelectTab((StaffRole)(((int)_d.Tab + 1) % 4), false); break;
            case Key.Enter or Key.KpEnter: if (k.Echo) return; SendOffer(); break;
            case Key.Delete:
            case Key.Backspace:
                if (k.Echo || _d.MarketStaffId is not int id) return;
                Withdraw(id);
                break;
            default: return;
        }
        vp.SetInputAsHandled();
    }

    /// <summary>
    /// During the off-season the bar also gets a button back to the awards screen; in every phase
    /// it gets the note about best offers and the Continue button.
    /// </summary>
    public void FillSimBar(HBoxContainer bar)
    {
        if (C.State.Phase == SeasonPhase.Offseason)
            bar.AddChild(Button("‹ Premios de la temporada", () => SeasonAwardsScreen.OpenReceso(_shell)));
        bar.AddChild(Spacer(true, false));
        bar.AddChild(Mono("Al continuar, cada técnico firma su mejor oferta.", 13));
        bar.AddChild(PrimaryButton("Continuar  C", Continue));
    }

    /// <summary>
    /// Marks this key as passed and clears _active before handing control to the shell. This makes
    /// FillsSimBar false and makes OpenStep refuse this season's step from then on.
    /// </summary>
    void Continue()
    {
        _passed = StepKey(C);
        _active = null;
        _shell.ContinueReceso();
    }

    /// <summary>
    /// A role still needs attention when it is vacant or its holder's contract expires in this
    /// step.
    /// </summary>
    bool RolePending(StaffRole r)
    {
        var m = S.Holder(Me, r);
        return m == null || m.Expiring;
    }

    Career CurrentCareer() => _shell.Career;

    void FocusOnCard(int r)
    {
        SetZone(false);
        FocusCard(r);
    }

    // Recorre la pantalla de staff en temporada y en el receso, y deja capturas en PNG y tiempos de cuadro.
    public static async Task Qa(Shell shell, string dir)
    {
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var tree = shell.GetTree();
        var worstAnim = 0.0;
        StaffProf.On = true;
        var c = shell.Career;
        var me = c.State.UserTeamId;

        // F waits n process frames, and Sec waits on a one-shot SceneTree timer.
        async Task F(int n = 1) { for (var i = 0; i < n; i++) await shell.ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
        async Task Sec(double s) => await shell.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        void Shot(string name)
        {
            var img = shell.GetViewport().GetTexture().GetImage();
            var w = img.GetWidth();
            // Wide captures are scaled to 1440 pixels keeping the aspect ratio: a 2560×1440 frame
            // becomes 1440×810.
            if (w > 1440) img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / w), Image.Interpolation.Lanczos);
            var path = dir.TrimEnd('/', '\\') + "/" + name;
            img.SavePng(path);
            GD.Print("qa-staff: " + path);
        }
        // The press is followed by one frame, and the release by two, so handlers that run in
        // _Input and in _Process both see the key before the next step.
        async Task Tap(Key k, bool shift = false)
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true, ShiftPressed = shift });
            await F();
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false, ShiftPressed = shift });
            await F(2);
        }
        // Reloj delante, para las animaciones: el peor cuadro de la ráfaga.
        async Task<double> KeyF(string what, double seconds)
        {
            var worst = 0.0;
            var t0 = Stopwatch.GetTimestamp();
            var prev = t0;
            var i = 0;
            while (Stopwatch.GetElapsedTime(t0).TotalSeconds < seconds)
            {
                await F();
                var now = Stopwatch.GetTimestamp();
                var ms = Stopwatch.GetElapsedTime(prev, now).TotalMilliseconds;
                if (ms > 20) GD.Print($"qa-staff:   {what} cuadro {i}: {ms:0.0} ms");
                worst = Math.Max(worst, ms);
                prev = now;
                i++;
            }
            GD.Print($"qa-staff: {what}: peor cuadro {worst:0.0} ms ({i} cuadros)");
            return worst;
        }
        // Times open() itself as the build cost, then the next 90 frames one by one, and prints
        // both.
        async Task Frames(string what, Action open)
        {
            var t0 = Stopwatch.GetTimestamp();
            open();
            var build = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            var worst = 0.0;
            var prev = Stopwatch.GetTimestamp();
            for (var i = 0; i < 90; i++)
            {
                await F();
                var now = Stopwatch.GetTimestamp();
                var ms = Stopwatch.GetElapsedTime(prev, now).TotalMilliseconds;
                if (ms > 20) GD.Print($"qa-staff:   cuadro {i}: {ms:0.0} ms");
                worst = Math.Max(worst, ms);
                prev = now;
            }
            GD.Print($"qa-staff: abrir {what}: construir {build:0.0} ms · peor cuadro siguiente {worst:0.0} ms (90 cuadros)");
        }
        // Sends press and release in the same frame. The Tap-based waits don't apply, so
        // measurement starts right after the key.
        static void Press(Key k)
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
        }
        static void QaTreeState(string what)
        {
            var last = StaffTreeView.Last;
            if (last == null)
            {
                GD.Print("qa-staff: árbol " + what + ": sin vista");
                return;
            }
            var f = last.Canvas.Focus;
            var focus = f >= 0 ? $"{last.Canvas.S[f].Id} (P{last.Canvas.S[f].Tier}, {last.Canvas.S[f].St})" : "—";
            GD.Print($"qa-staff: árbol {what}: abierto {last.IsOpen} · pestaña {(StaffRole)Math.Max(0, last.Tab)} · foco {focus} · mensaje «{last.FootMsg}»");
        }

        await Sec(2);
        // In these in-season phases the regular staff screen is opened four times, alternating
        // with Inicio, and the tree is opened with A, sent Enter, and closed with Escape.
        if (c.State.Phase is SeasonPhase.Regular or SeasonPhase.Playoffs or SeasonPhase.Preseason or SeasonPhase.Draft)
        {
            await Frames("Staff (temporada)", () => shell.Navigate("Staff"));
            await Sec(1);
            for (var r = 2; r <= 4; r++)
            {
                await Frames("Inicio", () => shell.Navigate("Inicio"));
                await Sec(0.5);
                await Frames($"Staff (temporada, vez {r})", () => shell.Navigate("Staff"));
                await Sec(1);
            }
            Shot("staff_1_temporada.png");
            await Frames("árbol (temporada)", () => Press(Key.A));
            await Sec(0.4);
            QaTreeState("temporada");
            Shot("arbol_1_temporada.png");
            await Tap(Key.Enter);
            await Tap(Key.Escape);
            await Sec(0.4);
            QaTreeState("temporada tras Esc");
        }
        // At most four phase advances are made to reach the off-season; the branch depends on the
        // current phase.
        for (var i = 0; i < 4 && c.State.Phase != SeasonPhase.Offseason; i++)
        {
            if (c.State.Phase == SeasonPhase.Preseason) c.StartSeason();
            else if (c.State.Phase == SeasonPhase.Draft) { c.DraftSimRest(); c.FinishDraft(); }
            else c.SimToPhaseEnd(false);
        }
        var league = c.League.Staff;
        // El receso necesita un contrato que venza.
        if (!league.Of(me).Any(m => m.Expiring))
        {
            var forced = league.Holder(me, StaffRole.CoachPitcheo);
            if (forced != null)
            {
                forced.ContractSeasons = 0;
                GD.Print("qa-staff: contrato de " + forced.FullName + " forzado a vencer (solo QA)");
            }
        }
        // Throws if no contract expires. The block above makes sure one does, provided the
        // pitching-coach slot is filled.
        var exp = league.Of(me).First(m => m.Expiring);
        // Picks the first market coach of the expiring role, together with the fewest seasons that
        // reach at least Interesado; y = 0 means nobody qualifies.
        var offer = StaffSystem.Step(c, me).Market.Where(m => m.Role == exp.Role)
            .Select(m => (m, y: Enumerable.Range(1, 3).FirstOrDefault(
                y => StaffSystem.Opinion(c, me, m.Id, y).Band >= TradeInterest.Interesado)))
            .FirstOrDefault(x => x.y > 0);
        if (offer.m != null)
        {
            var r = StaffActions.Current.MakeOffer(c, offer.m.Id, offer.y);
            GD.Print($"qa-staff: oferta a {offer.m.FullName} ({offer.y}) → {r.Word} {r.Error}");
        }
        // Prepares the UI state before entering the step, so it opens on the expiring role's card
        // in the card zone with the tree closed and the offered coach selected.
        var d = StaffActions.Draft(c);
        d.Placed = true;
        d.Card = (int)exp.Role;
        d.Tab = exp.Role;
        d.InMarket = false;
        d.TreeOpen = false;
        d.MarketStaffId = offer.m?.Id;
        // If OpenStep refuses, for example because the step isn't open, the staff screen is opened
        // directly.
        await Frames("paso del receso", () => { if (!OpenStep(shell)) shell.Navigate("Staff"); });
        await Sec(2.5);
        for (var r = 2; r <= 4; r++)
        {
            await Frames("Inicio", () => shell.Navigate("Inicio"));
            await Sec(0.5);
            await Frames($"paso del receso (vez {r})", () => shell.Navigate("Staff"));
            await Sec(1);
            await Frames("solo el marco del Shell (UpdateChrome)", () => shell.UpdateChrome());
            await Sec(0.3);
        }
        Shot("staff_2_receso.png");
        // Tab moves to the market, Down moves the row and 3 sets three seasons. Back in the card
        // zone, four Lefts reach card 0, and D arms the fire confirmation that Escape then
        // cancels.
        await Tap(Key.Tab);
        await Tap(Key.Down);
        await Tap(Key.Key3);
        await Sec(0.8);
        Shot("staff_3_mercado.png");
        GD.Print($"qa-staff: mercado {d.InMarket} · rol {d.Tab} · fila {d.MarketStaffId} · {d.OfferYears} temporadas");
        await Tap(Key.Tab);
        for (var i = 0; i < 4; i++) await Tap(Key.Left);
        await Tap(Key.Down);
        await Tap(Key.D);
        await Sec(0.4);
        Shot("staff_4_despedir.png");
        GD.Print($"qa-staff: confirmación de despido {d.ConfirmFire}");
        await Tap(Key.Escape);
        // Points are raised to at least 20 so purchases can run: 7 becomes 20, and 35 stays 35.
        league.Gm(me).Points = Math.Max(league.Gm(me).Points, 20);
        GD.Print($"qa-staff: puntos del GM forzados a {league.Gm(me).Points} (solo QA)");
        // Prefers the lowest-tier non-expiring holder at tier 3 or below, and otherwise any
        // non-expiring holder. First throws if every holder is expiring.
        var buyer = league.Of(me).Where(m => !m.Expiring && m.Tier <= 3).OrderBy(m => m.Tier).FirstOrDefault()
            ?? league.Of(me).First(m => !m.Expiring);
        // Moves card focus with arrow taps until it reaches the target index.
        async Task Card(int card)
        {
            while (d.Card < card) await Tap(Key.Right);
            while (d.Card > card) await Tap(Key.Left);
        }
        await Card((int)buyer.Role);
        await Frames("árbol (receso)", () => Press(Key.A));
        await Sec(0.4);
        QaTreeState("receso");
        Shot("arbol_2_receso.png");
        // QaSlow is set to 6 while a purchase animation is timed and put back to 1 afterwards.
        StaffTreeCanvas.QaSlow = 6;
        Press(Key.Enter);
        worstAnim = Math.Max(worstAnim, await KeyF("compra (×6)", 1.0));
        Shot("arbol_3_compra.png");
        worstAnim = Math.Max(worstAnim, await KeyF("compra (×6), resto", 1.2));
        StaffTreeCanvas.QaSlow = 1;
        QaTreeState("tras comprar");
        // Buys with Down and Enter until the buyer reaches tier 3, with at most six tries.
        for (var i = 0; i < 6 && buyer.Tier < 3; i++)
        {
            await Tap(Key.Down);
            Press(Key.Enter);
            worstAnim = Math.Max(worstAnim, await KeyF($"compra P{buyer.Tier + 1}", 0.7));
        }
        await Tap(Key.Down);
        QaTreeState("P4");
        StaffTreeCanvas.QaSlow = 6;
        Press(Key.Enter);
        worstAnim = Math.Max(worstAnim, await KeyF("★ pulso (×6)", 2.05));
        Shot("arbol_4_pulso.png");
        worstAnim = Math.Max(worstAnim, await KeyF("★ pulso (×6), resto", 1.6));
        StaffTreeCanvas.QaSlow = 1;
        await Tap(Key.Up);
        var view = StaffTreeView.Last;
        // Moves to the other side of the tree based on the focused node's lane: Right from lane 0,
        // Left otherwise.
        await Tap(view.Canvas.S[view.Canvas.Focus].Lane == 0 ? Key.Right : Key.Left);
        await Sec(0.3);
        QaTreeState("lado cerrado");
        Shot("arbol_5_cerrado.png");
        // Four taps on Q, then one screenshot per tree tab, with E between tabs.
        for (var i = 0; i < 4; i++) await Tap(Key.Q);
        for (var i = 0; i < 4; i++)
        {
            await Sec(0.35);
            QaTreeState($"pestaña {i}");
            Shot($"arbol_tab_{i}.png");
            await Tap(Key.E);
        }
        await Tap(Key.Escape);
        await Sec(0.4);
        QaTreeState("tras Esc");
        // Picks the highest-tier non-expiring holder other than the buyer, and falls back to the
        // buyer.
        var maestro = league.Of(me).Where(m => !m.Expiring && m.Id != buyer.Id).OrderByDescending(m => m.Tier).FirstOrDefault() ?? buyer;
        // Las compras del maestro van por el Core, no por el teclado.
        for (var i = 0; i < 12 && maestro.Tier < 9; i++)
        {
            // Alternates left and right nodes, for up to 12 purchases or until tier 9, and stops
            // at the first refusal.
            var node = StaffTree.Next(maestro, i % 2 == 0 ? StaffSide.Left : StaffSide.Right);
            var b = StaffSystem.BuyNode(c, me, maestro.Id, node);
            if (!b.Ok) { GD.Print($"qa-staff: no compra {node}: {b.Error}"); break; }
        }
        league.Gm(me).Points = Math.Max(league.Gm(me).Points, 4);
        GD.Print($"qa-staff: {maestro.FullName} llevado a P{maestro.Tier} por el Core (solo QA)");
        // Refresh redraws the screen after purchases made through the Core, then the maestro's
        // card is focused and its tree opened for the last purchase.
        shell.Refresh();
        await Sec(0.5);
        await Card((int)maestro.Role);
        await Tap(Key.A);
        await Sec(0.4);
        QaTreeState("P10");
        Press(Key.Enter);
        worstAnim = Math.Max(worstAnim, await KeyF("árbol completo", 1.25));
        QaTreeState("completo");
        Shot("arbol_6_completo.png");
        worstAnim = Math.Max(worstAnim, await KeyF("árbol completo, resto", 0.6));
        GD.Print($"qa-staff: animaciones del árbol: peor cuadro {worstAnim:0.0} ms");
        await Tap(Key.Escape);
        await Sec(0.4);
        GD.Print($"qa-staff: puntos {league.Gm(me).Points} · nodos {string.Join(", ", league.Of(me).Select(m => $"{m.LastName} P{m.Tier} [{string.Join(" ", m.Path)}]"))}");

        // Ends by pressing C to run Continue and prints the phase and each holder's remaining
        // contract seasons.
        await Tap(Key.C);
        await Sec(0.5);
        GD.Print($"qa-staff: tras Continuar · fase {shell.Career.State.Phase} · staff {string.Join(", ", league.Of(me).Select(m => $"{StaffPerks.RoleName(m.Role)} {m.LastName} ({m.ContractSeasons})"))}");
    }
}
