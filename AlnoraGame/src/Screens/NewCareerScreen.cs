using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Carrera nueva: las dieciséis provincias en su rejilla, Occidental arriba y Oriental abajo,
/// con la ficha de la que tiene el foco a la derecha. Enter la elige y abre el paso del
/// nombre; al confirmarlo empieza la carrera (<see cref="GameState.NewCareer"/>) y se abre el
/// Shell en la pretemporada.
///
/// Mismo escenario de 1440×900 centrado que Cargar partida; flechas para moverse, Esc vuelve
/// al menú (o, con el paso del nombre abierto, a la rejilla).
/// </summary>
public partial class NewCareerScreen : Control
{
    private const int Cols = 4;
    private const float TileW = 196, TileH = 112, GapX = 16, GapY = 16;
    private const float GridX = 60, GridY = 176;
    /// <summary>Alto de un bloque de zona: dos filas y el rótulo de la siguiente.</summary>
    private const float ZoneStep = 2 * (TileH + GapY) + 46;
    private static readonly Vector2 StageSize = new(1440, 900);

    /// <summary>Las provincias en el orden de la rejilla: las de la zona Occidental primero.</summary>
    private static readonly ProvinceDef[] Teams =
        LeagueData.Provinces.OrderBy(p => p.Zone == Zone.Occidental ? 0 : 1).ToArray();

    private readonly Main _main;
    private readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    private readonly List<TeamTile> _tiles = [];
    private readonly Hero _hero = new();
    private readonly NameDialog _dlg;
    private int _sel;
    private bool _leaving;

    public NewCareerScreen(Main main)
    {
        _main = main;
        MouseFilter = MouseFilterEnum.Pass;
        AddChild(MenuParts.Page(2), false, InternalMode.Disabled);
        AddChild(_stage);
        _stage.Size = StageSize;

        TextureRect logo = Art.Picture(Art.Tex(MenuParts.GameLogo), 92f, 92f)!;
        logo.Position = new Vector2(22, 4);
        _stage.AddChild(logo);
        Label back1 = UiKit.Label("MENÚ PRINCIPAL", 12, Palette.Red, Fonts.Spaced(Fonts.Mono, 2));
        back1.Position = new Vector2(128, 22);
        _stage.AddChild(back1);
        Label t = UiKit.Label("CARRERA NUEVA", 54, Palette.Ink, Fonts.Display);
        t.Position = new Vector2(126, 32);
        _stage.AddChild(t);
        Label sub = UiKit.Label("Elige tu provincia: serás su gerente general desde la pretemporada.", 15, Palette.InkSoft, Fonts.Body);
        sub.Position = new Vector2(GridX, 108);
        _stage.AddChild(sub);
        var backTkt = new InkTicket("‹ Menú · Esc", 17, false);
        backTkt.Place(new Vector2(StageSize.X - GridX - backTkt.Size.X, 40), backTkt.Size);
        PosterFocus.Wire(backTkt, () => backTkt.SetOn(true, true), Back);
        backTkt.MouseExited += () => backTkt.SetOn(false, true);
        _stage.AddChild(backTkt);

        // Los rótulos de zona, sobre cada bloque de ocho.
        for (int z = 0; z < 2; z++)
        {
            Label zone = UiKit.Label(z == 0 ? "ZONA OCCIDENTAL" : "ZONA ORIENTAL", 15, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 2));
            zone.Position = new Vector2(GridX, GridY - 30 + z * ZoneStep);
            _stage.AddChild(zone);
        }
        for (int i = 0; i < Teams.Length; i++)
        {
            var tile = new TeamTile(Teams[i]);
            tile.Place(Slot(i), new Vector2(TileW, TileH));
            // IndexOf keeps each callback on its own tile without capturing the loop counter.
            PosterFocus.Wire(tile, () => Select(_tiles.IndexOf(tile)), () => Pick(_tiles.IndexOf(tile)));
            _tiles.Add(tile);
            _stage.AddChild(tile);
        }
        _hero.Position = new Vector2(GridX + Cols * (TileW + GapX) + 30, GridY - 30);
        _hero.Size = new Vector2(StageSize.X - GridX - _hero.Position.X, 2 * ZoneStep - 46 + 30);
        _stage.AddChild(_hero);

        HBoxContainer hint = MenuParts.Hint(Palette.Ink, Palette.InkSoft, "← → ↑ ↓", "elegir", "Enter", "dirigir esta provincia", "Esc", "menú");
        hint.Position = new Vector2(GridX, 780 + 66);
        _stage.AddChild(hint);

        _dlg = new NameDialog(Start);
        AddChild(_dlg);
        Resized += Layout;
        _tiles[0].SetOn(true, false);
        _hero.Set(Teams[0]);
    }

    /// <summary>Encola los escudos grandes y los rótulos de las dieciséis; devuelve los pendientes.</summary>
    public static int QueueAssets()
    {
        MenuParts.RequestCommon();
        foreach (var p in LeagueData.Provinces)
        {
            Art.Request(Art.LogoBigPath(p.Abbr));
            Art.Request(Art.WordmarkPath(p.Abbr));
        }
        return Art.PendingCount;
    }

    /// <summary>El barrido de glifos que la pantalla de carga corre a la vez que las imágenes.</summary>
    public static GlyphWarm GlyphWarmer() => new();

    private void Layout()
    {
        // Centred like Cargar partida; a small window pins the stage top-left.
        Vector2 o = ((Size - StageSize) / 2).Floor();
        _stage.Position = new Vector2(Math.Max(0, o.X), Math.Max(0, o.Y));
        _dlg.Size = Size;
    }

    /// <summary>Casilla i: bloque de zona (i / 8), y dentro fila y columna de cuatro.</summary>
    private static Vector2 Slot(int i)
    {
        int k = i % 8;
        return new Vector2(GridX + k % Cols * (TileW + GapX), GridY + i / 8 * ZoneStep + k / Cols * (TileH + GapY));
    }

    private void Select(int i, bool animate = true)
    {
        if (_leaving || _dlg.IsOpen || i < 0 || i >= _tiles.Count || i == _sel) return;
        _tiles[_sel].SetOn(false, animate);
        _sel = i;
        _tiles[i].SetOn(true, animate);
        _hero.Set(Teams[i]);
    }

    /// <summary>Elegida la provincia: el paso del nombre.</summary>
    private void Pick(int i, string? name = null)
    {
        if (_leaving || _dlg.IsOpen || i < 0 || i >= _tiles.Count) return;
        var p = Teams[i];
        _dlg.Open(p, name is { Length: > 0 } ? name : $"{p.Province} {GameState.CurrentSeasonYear()}");
    }

    /// <summary>La carrera empieza: se crea y guarda la partida y se abre el Shell.</summary>
    private void Start(ProvinceDef p, string name)
    {
        if (_leaving) return;
        _leaving = true;
        try
        {
            GameState.NewCareer(name, p.Abbr);
        }
        catch (Exception e)
        {
            // The dialog stays open with the reason, and the screen takes input again.
            _leaving = false;
            _dlg.Fail(e.Message);
            return;
        }
        GD.Print($"Carrera nueva: «{name}» con {p.Abbr}");
        // As when leaving the menu: the big crests of every other province go.
        Art.ReleaseBigLogos();
        _main.ShowShell();
    }

    private void Back()
    {
        if (_leaving || _dlg.IsOpen) return;
        _leaving = true;
        _main.ShowMenu();
    }

    public override void _Input(InputEvent e)
    {
        // Esc must reach the dialog before its LineEdit keeps it.
        if (_dlg.IsOpen && e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            _dlg.Close();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed || _leaving || _dlg.IsOpen) return;
        GetViewport().SetInputAsHandled();
        int n = _tiles.Count;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter or Key.Space:
                if (!k.Echo) Pick(_sel);
                break;
            case Key.Escape:
                if (!k.Echo) Back();
                break;
            case Key.Left when _sel % Cols > 0: Select(_sel - 1); break;
            case Key.Right when _sel % Cols < Cols - 1: Select(_sel + 1); break;
            // The two zone blocks read as one 4×4 grid for up and down.
            case Key.Up when _sel - Cols >= 0: Select(_sel - Cols); break;
            case Key.Down when _sel + Cols < n: Select(_sel + Cols); break;
        }
    }

    // --- Llaves para la inspección (--menu-team / --new-career-dialog / --perf carrera) ---

    /// <summary>Un paso de <paramref name="d"/> provincias, en el orden de la rejilla y dando la vuelta.</summary>
    public void DebugStep(int d) => Select(((_sel + d) % _tiles.Count + _tiles.Count) % _tiles.Count);

    /// <summary>El foco en la provincia <paramref name="abbr"/>, como con las flechas.</summary>
    public void DebugSelect(string abbr)
    {
        int i = Array.FindIndex(Teams, p => p.Abbr == abbr);
        if (i >= 0) Select(i);
    }

    /// <summary>El paso del nombre abierto sobre la provincia con foco; vacío, el nombre propuesto.</summary>
    public void DebugNameDialog(string name) => Pick(_sel, name);

    // -------------------------------------------------------------------

    /// <summary>Una provincia en la rejilla: su color con el escudo a la izquierda, y sus
    /// siglas, nombre y apodo a la derecha.</summary>
    private sealed partial class TeamTile : FocusCard
    {
        public TeamTile(ProvinceDef p)
        {
            Duotone = PosterFocus.NewDuotone(0f);
            FaceFocus = Palette.Highlight;
            ShadowFocus = Palette.Red;
            ShadowFocusAt = new Vector2(8, 9);
            LiftBy = new Vector2(0, -6);
            AddChild(new TeamBleed(p.Abbr, 78f)
            {
                Position = new Vector2(3, 3), Size = new Vector2(96, TileH - 6), Material = Duotone,
            });
            var col = UiKit.VBox(0,
                UiKit.Label(p.Abbr, 32, Palette.Ink, Fonts.Display),
                UiKit.Label(p.Province.ToUpperInvariant(), 14, Palette.Ink, Fonts.DisplayBold),
                UiKit.Label(p.Nickname, 12, Palette.InkSoft, Fonts.Mono));
            foreach (var l in col.GetChildren().OfType<Label>())
            {
                l.ClipText = true;
                l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            }
            col.Position = new Vector2(110, 12);
            col.Size = new Vector2(TileW - 118, TileH - 24);
            AddChild(col);
            PosterFocus.IgnoreMouse(this);
        }
    }

    /// <summary>La ficha de la provincia con foco: color y escudo grandes, rótulo, estadio,
    /// zona y región, y la fuerza del plantel en cinco marcas.</summary>
    private sealed partial class Hero : Control
    {
        private readonly TeamBleed _bleed = new("", 190f) { Position = new Vector2(3, 3) };
        private readonly TextureRect _word = new()
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspect,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        private readonly Label _name = UiKit.Label("", 44, Palette.Ink, Fonts.Display);
        private readonly Label _nick = UiKit.Label("", 20, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));
        private readonly Label _facts = UiKit.Label("", 13, Palette.InkSoft, Fonts.Mono);
        private readonly Label _strength = UiKit.Label("FUERZA DEL PLANTEL", 12, Palette.Ink, Fonts.Spaced(Fonts.MonoSemi, 1));
        private int _pips;
        private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8, 6);
        private readonly StyleBoxFlat _shadow = ThemeFactory.Box(Palette.Ink, null, 0, 6, 8, 6);

        public Hero()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            AddChild(_bleed);
            AddChild(_word);
            _name.ClipText = true;
            _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _facts.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            foreach (var c in new Control[] { _name, _nick, _facts, _strength }) AddChild(c);
            var tab = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(22, -18), ZIndex = 2 };
            tab.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 0, 12, 1));
            tab.AddChild(UiKit.Label("TU PROVINCIA", 16, Palette.Card, Fonts.Spaced(Fonts.Display, 1)));
            AddChild(tab);
            Resized += Layout;
        }

        public override void _Ready() => Layout();

        private void Layout()
        {
            float w = Size.X;
            _bleed.Size = new Vector2(w - 6, 260);
            _word.Position = new Vector2(20, 276);
            _word.Size = new Vector2(w - 40, 40);
            _name.Position = new Vector2(20, 318);
            _name.Size = new Vector2(w - 40, 52);
            _nick.Position = new Vector2(22, 370);
            _facts.Position = new Vector2(22, 408);
            _facts.Size = new Vector2(w - 44, 60);
            _strength.Position = new Vector2(22, Size.Y - 62);
            QueueRedraw();
        }

        public void Set(ProvinceDef p)
        {
            _bleed.Set(p.Abbr, 190f);
            _word.Texture = Art.Wordmark(p.Abbr);
            _name.Text = p.Province.ToUpperInvariant();
            _nick.Text = p.Nickname.ToUpperInvariant();
            string zone = p.Zone == Zone.Occidental ? "Occidental" : "Oriental";
            _facts.Text = $"Estadio {p.Ballpark}\nZona {zone} · región {PlayerText.Region(LeagueData.RegionOf(p.Abbr))}";
            // Strength runs 38-70 across the table; it maps onto one to five marks.
            _pips = Math.Clamp((int)Math.Round((p.Strength - 38) / 32.0 * 4) + 1, 1, 5);
            QueueRedraw();
        }

        public override void _Draw()
        {
            DrawStyleBox(_shadow, new Rect2(new Vector2(8, 8), Size));
            DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));
            DrawRect(new Rect2(3, 263, Size.X - 6, 3), Palette.Ink);
            // The five marks sit under their label: full ink up to the strength, outlines after.
            for (int i = 0; i < 5; i++)
            {
                var r = new Rect2(22 + i * 34, Size.Y - 40, 26, 16);
                if (i < _pips) DrawRect(r, Palette.Ink);
                else DrawRect(r, Palette.Ink, false, 2f);
            }
        }
    }

    /// <summary>El paso del nombre: la provincia elegida y el nombre de la partida, con el que
    /// se guarda. Un nombre vacío no vale; uno que ya existe avisa de que la reemplaza.</summary>
    private sealed partial class NameDialog : Control
    {
        private readonly Action<ProvinceDef, string> _start;
        private readonly Control _card = new() { MouseFilter = MouseFilterEnum.Stop, Size = new Vector2(620, 268) };
        private readonly TextureRect _logo = new()
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(26, 34), Size = new Vector2(92, 92),
        };
        private readonly Label _title = UiKit.Label("", 32, Palette.Ink, Fonts.Display);
        private readonly LineEdit _edit = new() { MaxLength = 40, Position = new Vector2(136, 96), Size = new Vector2(460, 42) };
        private readonly Label _note = UiKit.Label("", 13, Palette.Red, Fonts.BodySemi);
        private readonly InkTicket _back = new("Volver", 20);
        private readonly InkTicket _go = new("Empezar ›", 20, true);
        private ProvinceDef? _team;
        private Tween? _tw;

        public bool IsOpen { get; private set; }

        public NameDialog(Action<ProvinceDef, string> start)
        {
            _start = start;
            MouseFilter = MouseFilterEnum.Stop;
            Visible = false;
            ZIndex = 20;
            AddChild(_card);
            _card.AddChild(new Face { Size = _card.Size });

            var strip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(22, -18) };
            strip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 0, 12, 1));
            strip.AddChild(UiKit.Label("TU CARRERA", 18, Palette.Card, Fonts.Spaced(Fonts.Display, 1)));
            _card.AddChild(strip);
            _card.AddChild(_logo);
            _title.ClipText = true;
            _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _title.Position = new Vector2(136, 26);
            _title.Size = new Vector2(460, 36);
            _card.AddChild(_title);
            var ask = UiKit.Label("Nombre de la partida", 12, Palette.InkSoft, Fonts.Mono);
            ask.Position = new Vector2(136, 72);
            _card.AddChild(ask);
            _edit.AddThemeFontOverride("font", Fonts.DisplayBold);
            _edit.AddThemeFontSizeOverride("font_size", 22);
            _edit.AddThemeStyleboxOverride("normal", ThemeFactory.Box(Palette.Paper, Palette.Ink, 2, 4, 10, 4));
            _edit.AddThemeStyleboxOverride("focus", ThemeFactory.Box(Palette.Paper, Palette.Red, 2, 4, 10, 4));
            _edit.AddThemeColorOverride("font_color", Palette.Ink);
            _edit.TextChanged += _ => Check();
            _edit.TextSubmitted += _ => Confirm();
            _card.AddChild(_edit);
            _note.Position = new Vector2(136, 144);
            _note.Size = new Vector2(460, 20);
            _card.AddChild(_note);

            var keys = UiKit.Label("Enter empieza · Esc vuelve a la rejilla", 11, Palette.InkSoft, Fonts.Mono);
            keys.Position = new Vector2(22, 214);
            _card.AddChild(keys);
            _go.Place(new Vector2(598 - _go.Size.X, 204), _go.Size);
            _back.Place(new Vector2(598 - _go.Size.X - 12 - _back.Size.X, 204), _back.Size);
            _card.AddChild(_back);
            _card.AddChild(_go);
            PosterFocus.Wire(_back, () => { _back.SetOn(true); _go.SetOn(false); }, Close);
            PosterFocus.Wire(_go, () => { _go.SetOn(true); _back.SetOn(false); }, Confirm);

            Resized += () => _card.Position = ((Size - _card.Size) / 2).Floor();
            GuiInput += e =>
            {
                // Only clicks on the dimmed backdrop get here; they close the step.
                if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && IsOpen) Close();
            };
        }

        public override void _Draw() =>
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(Palette.Paper, 0.62f));

        public void Open(ProvinceDef p, string name)
        {
            _team = p;
            _title.Text = "GERENTE DE " + p.Province.ToUpperInvariant();
            _logo.Texture = Art.LogoBig(p.Abbr);
            _edit.Text = name;
            _edit.CaretColumn = name.Length;
            Check();
            _go.SetOn(true, false);
            _back.SetOn(false, false);
            IsOpen = true;
            Visible = true;
            _edit.GrabFocus();
            _tw?.Kill();
            if (Settings.ReducedMotion) { Modulate = Colors.White; return; }
            Modulate = new Color(1, 1, 1, 0);
            var final = ((Size - _card.Size) / 2).Floor();
            _card.Position = final + new Vector2(0, 10);
            _tw = CreateTween().SetParallel();
            _tw.TweenProperty(this, "modulate:a", 1.0f, 0.24f);
            _tw.TweenProperty(_card, "position", final, 0.32f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            _edit.ReleaseFocus();
            _tw?.Kill();
            if (Settings.ReducedMotion) { Visible = false; return; }
            _tw = CreateTween();
            _tw.TweenProperty(this, "modulate:a", 0.0f, 0.18f);
            _tw.TweenCallback(Callable.From(() => Visible = false));
        }

        /// <summary>La partida no se pudo crear: el motivo queda en la nota.</summary>
        public void Fail(string message) => _note.Text = message;

        /// <summary>El aviso bajo el nombre: vacío no vale; si ya hay una partida con ese
        /// nombre de archivo, se avisa de que se reemplaza.</summary>
        private void Check()
        {
            string name = _edit.Text.Trim();
            bool taken = name.Length > 0
                && System.IO.File.Exists(System.IO.Path.Combine(GameState.SavesDir, GameState.Slug(name) + ".db"));
            _note.Text = name.Length == 0 ? "Ponle un nombre a la partida."
                : taken ? "Ya hay una partida con ese nombre: empezar la reemplaza." : "";
        }

        private void Confirm()
        {
            if (!IsOpen || _team == null) return;
            string name = _edit.Text.Trim();
            if (name.Length == 0) { Check(); return; }
            _start(_team, name);
        }

        public override void _ExitTree()
        {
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
                DrawStyleBox(_shadow, new Rect2(new Vector2(8, 8), Size));
                DrawStyleBox(_box, new Rect2(Vector2.Zero, Size));
                // The paper band behind the keys and the buttons, inside the border.
                DrawRect(new Rect2(3, 186, Size.X - 6, Size.Y - 189), Palette.Paper);
                DrawRect(new Rect2(3, 186, Size.X - 6, 2), Palette.Ink);
            }
        }
    }

    /// <summary>
    /// El barrido de glifos: dibuja, invisible y unas pocas tallas por cuadro, el juego de
    /// letras de cada fuente y tamaño que el menú y esta pantalla usan, para que la caché de
    /// fuentes ya los tenga al abrirlas y el primer cuadro no dé un tirón.
    /// </summary>
    public sealed partial class GlyphWarm : Control
    {
        private const int PerFrame = 4;
        private const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZÁÉÍÓÚÑÜabcdefghijklmnopqrstuvwxyzáéíóúñü0123456789.,:;·-–'«»()‹›?¿!¡/%$ ";
        /// <summary>Casi transparente: se rasteriza, pero no se ve.</summary>
        private static readonly Color Clear = new(1, 1, 1, 0.004f);
        private readonly (Font Font, int Size)[] _sizes;
        private int _at;

        /// <summary>Todas las tallas ya pasaron por la caché.</summary>
        public bool Done { get; private set; }

        public GlyphWarm()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            _sizes =
            [
                .. new[] { 66, 60, 54, 50, 44, 42, 34, 32, 30, 28, 24, 20, 18, 17, 16, 15, 14, 13, 12 }.Select(s => (Fonts.Display, s)),
                .. new[] { 22, 20, 18, 16, 15, 14, 13, 12 }.Select(s => (Fonts.DisplayBold, s)),
                .. new[] { 16, 15, 13 }.Select(s => (Fonts.Body, s)),
                .. new[] { 15, 13 }.Select(s => (Fonts.BodySemi, s)),
                .. new[] { 14, 13, 12, 11 }.Select(s => (Fonts.Mono, s)),
                .. new[] { 14, 13, 12, 11 }.Select(s => (Fonts.MonoSemi, s)),
            ];
        }

        public override void _Process(double delta)
        {
            if (Done) { SetProcess(false); return; }
            QueueRedraw();
        }

        public override void _Draw()
        {
            int end = Math.Min(_sizes.Length, _at + PerFrame);
            for (; _at < end; _at++)
            {
                var (f, s) = _sizes[_at];
                DrawString(f, new Vector2(0, s), Glyphs, HorizontalAlignment.Left, -1, s, Clear);
            }
            // Done is set only once every size has been drawn in a frame of its own.
            if (_at >= _sizes.Length) Done = true;
        }
    }
}
