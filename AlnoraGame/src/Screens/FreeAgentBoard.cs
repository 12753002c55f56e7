using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Agentes libres: el tablero del mercado de fichajes de la pestaña de Nómina. Una fila por
/// jugador libre con lo que se sabe de él y lo que pide; ↑↓ elige, Enter (o clic) abre su
/// ficha, donde se firma. ←→ (o clic en la columna) ordena, I invierte, 1–5 giran los
/// filtros (Mayús. hacia atrás) y 0 los quita.
/// </summary>
public partial class FreeAgentBoard : VBoxContainer
{
    /// <summary>Las columnas que ordenan, en el orden de ←→.</summary>
    static readonly string[] SortNames = ["Jugador", "Pos", "Edad", "POT", "VAL", "Pide"];

    /// <summary>Los cinco filtros y sus valores; el 0 de cada uno es «todos».</summary>
    static readonly (string Name, string[] Options)[] Filters =
    [
        ("Tipo", ["Todos", "Bateadores", "Lanzadores"]),
        ("Edad", ["Todas", "Hasta 25", "26 a 31", "32 o más"]),
        ("Potencial", ["Todos", "A", "B o más", "C o más"]),
        ("Precio", ["Todos", "Cabe en el tope"]),
        ("Región", ["Todas", "De la región del club"]),
    ];

    // El orden y los filtros sobreviven al shell.Refresh() que reconstruye la pestaña tras firmar.
    static int _sort = 4;
    static bool _asc;
    static readonly int[] _filter = new int[Filters.Length];

    private readonly Shell _shell;
    private readonly List<Entry> _all;
    private readonly int _room;
    private readonly HBoxContainer _chips = UiKit.HBox(8);
    private readonly Label _count = UiKit.Mono("", 13);
    private readonly ScrollContainer _scroll;
    private readonly VBoxContainer _host = UiKit.VBox(0);
    private List<Entry> _shown = [];
    private readonly List<PanelContainer> _rows = [];
    private int _sel;

    /// <summary>Un agente libre con lo que el tablero muestra y ordena.</summary>
    private sealed record Entry(Player P, int Age, string Grade, int GradeIdx, int Lo, int Hi, int Asking, bool Home);

    public FreeAgentBoard(Shell shell)
    {
        _shell = shell;
        var c = shell.Career;
        var team = c.UserTeam;
        int year = c.State.Year;
        var region = LeagueData.RegionOf(team.Abbr);
        _room = Market.CapRoom(c.League, team);
        _all = Market.FreeAgents(c.League).Select(p =>
        {
            bool exact = Scouting.Exact(p, c.State.UserTeamId);
            string grade = Scouting.GradeShown(p, exact, c.League, c.State.UserTeamId);
            int val = RatingMath.Display(p.Overall);
            var (lo, hi) = exact ? (val, val) : Scouting.Range(p, "Valor", val);
            // A range like "A–B" sorts and filters by its better end.
            int gi = PlayerText.GradeIndex(grade.Split('–')[0]);
            return new Entry(p, p.Age(year), grade, gi, lo, hi, PlayerTraits.Asking(p, year, region), p.PreferredRegion == region);
        }).ToList();

        AddThemeConstantOverride("separation", 8);
        SizeFlagsVertical = SizeFlags.ExpandFill;
        FocusMode = FocusModeEnum.None;
        AddChild(UiKit.HBox(14, _chips, UiKit.Spacer(), _count));
        _scroll = UiKit.Scroll(_host);
        AddChild(_scroll);
        Rebuild();
    }

    private bool Passes(Entry e)
    {
        bool ok = _filter[0] switch { 1 => !e.P.IsPitcher, 2 => e.P.IsPitcher, _ => true };
        ok &= _filter[1] switch { 1 => e.Age <= 25, 2 => e.Age is >= 26 and <= 31, 3 => e.Age >= 32, _ => true };
        // Potencial: «A» is index 0, «B o más» up to 1, «C o más» up to 2.
        ok &= _filter[2] == 0 || e.GradeIdx <= _filter[2] - 1;
        ok &= _filter[3] == 0 || e.Asking <= _room;
        ok &= _filter[4] == 0 || e.Home;
        return ok;
    }

    private IComparable SortKey(Entry e) => _sort switch
    {
        0 => e.P.LastName,
        1 => (int)e.P.Position,
        2 => e.Age,
        // Grade index 0 is the best, so it is negated to sort best-first like the numbers.
        3 => -e.GradeIdx,
        4 => e.Lo + e.Hi,
        _ => e.Asking,
    };

    /// <summary>Vuelve a pintar los filtros, la cuenta y las filas con el orden en curso.</summary>
    private void Rebuild()
    {
        int? keep = _sel < _shown.Count ? _shown[_sel].P.Id : null;
        var pass = _all.Where(Passes);
        _shown = (_asc ? pass.OrderBy(SortKey) : pass.OrderByDescending(SortKey)).ThenBy(e => e.P.LastName).ToList();
        // The selection stays on the same player while he is still shown.
        _sel = keep is { } id && _shown.FindIndex(e => e.P.Id == id) is var at and >= 0 ? at : 0;

        UiKit.ClearChildren(_chips);
        for (int i = 0; i < Filters.Length; i++)
        {
            var (name, options) = Filters[i];
            bool on = _filter[i] != 0;
            var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
            chip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 8, 2));
            chip.AddChild(UiKit.Label($"{i + 1} · {name.ToUpperInvariant()}: {options[_filter[i]].ToUpperInvariant()}", 13,
                on ? Palette.OnInk : Palette.Ink, Fonts.DisplayBold));
            int idx = i;
            chip.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true } b) Cycle(idx, b.ButtonIndex == MouseButton.Right ? -1 : 1); };
            _chips.AddChild(chip);
        }
        _count.Text = $"{_shown.Count} de {_all.Count} agentes libres · te quedan {PlayerText.Cup(_room)} bajo el tope";

        UiKit.ClearChildren(_host);
        _rows.Clear();
        var table = new RowTable(
            Col(0, 220, HorizontalAlignment.Left, true),
            Col(1, 44, HorizontalAlignment.Left),
            Col(2, 52, HorizontalAlignment.Right),
            Col(3, 52, HorizontalAlignment.Center, tip: "potencial"),
            Col(4, 64, HorizontalAlignment.Center),
            new RowTable.Col("Carácter", 110),
            new RowTable.Col("Región", 96),
            Col(5, 170, HorizontalAlignment.Right, tip: "agentes_libres"))
        { Gap = 6 };
        if (_shown.Count == 0)
            _host.AddChild(UiKit.Paragraph(_all.Count == 0 ? "No hay agentes libres en el mercado." : "Ningún agente libre pasa los filtros (0 los quita).", 15));
        for (int i = 0; i < _shown.Count; i++)
        {
            var e = _shown[i];
            var p = e.P;
            string val = e.Lo == e.Hi ? e.Lo.ToString() : $"{e.Lo}–{e.Hi}";
            _rows.Add(table.AddRow(40, new Control[]
            {
                RosterScreen.NameCell(p),
                UiKit.Label(PositionInfo.Abbr(p.Position), 16, Palette.Ink, Fonts.DisplayBold),
                RowTable.Mono(e.Age.ToString(), 13),
                RosterScreen.PotentialPill(e.Grade),
                RowTable.Mono(val, 13, DataTable.BandColor((e.Lo + e.Hi) / 2), true),
                RowTable.Mono(PlayerText.Personality(p.Personality), 13),
                RowTable.Mono(PlayerText.Region(p.PreferredRegion), 13, e.Home ? Palette.Green : null),
                RowTable.Mono(PlayerText.Cup(e.Asking), 13, e.Asking > _room ? Palette.Red : null, true),
            }, i == _sel, () => Open(p.Id)));
        }
        if (_shown.Count > 0) _host.AddChild(table);
        SortClicks(table);
    }

    /// <summary>El clic en el título de una columna que ordena: la misma columna invierte,
    /// otra pasa a mandar.</summary>
    private void SortClicks(RowTable table)
    {
        // Header titles are the Labels of the table's ink band, one per column in order; the
        // spacers between them are plain Controls.
        var head = table.GetChild(0).GetChild(0).GetChild(0);
        int[] sortOf = [0, 1, 2, 3, 4, -1, -1, 5];
        int col = 0;
        foreach (var n in head.GetChildren())
        {
            if (n is not Label l) continue;
            int sort = col < sortOf.Length ? sortOf[col] : -1;
            col++;
            if (sort < 0) continue;
            l.MouseFilter = MouseFilterEnum.Stop;
            l.MouseDefaultCursorShape = CursorShape.PointingHand;
            l.GuiInput += e =>
            {
                if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
                if (_sort == sort) _asc = !_asc; else _sort = sort;
                Callable.From(Rebuild).CallDeferred();
            };
        }
    }

    /// <summary>Una columna que ordena: su título lleva la flecha si es la del orden.</summary>
    private RowTable.Col Col(int sort, int width, HorizontalAlignment align, bool expand = false, string? tip = null)
        => new(SortNames[sort] + (_sort == sort ? (_asc ? " ▲" : " ▼") : ""), width, align, expand, tip);

    private void Cycle(int filter, int step)
    {
        int n = Filters[filter].Options.Length;
        _filter[filter] = (_filter[filter] + step + n) % n;
        Rebuild();
    }

    private void Open(int playerId)
    {
        int at = _shown.FindIndex(e => e.P.Id == playerId);
        if (at >= 0) Select(at);
        _shell.OpenPlayer(playerId);
    }

    /// <summary>Mueve la fila resaltada sin reconstruir el tablero.</summary>
    private void Select(int i)
    {
        if (_rows.Count == 0) return;
        i = Math.Clamp(i, 0, _rows.Count - 1);
        if (i == _sel) return;
        Paint(_sel, false);
        _sel = i;
        Paint(_sel, true);
        _scroll.EnsureControlVisible(_rows[_sel]);
    }

    private void Paint(int i, bool on)
    {
        if (i < 0 || i >= _rows.Count) return;
        // The stripe follows the row index, as RowTable does when adding rows.
        var bg = on ? Palette.Highlight : i % 2 == 1 ? Palette.RowAlt : Palette.Card;
        _rows[i].AddThemeStyleboxOverride("panel", ThemeFactory.Box(bg, null, 0, 0, 12, 0, 0));
    }

    /// <summary>QA (<c>--fa-shots DIR</c>): recorre el tablero con las mismas teclas que el jugador
    /// —fila, orden, inversión, cada filtro y la ficha del elegido— y deja una captura por paso.</summary>
    public async System.Threading.Tasks.Task QaShots(string dir)
    {
        System.IO.Directory.CreateDirectory(dir);
        var tree = GetTree();
        async System.Threading.Tasks.Task Wait(double s) => await ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        async System.Threading.Tasks.Task Press(Key k, bool shift = false)
        {
            // Press and release go through the input pipeline, the same way a real key reaches the board.
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true, ShiftPressed = shift });
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false, ShiftPressed = shift });
            await Wait(0.3);
        }
        void Shot(string name)
        {
            GetViewport().GetTexture().GetImage().SavePng(System.IO.Path.Combine(dir, name));
            GD.Print($"QA agentes libres: {name} · {_shown.Count} de {_all.Count} · orden {SortNames[_sort]} {(_asc ? "▲" : "▼")}");
        }
        await Wait(1.0);
        Shot("fa_01_tablero.png");
        await Press(Key.Down);
        await Press(Key.Down);
        Shot("fa_02_fila.png");
        await Press(Key.Right);
        Shot("fa_03_orden.png");
        await Press(Key.I);
        Shot("fa_04_invertido.png");
        for (int f = 0; f < Filters.Length; f++)
        {
            await Press(Key.Key1 + f);
            Shot($"fa_{5 + f:00}_filtro_{f + 1}.png");
        }
        await Press(Key.Key0);
        await Press(Key.Enter);
        await Wait(0.6);
        Shot("fa_10_ficha.png");
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } k || !IsVisibleInTree()) return;
        var vp = GetViewport();
        // A card or dialog on top keeps the keys.
        if (vp.GuiGetFocusOwner() is LineEdit or TextEdit || vp.GetEmbeddedSubwindows().Count > 0) return;
        bool consume = true;
        switch (k.Keycode)
        {
            case Key.Up: Select(_sel - 1); break;
            case Key.Down: Select(_sel + 1); break;
            case Key.Left when !k.Echo: _sort = (_sort + SortNames.Length - 1) % SortNames.Length; Rebuild(); break;
            case Key.Right when !k.Echo: _sort = (_sort + 1) % SortNames.Length; Rebuild(); break;
            case Key.I when !k.Echo: _asc = !_asc; Rebuild(); break;
            case Key.Enter or Key.KpEnter when !k.Echo:
                if (_sel < _shown.Count) _shell.OpenPlayer(_shown[_sel].P.Id);
                break;
            case >= Key.Key1 and <= Key.Key5 when !k.Echo:
                Cycle((int)(k.Keycode - Key.Key1), k.ShiftPressed ? -1 : 1);
                break;
            case Key.Key0 when !k.Echo:
                Array.Clear(_filter);
                Rebuild();
                break;
            default: consume = false; break;
        }
        if (consume) vp.SetInputAsHandled();
    }
}
