/*
 * Builds a full-screen pause overlay with four cards: the main list, the settings, a controls
 * reference and an exit confirmation. Show keeps exactly one of them visible. A separate
 * inactivity countdown card serves live games. The game supplies a Host of flags and callbacks.
 * The constructor reads the flags once to choose rows, labels and the controls layout, while Fill
 * re-reads State, PauseBlocked and SimRestBlocked on every Open and Refresh. Open and Close toggle
 * IsOpen, report through Host.Paused and fade the veil, and _Input routes each key to whichever
 * card is showing. Settings rows read live values through Value, and Apply writes and saves each
 * change.
 */
using System;
using System.Collections.Generic;
using Godot;
using Alnora.Game.Audio;
using Alnora.Game.Duel;

namespace Alnora.Game.Ui;

/// <summary>El menú de pausa. Cae sobre el juego, con una cortina navy del 55%,
/// arriba de todo. Durante una partida en vivo NO detiene la simulación en el
/// servidor. "Salir" pasa antes por un panel que pide confirmación.</summary>
public partial class PauseMenu : Control
{
	/// <summary>
	/// The card currently showing; Show sets it and _Input dispatches keys on it.
	/// </summary>
	private enum Panel { Main, Settings, Controls, Exit }
	/// <summary>
	/// This is not the on-screen order: the constructor builds _items from these values and may
	/// leave AskPause out.
	/// </summary>
	private enum Item { Continue, AskPause, Settings, SimRest, Controls, Exit }

	/// <summary>Lo que el menú necesita de la partida: los rótulos del panel Salir
	/// y las acciones que pide el servidor en una en vivo.</summary>
	public sealed class Host
	{
		public bool Online;      // hay servidor detrás
		public bool VsHuman;     // el rival también es una persona
		public bool HotSeat;     // hot seat: los controles de los dos jugadores
		public string ExitBody = ""; // texto del panel Salir
		/// <summary>
		/// Consulted only when Escape is pressed while closed; calling Open directly does not check
		/// it.
		/// </summary>
		public Func<bool> CanOpen = () => true; // ¿puedo abrir ahora?
		/// <summary>
		/// Receives true from Open and false from Close, and also false from _ExitTree if the menu
		/// leaves the tree while still open.
		/// </summary>
		public Action<bool> Paused = _ => { };  // pausa de la escena al abrir/cerrar
		public Action SimRest = () => { };      // simular el resto
		public Action Exit = () => { };         // salir del juego o al menú
		/// <summary>
		/// Has no default: the constructor adds its row only when this is non-null, and Activate
		/// invokes it with a null check.
		/// </summary>
		public Action AskPause;                 // en vivo con rival: pide pausa al rival
		/// <summary>
		/// Null means allowed; any string disables the row in Fill and replaces its aside text with
		/// that reason.
		/// </summary>
		public Func<string> PauseBlocked = () => null; // por qué no se puede pedir la pausa
		public Func<string> SimRestBlocked = () => null; // por qué no se puede simular
		public Func<string> State = () => ""; // el marcador con el que abre
	}

	private readonly Host _h;
	/// <summary>
	/// The main card's rows in display order; the same index addresses _rows and _sel.
	/// </summary>
	private readonly Item[] _items;
	private readonly Control _mainCard, _setCard, _ctlCard, _exitCard;
	private readonly Label _state, _tag, _setDesc;
	private readonly List<MenuRow> _rows = new();
	private readonly List<SetRow> _setRows = new();
	private readonly InkTicket _stay, _leave, _ctlBack, _setBack;
	private Panel _panel;
	/// <summary>
	/// _sel indexes _items and _rows, _setSel indexes SetItems and _setRows, and _exitSel is 0 for
	/// stay and 1 for leave.
	/// </summary>
	private int _sel, _setSel, _exitSel;
	/// <summary>
	/// Holds the entry or fade tween. Each new tween kills the old one, and Layout checks this one
	/// so a resize does not snap the main card mid-animation.
	/// </summary>
	private Tween _tw;
	public bool IsOpen { get; private set; }
	/// <summary>El marcador del instante en que se abrió (o se refrescó) el menú.</summary>
	public string StateText => _state.Text;

	// la cortina navy del 55%
	private static readonly Color Veil = new(MenuParts.Navy, 0.55f);

	/// <summary>
	/// Background of the selected row, shared by MenuRow and SetRow.
	/// </summary>
	private static readonly Color FocusFill = Color.FromHtml("#F6E7C4");

	public PauseMenu(Host host)
	{
		_h = host;
		// Always keeps _Input and this node's tweens running even when the scene tree is paused;
		// Stop keeps clicks on the veil from reaching the game underneath.
		ProcessMode = ProcessModeEnum.Always;
		MouseFilter = MouseFilterEnum.Stop;
		Visible = false;
		SetAnchorsPreset(LayoutPreset.FullRect);

		// Continue is always at index 0, which Open relies on when it resets _sel.
		var items = new List<Item> { Item.Continue };
		// "Pedir pausa" solo si hay a quién: en vivo con rival humano.
		if (host.Online && host.VsHuman && host.AskPause is not null) items.Add(Item.AskPause);
		items.AddRange(new[] { Item.Settings, Item.SimRest, Item.Controls, Item.Exit });
		_items = items.ToArray();

		// Main card height is a 150 header, 66 per row and a 50 footer, so five rows give 530 and
		// six give 596.
		const float head = 150f, row = 66f;
		float h = head + row * _items.Length + 50f;
		_mainCard = Card(560f, h, head, 50f);
		_mainCard.AddChild(new Ball { Position = new Vector2(468f, 34f), Size = new Vector2(64f, 64f) });

		_tag = UiKit.Label(host.Online ? "EN LÍNEA · EL JUEGO SIGUE EN EL SERVIDOR" : "JUEGO DETENIDO",
			13, MenuParts.BandGold, Fonts.Spaced(Fonts.DisplayBold, 2));
		_tag.Position = new Vector2(28f, 16f);
		_mainCard.AddChild(_tag);
		var title = UiKit.Label("PAUSA", 64, Palette.OnInk, Fonts.Display);
		title.Position = new Vector2(26f, 30f);
		_mainCard.AddChild(title);
		_state = UiKit.Label("", 14, new Color(Palette.OnInk, 0.85f), Fonts.MonoSemi);
		_state.Position = new Vector2(28f, 104f);
		_state.Size = new Vector2(504f, 22f);
		_state.ClipText = true;
		_state.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_mainCard.AddChild(_state);

		for (int i = 0; i < _items.Length; i++)
		{
			// Copied per iteration so each lambda captures its own row index rather than the loop
			// variable.
			int idx = i;
			// Only the last row is flagged, so it is drawn without the bottom rule.
			var r = new MenuRow(Title(_items[i]), Aside(_items[i]), i == _items.Length - 1)
			{
				Position = new Vector2(3f, head + i * row),
				Size = new Vector2(554f, row),
			};
			// The first callback selects the row only if it is enabled; the second goes through
			// Activate, which checks IsOpen and Enabled again.
			PosterFocus.Wire(r, () => { if (_rows[idx].Enabled) Select(idx); }, () => Activate(idx));
			_rows.Add(r);
			_mainCard.AddChild(r);
		}
		AddHint(_mainCard, 560f, h, 50f, "↑ ↓", "elegir", "Enter", "abrir", "Esc", "seguir jugando");

		// — Ajustes
		float setH = 96f + SetItems.Length * 84f + 54f + 70f;
		// Settings height is a 96 header, 84 per row, a 70-pixel strip for the description and a
		// 54 footer, so five items give 640.
		_setCard = Card(660f, setH, 96f, 54f);
		AddTitle(_setCard, "Ajustes", "se guarda solo");
		for (int i = 0; i < SetItems.Length; i++)
		{
			int idx = i;
			// Arrow and centre clicks go through ChangeSetting and volume-cell clicks through
			// SetVolume, both keyed by this row's index.
			var r = new SetRow(SetItems[i], d => ChangeSetting(idx, d), v => SetVolume(idx, v))
			{
				Position = new Vector2(3f, 96f + i * 84f),
				Size = new Vector2(654f, 84f),
			};
			// Activation hands the current mouse position to Click, so the result depends on which
			// part of the value box was hit.
			PosterFocus.Wire(r, () => SelectSetting(idx), () => r.Click(r.GetLocalMousePosition()));
			_setRows.Add(r);
			_setCard.AddChild(r);
		}
		_setDesc = UiKit.Label("", 15, Palette.Ink, Fonts.BodySemi);
		_setDesc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		// The description sits 12 px below the last row and is replaced by SelectSetting whenever
		// the selection moves.
		_setDesc.Position = new Vector2(28f, 96f + SetItems.Length * 84f + 12f);
		_setDesc.Size = new Vector2(604f, 50f);
		_setCard.AddChild(_setDesc);
		// Right-aligned 26 px from the card edge and centred vertically in the 54-pixel footer.
		_setBack = new InkTicket("‹ Volver · Esc", 18, false);
		_setBack.Place(new Vector2(634f - _setBack.Size.X, setH - 54f + (54f - _setBack.Size.Y) / 2f),
			_setBack.Size);
		PosterFocus.Wire(_setBack, () => { }, () => Show(Panel.Main));
		AddHint(_setCard, 660f, setH, 54f, "↑ ↓", "elegir", "← →", "cambiar", "Esc", "volver");
		_setCard.AddChild(_setBack);

		// — Controles: solo consulta.
		_ctlCard = Card(1120f, 660f, 96f, 54f);
		AddTitle(_ctlCard, "Controles", "solo consulta");
		BuildControls(_ctlCard, 1120f, 96f, host.HotSeat);
		_ctlBack = new InkTicket("‹ Volver · Esc", 18, false);
		// Same placement as the settings back button, in a 660-tall card whose footer starts at
		// 606.
		_ctlBack.Place(new Vector2(1094f - _ctlBack.Size.X, 606f + (54f - _ctlBack.Size.Y) / 2f), _ctlBack.Size);
		PosterFocus.Wire(_ctlBack, () => { }, () => Show(Panel.Main));
		AddHint(_ctlCard, 1120f, 660f, 54f, "Esc", "volver al menú de pausa");
		_ctlCard.AddChild(_ctlBack);

		// — Salir: abajo a la derecha "Quedarme" y el ticket rojo.
		const float body = 158f;
		var bodyLbl = UiKit.Label(host.ExitBody, 18, Palette.Ink, Fonts.BodySemi);
		bodyLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		bodyLbl.CustomMinimumSize = new Vector2(564f, 0f);
		// Measures the wrapped exit text at its fixed 564 width so the card grows with it; the
		// 60-pixel minimum keeps the buttons below short text.
		float bodyH = Math.Max(60f, bodyLbl.GetMinimumSize().Y + 8f); // que no se monte el botón
		// Title area 158, then the text, a 20-pixel gap and an 84-pixel button strip.
		float hExit = body + bodyH + 20f + 84f;
		// Foot 0 means Face draws no navy footer for this card.
		_exitCard = Card(620f, hExit, 132f, 0f);
		// El rótulo lleva la consecuencia: abandonar la partida viva no puede
		// leerse como un salir cualquiera.
		var exitTitle = UiKit.Label(
			host.Online ? "¿SALIR DEL\nJUEGO EN VIVO?" : "¿SALIR AL\nMENÚ PRINCIPAL?",
			50, Palette.OnInk, Fonts.Display);
		// The negative spacing pulls the two title lines together so they fit the 132-pixel
		// header.
		exitTitle.AddThemeConstantOverride("line_spacing", -12);
		exitTitle.Position = new Vector2(26f, 10f);
		_exitCard.AddChild(exitTitle);
		_exitCard.AddChild(new Ball { Position = new Vector2(528f, 34f), Size = new Vector2(64f, 64f) });
		bodyLbl.Position = new Vector2(28f, body);
		bodyLbl.Size = new Vector2(564f, bodyH);
		_exitCard.AddChild(bodyLbl);
		_stay = new InkTicket("Quedarme · Esc", 24, false);
		_leave = new InkTicket(host.Online ? "Salir del juego" : "Salir al menú",
			24, true);
		// Both buttons start 20 px into the button strip; Leave ends 26 px from the right edge and
		// Stay sits 14 px to its left.
		float footTop = hExit - 84f + 20f;
		_leave.Place(new Vector2(594f - _leave.Size.X, footTop), _leave.Size);
		_stay.Place(new Vector2(594f - _leave.Size.X - 14f - _stay.Size.X, footTop), _stay.Size);
		_exitCard.AddChild(_stay);
		_exitCard.AddChild(_leave);
		// Hovering moves the exit selection; Stay goes back to the main card, Leave calls the
		// host's exit.
		PosterFocus.Wire(_stay, () => SelectExit(0), () => Show(Panel.Main));
		PosterFocus.Wire(_leave, () => SelectExit(1), () => _h.Exit());

		// All cards start hidden. Show reveals one and Layout or Show centres it.
		foreach (var c in new[] { _mainCard, _setCard, _ctlCard, _exitCard })
		{
			c.Visible = false;
			AddChild(c);
		}
		// Keeps the cards centred when the overlay is resized.
		Resized += Layout;
	}

	/// <summary>
	/// The default arm covers Exit, whose label depends on whether a server is behind the game.
	/// </summary>
	private string Title(Item i) => i switch {
		Item.Continue => "Continuar",
		Item.AskPause => "Pedir pausa",
		Item.Settings => "Ajustes",
		Item.SimRest => "Simular resto",
		Item.Controls => "Controles",
		_ => _h.Online ? "Salir del juego" : "Salir al menú",
	};

	private string Aside(Item i) => i switch {
		Item.Continue => "Esc",
		Item.AskPause => "el rival debe aceptar",
		Item.SimRest => _h.Online && _h.VsHuman ? "se lo propones al rival" : "la IA termina el juego",
		Item.Exit => _h.Online ? "a la liga ›" : "›",
		_ => "›",
	};

	/// <summary>
	/// Maps a text id to a row index. Unknown ids map to Continue, which is 0, and "pausa" yields
	/// -1 when the AskPause row was not built.
	/// </summary>
	public int IndexOf(string id) => Array.IndexOf(_items, id switch {
		"ajustes" => Item.Settings,
		"simular" => Item.SimRest,
		"controles" => Item.Controls,
		"salir" => Item.Exit,
		"pausa" => Item.AskPause,
		_ => Item.Continue,
	});

	/// <summary>
	/// Recentres every card, skipping only the main card while the entry tween is still moving it.
	/// </summary>
	private void Layout()
	{
		// centrado: la entrada animada deja la tarjeta con un offset transitorio
		foreach (var c in new[] { _mainCard, _setCard, _ctlCard, _exitCard })
			if (c != _mainCard || _tw == null || !_tw.IsRunning()) c.Position = Home(c);
	}

	/// <summary>
	/// Flooring keeps the card on whole pixels.
	/// </summary>
	private Vector2 Home(Control c) => ((Size - c.Size) / 2f).Floor(); // píxel entero: sin viñetas de remuestreo en el texto

	/// <summary>
	/// The veil covers the whole overlay; the cards are children and draw on top of it.
	/// </summary>
	public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), Veil);

	public void Open()
	{
		// Repeated calls while open do nothing, so the entry animation and the Paused(true) call
		// happen once.
		if (IsOpen) return;
		IsOpen = true;
		// Index -1 moves the overlay to the last child slot so it draws above its siblings.
		GetParent()?.MoveChild(this, -1);
		// Runs before Show so that Select sees up-to-date enabled states.
		Fill();
		// Every opening starts on Continue, which Fill never disables.
		_sel = 0;
		Show(Panel.Main);
		Visible = true;
		_h.Paused(true);
		_tw?.Kill();
		_tw = null;
		// The root fades in from zero alpha while the main card rises 24 px to its home. Both run
		// in parallel, and Layout leaves the card alone until the tween ends.
		if (!Settings.ReducedMotion)
		{
			// la cortina aparece y la tarjeta sube a su sitio.
			Modulate = new Color(1f, 1f, 1f, 0f);
			var end = Home(_mainCard);
			_mainCard.Position = end + new Vector2(0, 24);
			_tw = CreateTween().SetParallel();
			_tw.TweenProperty(this, "modulate:a", 1f, 0.24).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			_tw.TweenProperty(_mainCard, "position", end, 0.32).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		}
		else { Modulate = Colors.White; _mainCard.Position = Home(_mainCard); }
	}

	/// <summary>El marcador y lo que se puede pedir, del instante en que se abre.
	/// Los textos de cada fila se reconstruyen en cada apertura.</summary>
	private void Fill()
	{
		string state = _h.State();
		// Skips the assignment when the text is unchanged.
		if (_state.Text != state) _state.Text = state;
		for (int i = 0; i < _items.Length; i++)
		{
			bool on = true;
			string aside = Aside(_items[i]);
			// Pedir pausa y simular, solo si ahora se puede.
			if (_items[i] == Item.AskPause) { var why = _h.PauseBlocked(); if (why != null) { on = false; aside = why; } }
			if (_items[i] == Item.SimRest) { var why = _h.SimRestBlocked(); if (why != null) { on = false; aside = why; } }
			_rows[i].Set(aside, on);
		}
	}

	public void Refresh()
	{
		// Only meaningful while open; the host can call it whenever the blocking reasons change.
		if (!IsOpen) return;
		Fill();
		// Si la fila elegida quedó deshabilitada, pasa a la siguiente.
		if (!_rows[_sel].Enabled) Move(1);
	}

	/// <summary>
	/// IsOpen drops at once, so _Input goes back to its closed branch while the veil fades. Visible
	/// becomes false only at the end of the 0.18 s fade, or at once with reduced motion.
	/// </summary>
	public void Close()
	{
		if (!IsOpen) return;
		IsOpen = false;
		_h.Paused(false);
		_tw?.Kill();
		_tw = null;
		if (Settings.ReducedMotion) { Visible = false; return; }
		_tw = CreateTween();
		_tw.TweenProperty(this, "modulate:a", 0f, 0.18);
		_tw.TweenCallback(Callable.From(() => Visible = false));
	}

	private void Show(Panel p)
	{
		_panel = p;
		_mainCard.Visible = p == Panel.Main;
		_setCard.Visible = p == Panel.Settings;
		_ctlCard.Visible = p == Panel.Controls;
		_exitCard.Visible = p == Panel.Exit;
		switch (p)
		{
			// Reapplies the remembered main selection so returning from a sub-card keeps the same
			// row lit.
			case Panel.Main: Select(_sel); break;
			case Panel.Settings:
				// Values may have changed outside this card, for example through F11, so every row
				// redraws before showing.
				foreach (var r in _setRows) r.QueueRedraw();
				SelectSetting(_setSel);
				break;
			// The exit card always reopens with "Quedarme" selected, so Enter does not leave by
			// accident.
			case Panel.Exit: SelectExit(0, animate: false); break;
			case Panel.Controls: _ctlBack.SetOn(true, animate: false); break; // "‹ Volver"
		}
		// La entrada la anima Open(); el panel, estático en su sitio.
		foreach (var c in new[] { _setCard, _ctlCard, _exitCard })
			if (c.Visible) c.Position = Home(c);
	}

	/// <summary>
	/// Clamps into the row range and lights only the chosen row; it does not check Enabled.
	/// </summary>
	private void Select(int i) { _sel = Math.Clamp(i, 0, _items.Length - 1); for (int j = 0; j < _rows.Count; j++) _rows[j].SetOn(j == _sel); }

	private void Move(int d)
	{
		// Steps in direction d with wrap-around, for example from 0 with d = -1 in six rows: (0 -
		// 1 + 6) % 6 = 5.
		int i = _sel;
		// At most one full lap; because Continue is always enabled, the search always stops on
		// some row.
		for (int k = 0; k < _items.Length; k++)
		{
			i = (i + d + _items.Length) % _items.Length;
			if (_rows[i].Enabled) { Select(i); break; }
		}
	}

	private void Activate(int i)
	{
		// Hover, mouse and keyboard all end here, so disabled rows and a closed menu are rejected
		// in one place.
		if (!IsOpen || !_rows[i].Enabled) return;
		Select(i);
		switch (_items[i])
		{
			case Item.Continue: Close(); break;
			case Item.AskPause:
				// Closing first means Paused(false) has already gone out before the host's request
				// runs.
				Close(); _h.AskPause?.Invoke(); break;
			case Item.Settings: Show(Panel.Settings); break;
			// Same order as AskPause: the menu closes, then the simulation starts.
			case Item.SimRest: Close(); _h.SimRest(); break;
			case Item.Controls: Show(Panel.Controls); break;
			case Item.Exit: Show(Panel.Exit); break;
		}
	}

	/// <summary>"Quedarme" (0) o "Salir" (1).</summary>
	private void SelectExit(int i, bool animate = true) { _exitSel = i; _stay.SetOn(i == 0, animate); _leave.SetOn(i == 1, animate); }

	// — teclado ———————————————————————————————————————————————————————————————
	public override void _Input(InputEvent e)
	{
		// Only keys are handled here; mouse input reaches the rows through their own controls.
		if (e is not InputEventKey key) return;
		// Cerrado: solo Esc lo abre, si la partida lo permite.
		if (!IsOpen)
		{
			// Only a fresh Escape press opens the menu, and only if the host allows it; it is then
			// marked handled so the game does not also react.
			if (key is { Pressed: true, Echo: false } && key.Keycode == Key.Escape && _h.CanOpen())
			{ Open(); GetViewport().SetInputAsHandled(); }
			return;
		}
		// F11 y Ctrl/Cmd+F cambian la pantalla: no son de la pausa; en Ajustes, las filas se redibujan.
		if (key.Keycode == Key.F11 || key.Keycode == Key.F && (key.CtrlPressed || key.MetaPressed))
		{
			if (key.Pressed && _panel == Panel.Settings) Callable.From(() => { foreach (var r in _setRows) r.QueueRedraw(); }).CallDeferred();
			return;
		}
		// Every other key, releases included, is consumed while the menu is open, so the game
		// beneath sees none of them.
		GetViewport().SetInputAsHandled();
		if (!key.Pressed) return;
		// Held keys repeat as echoes. Movement and value keys accept echoes; activation and Escape
		// need a fresh press.
		bool fresh = !key.Echo;
		switch (_panel)
		{
			case Panel.Main:
				switch (key.Keycode)
				{
					case Key.W: case Key.Up: Move(-1); break;
					case Key.S: case Key.Down: Move(1); break;
					case Key.Space: case Key.Enter: case Key.KpEnter: if (fresh) Activate(_sel); break;
					case Key.Escape: if (fresh) Close(); break;
				}
				break;
			case Panel.Settings:
				switch (key.Keycode)
				{
					case Key.W: case Key.Up: SelectSetting(_setSel - 1); break;
					case Key.S: case Key.Down: SelectSetting(_setSel + 1); break;
					case Key.A: case Key.Left: ChangeSetting(_setSel, -1); break;
					case Key.D: case Key.Right: ChangeSetting(_setSel, +1); break;
					case Key.Space: case Key.Enter: case Key.KpEnter:
						// Volume rows ignore Enter; on a choice row, d = 0 advances one value and
						// wraps.
						if (fresh && !SetItems[_setSel].Volume) ChangeSetting(_setSel, 0);
						break; // cada toque, al siguiente valor
					case Key.Escape: case Key.Backspace: if (fresh) Show(Panel.Main); break;
				}
				break;
			case Panel.Controls:
				if (fresh && key.Keycode is Key.Escape or Key.Backspace or Key.Enter or Key.KpEnter)
					Show(Panel.Main);
				break;
			case Panel.Exit:
				switch (key.Keycode)
				{
					// Any of these keys toggles between stay (0) and leave (1).
					case Key.A: case Key.D: case Key.Left: case Key.Right: case Key.Tab:
						SelectExit(1 - _exitSel); break;
					case Key.Space: case Key.Enter: case Key.KpEnter:
						// Enter acts on whichever exit button is selected.
						if (fresh) { if (_exitSel == 1) _h.Exit(); else Show(Panel.Main); }
						break;
					case Key.Escape: if (fresh) Show(Panel.Main); break;
				}
				break;
		}
	}

	/// <summary>
	/// If the overlay is removed while open, the host still gets Paused(false), so the game is not
	/// left paused.
	/// </summary>
	public override void _ExitTree()
	{
		_tw?.Kill();
		_tw = null;
		if (IsOpen) { IsOpen = false; _h.Paused(false); }
	}

	// — Ajustes ———————————————————————————————————————————————————————————————
	private sealed record SetItem(string Id, string Title, string Desc, bool Volume, string[] Values);
	/// <summary>
	/// Order matters: it is the row order and the idx passed to ChangeSetting and SetVolume. Volume
	/// entries have no Values, and every other entry stores its choice as an index into Values.
	/// </summary>
	private static readonly SetItem[] SetItems = {
		new("screen", "Pantalla", "Pantalla completa sin bordes o ventana. F11 o Ctrl+F también lo cambian.", false, new[] { "Pantalla completa", "Ventana" }),
		new("motion", "Movimiento reducido", "Quita cortinas, deslizamientos y bucles: imágenes fijas y cambios al instante.", false, new[] { "No", "Sí" }),
		new("music", "Música", "Música de los menús.", true, Array.Empty<string>()),
		new("sfx", "Efectos", "Bate, tiros, guantes y el público de las gradas.", true, Array.Empty<string>()),
		new("lectura", "Lectura del swing", "Tras tu swing: si fue temprano, a tiempo o tarde, y por cuántos ms.", false, new[] { "Sí", "No" }),
	};

	/// <summary>El valor actual de cada ajuste: el índice en su campo Values, o el
	/// volumen 0..10.</summary>
	private static int Value(SetItem it) => it.Id switch {
		"screen" => DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen ? 0 : 1,
		"motion" => Settings.ReducedMotion ? 1 : 0,
		"music" => Settings.MusicVolume,
		"sfx" => Settings.SfxVolume,
		"lectura" => Settings.SwingReadout ? 0 : 1,
		_ => 0,
	};

	/// <summary>
	/// Clamps into range, lights only the chosen row and shows that item's description below the
	/// rows.
	/// </summary>
	private void SelectSetting(int i) { _setSel = Math.Clamp(i, 0, _setRows.Count - 1); for (int j = 0; j < _setRows.Count; j++) _setRows[j].SetOn(j == _setSel); _setDesc.Text = SetItems[_setSel].Desc; }

	private void ChangeSetting(int idx, int d)
	{
		var it = SetItems[idx]; // d=0 avanza uno
		if (!it.Volume)
		{
			int cur = Value(it);
			// Wraps in both directions. For example, on screen with two values and cur = 0: d = -1
			// gives (0 - 1 + 2) % 2 = 1, and d = 0 gives (0 + 1 + 2) % 2 = 1.
			Apply(it, (cur + (d == 0 ? 1 : d) + it.Values.Length) % it.Values.Length);
		}
		else if (d != 0) Apply(it, Math.Clamp(Value(it) + d, 0, 10));
		// The row redraws from Value, so it shows whatever Apply actually stored.
		_setRows[idx].QueueRedraw();
	}

	/// <summary>El clic sobre la escala (0..10).</summary>
	private void SetVolume(int idx, int v) { Apply(SetItems[idx], Math.Clamp(v, 0, 10)); _setRows[idx].QueueRedraw(); }

	/// <summary>
	/// Writes one setting from an index or level, applies any side effect, then saves.
	/// </summary>
	private static void Apply(SetItem it, int v)
	{
		switch (it.Id)
		{
			case "screen":
				// Index 0 means fullscreen. Value reports 0 for either fullscreen mode, and the
				// other choice maximizes the window.
				Settings.Fullscreen = v == 0;
				DisplayServer.WindowSetMode(Settings.Fullscreen ? DisplayServer.WindowMode.ExclusiveFullscreen : DisplayServer.WindowMode.Maximized);
				break;
			case "motion": Settings.ReducedMotion = v == 1; break;
			// Pushes the new level to the audio buses right away.
			case "music": Settings.MusicVolume = v; AudioBuses.ApplySettings(); break;
			// The effects level also plays a preview sound so the new volume can be heard.
			case "sfx": Settings.SfxVolume = v; AudioBuses.ApplySettings(); GameSounds.Preview(); break;
			case "lectura": Settings.SwingReadout = v == 0; break;
		}
		// Persists after every single change, since the settings card promises that it saves by
		// itself.
		Settings.Save();
	}

	// ── Controles ───────────────────────────────────────────────────────────

	private static readonly (string head, (string[] keys, string label)[] rows)[] ColPitch = {
		("Lanzar", new[] {
			(new[] { "Z", "X", "C" }, "Sus tres lanzamientos, en el orden de los naipes"),
			(new[] { "A", "D" }, "Toca: mueve el punto final un poco. Mantén: corre por el plato"),
			(new[] { "K" }, "Fijar el lanzamiento y abrir el medidor"),
		}),
		("Medidor", new[] {
			(new[] { "K" }, "1.er toque: el esfuerzo (más arriba, más velocidad)"),
			(new[] { "K" }, "2.º toque: la precisión, suelta en la línea"),
		}),
		("Teclado 2", new[] {
			(new[] { "←", "→" }, "También vale el Teclado 2: las flechas, Num/ Num* Num- y Num2 en lugar de K"),
		}),
	};

	/// <summary>
	/// Each column is a list of groups, a heading plus rows of key caps with a label, that
	/// BuildControls turns into Group controls.
	/// </summary>
	private static readonly (string head, (string[] keys, string label)[] rows)[] ColBat = {
		("Batear", new[] {
			(new[] { "K" }, "Swing un poco antes de que llegue la bola"),
			(new[] { "A", "D" }, "Mantén hasta el swing: hacia la izquierda o la derecha"),
			(new[] { "—" }, "Sin swing: en la zona es ponche; fuera, boleto"),
		}),
		("Entre turnos", new[] {
			(new[] { "B" }, "Abanico BANCA: robo, bateo y corrido, pitchout, lanzador, cambios (W/S eligen, K pulsa)"),
			(new[] { "Enter" }, "Siguiente ›: salta la espera (también K)"),
			(new[] { "Tab" }, "Box score"),
			(new[] { "F1" }, "Ayuda, antes del lanzamiento"),
			(new[] { "Esc" }, "Pausa"),
		}),
	};

	/// <summary>
	/// Rows under the diamond in the middle column, which has no heading of its own for them.
	/// </summary>
	private static readonly (string[] keys, string label)[] PlayRows = {
		(new[] { "L", "I", "J", "K" }, "Bateando: manda al corredor a esa base. Fildeando: tira a esa base"),
		(new[] { "E" }, "Bateando: ¡MANDA! a todos. Fildeando: relevo, tira al cortador"),
		(new[] { "Q" }, "Bateando: FRENA a todos. Fildeando: cambia de fildeador"),
		(new[] { "W", "A", "S", "D" }, "Fildeando: corre con tu fildeador (la atrapada es sola)"),
		(new[] { "Enter" }, "Saltar la jugada"),
	};

	/// <summary>
	/// One row per action: the text, then player one's keys, then player two's keys, laid out by
	/// BuildHotControls in two 190-pixel columns.
	/// </summary>
	private static readonly (string act, string[] j1, string[] j2)[] HotRows = {
		("Apuntar (toca: fino) · dirección del bate · correr con el fildeador", new[] { "W", "A", "S", "D" }, new[] { "↑", "←", "↓", "→" }),
		("Los tres lanzamientos", new[] { "Z", "X", "C" }, new[] { "Num/", "Num*", "Num-" }),
		("Fijar el lanzamiento · medidor · swing (antes del contacto; en la jugada es home)", new[] { "K" }, new[] { "Num2" }),
		("Bases: tirar o mandar al corredor (1ra, 2da, 3ra, home)", new[] { "L", "I", "J", "K" }, new[] { "Num6", "Num8", "Num4", "Num2" }),
		("Fildeando: cambiar de fildeador · corriendo: FRENA", new[] { "Q" }, new[] { "Num7" }),
		("Fildeando: relevo al cortador · corriendo: ¡MANDA!", new[] { "E" }, new[] { "Num9" }),
		("Abanico BANCA (robo, bateo y corrido, pitchout, lanzador, cambios)", new[] { "B" }, new[] { "Num0" }),
	};

	/// <summary>Tres columnas: Lanzar, Batear y lo que vale durante la jugada.</summary>
	private static void BuildControls(Control card, float w, float head, bool hot)
	{
		// Hot seat replaces the three-column layout with a two-player table.
		if (hot) { BuildHotControls(card, w, head); return; }
		const float gap = 24f;
		// Three equal columns between 28-pixel margins and two 24-pixel gaps: (1120 - 56 - 48) / 3
		// ≈ 338.7 px each.
		float colW = (w - 2 * 28f - 2 * gap) / 3f;
		var colPitch = UiKit.VBox(14);
		foreach (var (t, r) in ColPitch)
			colPitch.AddChild(Group(t, r, colW, 108f));
		var colBat = UiKit.VBox(14);
		foreach (var (t, r) in ColBat)
			colBat.AddChild(Group(t, r, colW, 108f));
		var colMid = UiKit.VBox(10);
		// A group with a heading and no rows, followed by the diamond, then the play rows with no
		// heading (null).
		colMid.AddChild(Group("Durante la jugada", Array.Empty<(string[], string)>(), colW, 108f));
		colMid.AddChild(new Diamond(new[] { "L", "I", "J", "K" })
		{
			// The diamond's height is 0.55 of the column width, and Diamond scales its drawing
			// from that height.
			CustomMinimumSize = new Vector2(colW, colW * 0.55f),
		});
		colMid.AddChild(Group(null, PlayRows, colW, 108f));

		// All three columns start 20 px below the title band.
		float top = head + 20f;
		colPitch.Position = new Vector2(28f, top);
		colPitch.Size = new Vector2(colW, 0);
		colBat.Position = new Vector2(28f + colW + gap, top);
		colBat.Size = new Vector2(colW, 0);
		colMid.Position = new Vector2(28f + 2 * (colW + gap), top);
		colMid.Size = new Vector2(colW, 0);
		foreach (var c in new Control[] { colPitch, colBat, colMid })
		{
			// Ignore lets clicks pass through the reference columns.
			c.MouseFilter = MouseFilterEnum.Ignore;
			card.AddChild(c);
		}
	}

	/// <summary>Los controles en hot seat: una tabla con las teclas de J1 y de J2
	/// por acción y, a la derecha, las bases de cada uno y lo compartido.</summary>
	private static void BuildHotControls(Control card, float w, float head)
	{
		const float colW = 190f;
		const float gap = 380f;
		var cols = UiKit.VBox(8);
		cols.MouseFilter = MouseFilterEnum.Ignore;
		var names = UiKit.HBox(10);
		names.MouseFilter = MouseFilterEnum.Ignore;
		// The 380-pixel spacer matches the width of the action labels below, and both boxes use a
		// separation of 10, so the names sit over the key columns.
		var firstSpace = new Control { CustomMinimumSize = new Vector2(gap, 0f), MouseFilter = MouseFilterEnum.Ignore };
		names.AddChild(firstSpace);
		foreach (string who in new[] { "J1 · Visitante", "J2 · Local" })
		{
			var n = Group(who, Array.Empty<(string[], string)>(), 190f, 190f);
			n.CustomMinimumSize = new Vector2(colW, 0f); // Para que calce con la columna.
			names.AddChild(n);
		}
		cols.AddChild(names);
		foreach (var (act, j1, j2) in HotRows)
		{
			var l = UiKit.Label(act, 15, Palette.Ink, Fonts.BodySemi);
			l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			l.CustomMinimumSize = new Vector2(380f, 0f);
			// The label is followed by two 190-pixel key columns, one per player.
			var row = UiKit.HBox(10, l, Caps(j1, colW), Caps(j2, colW));
			row.MouseFilter = MouseFilterEnum.Ignore;
			cols.AddChild(row);
		}
		float oy = head + 20f;
		cols.Position = new Vector2(28f, oy);
		card.AddChild(cols);

		var banca = UiKit.VBox(8);
		banca.MouseFilter = MouseFilterEnum.Ignore;
		banca.AddChild(Group("Bases de J1", Array.Empty<(string[], string)>(), 250f, 108f));
		banca.AddChild(new Diamond(new[] { "L", "I", "J", "K" })
		{
			CustomMinimumSize = new Vector2(250f, 130f),
		});
		banca.AddChild(Group("Bases de J2 · numérico", Array.Empty<(string[], string)>(), 250f, 108f));
		banca.AddChild(new Diamond(new[] { "6", "8", "4", "2" })
		{
			CustomMinimumSize = new Vector2(250f, 130f),
		});
		banca.AddChild(Group("De los dos", new[] {
			(new[]{"Enter"}, "Siguiente · saltar"),
			(new[]{"Tab"}, "Box score"),
			(new[]{"F1"}, "Ayuda"),
			(new[]{"Esc"}, "Pausa"),
		}, 250f, 64f));
		// The bases column is right-aligned 28 px inside the card edge, level with the table.
		banca.Position = new Vector2(w - 28f - 250f, oy);
		card.AddChild(banca);
	}

	/// <summary>
	/// A fixed-width strip of key caps, top-aligned so caps do not stretch next to wrapped text.
	/// </summary>
	private static Control Caps(string[] keys, float width)
	{
		var col = UiKit.HBox(4);
		col.CustomMinimumSize = new Vector2(width, 0);
		col.MouseFilter = MouseFilterEnum.Ignore;
		col.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		foreach (var k in keys) col.AddChild(MenuParts.Key(k));
		return col;
	}

	/// <summary>Un grupo de controles: la banda con su nombre (si lo tiene) y un
	/// renglón por acción, las teclas a la izquierda y el rótulo a la derecha.</summary>
	private static Control Group(string head, (string[] keys, string label)[] rows, float width, float keysW)
	{
		var box = UiKit.VBox(6);
		box.CustomMinimumSize = new Vector2(width, 0f);
		box.MouseFilter = MouseFilterEnum.Ignore;
		// A null heading skips the band, so the group is only rows.
		if (head != null)
		{
			var h = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
			h.AddThemeStyleboxOverride("panel", GroupHead);
			h.AddChild(UiKit.Label(head.ToUpperInvariant(), 19, Palette.OnInk, Fonts.Spaced(Fonts.Display, 1)));
			box.AddChild(h);
		}
		foreach (var (keys, label) in rows)
		{
			var caps = UiKit.HBox(4);
			caps.CustomMinimumSize = new Vector2(keysW, 0);
			caps.MouseFilter = MouseFilterEnum.Ignore;
			caps.SizeFlagsVertical = SizeFlags.ShrinkBegin;
			foreach (var k in keys) caps.AddChild(MenuParts.Key(k));
			var l = UiKit.Label(label, 15, Palette.Ink, Fonts.BodySemi);
			l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			// The label fills what the keys leave after the 10-pixel separation, for example 338.7
			// - 108 - 10 ≈ 220.7 px.
			l.CustomMinimumSize = new Vector2(width - keysW - 10f, 0f);
			var row = UiKit.HBox(10, caps, l);
			row.MouseFilter = MouseFilterEnum.Ignore;
			box.AddChild(row);
		}
		return box;
	}

	// La banda de cada grupo: tinta con el filo rojo a la izquierda.
	private static StyleBoxFlat _groupHead;
	private static StyleBoxFlat GroupHead
	{
		get
		{
			// Built on first use and then shared by every group band in every card.
			if (_groupHead != null) return _groupHead;
			_groupHead = ThemeFactory.Box(Palette.Ink, Palette.Red, 0, 0, 10, 2);
			_groupHead.BorderWidthLeft = 6;
			return _groupHead;
		}
	}

	/// <summary>Una tarjeta: cara con sombra, la banda navy de <paramref name="head"/>
	/// encima y el pie navy de <paramref name="foot"/>.</summary>
	private static Control Card(float w, float h, float head, float foot)
	{
		// Stop keeps clicks on the card from falling through; the Face child paints the card and
		// is sized to it once.
		var c = new Control { Size = new Vector2(w, h), MouseFilter = MouseFilterEnum.Stop };
		c.AddChild(new Face(head, foot) { Size = c.Size });
		return c;
	}

	private static void AddTitle(Control card, string title, string aside)
	{
		var t = UiKit.Label(title.ToUpperInvariant(), 52, Palette.OnInk, Fonts.Display);
		t.Position = new Vector2(26f, 8f);
		card.AddChild(t);
		var ap = UiKit.Label(aside, 13, new Color(Palette.OnInk, .8f), Fonts.Mono);
		var apS = ap.GetMinimumSize();
		// The aside is right-aligned 26 px from the card edge using its measured width.
		ap.Position = new Vector2(card.Size.X - 26f - apS.X, 38f);
		card.AddChild(ap);
	}

	/// <summary>Las ayudas de teclado de la tarjeta, centradas en su pie.</summary>
	private static void AddHint(Control card, float w, float h, float foot, params string[] pairs)
	{
		var hint = MenuParts.Hint(MenuParts.BandGold, new Color(Palette.OnInk, .85f), pairs);
		// Centred vertically in the footer on the assumption that the hint is 20 px tall.
		hint.Position = new Vector2(26f, h - foot + (foot - 20f) / 2f);
		card.AddChild(hint);
	}

	/// <summary>El aviso de inactividad de una partida en vivo: la cuenta atrás
	/// hasta que el que no responde queda desconectado y la IA dirige su equipo.</summary>
	public sealed partial class AwayCard : Control
	{
		/// <summary>
		/// With these sizes the card is 600 by 396 (150 + 196 + 50).
		/// </summary>
		private const float W = 600f;
		private const float Head = 150f;
		private const float Body = 196f;
		private const float Foot = 50f;

		/// <summary>
		/// Called on every answer; only the first answer also changes the status line.
		/// </summary>
		private readonly Action _answer;
		private readonly Control _card;
		private readonly Label _tag, _title, _line, _count, _unit, _text, _hint;
		private readonly Ticks _ticks;
		private Tween _tw;
		private bool _answered;
		/// <summary>
		/// -1 never matches a real count, so the next Tick always redraws.
		/// </summary>
		private int _shown = -1;
		/// <summary>
		/// Number of tick marks, fixed when a new countdown starts.
		/// </summary>
		private int _total = 30;
		private string _who = "";
		/// <summary>
		/// True when the countdown is for this player's own inactivity, false when waiting on the
		/// other player.
		/// </summary>
		public bool Mine { get; private set; }
		public bool Shown { get; private set; }

		public AwayCard(Action answer)
		{
			_answer = answer;
			ProcessMode = ProcessModeEnum.Always;
			MouseFilter = MouseFilterEnum.Stop;
			Visible = false;
			SetAnchorsPreset(LayoutPreset.FullRect);

			const float h = Head + Body + Foot;
			_card = Card(W, h, Head, Foot);
			_card.AddChild(new Ball { Position = new Vector2(508f, 34f), Size = new Vector2(64f, 64f) });

			_tag = UiKit.Label("", 13, MenuParts.BandGold, Fonts.Spaced(Fonts.DisplayBold, 2));
			_tag.Position = new Vector2(28f, 16f);
			_title = UiKit.Label("", 64, Palette.OnInk, Fonts.Display);
			_title.Position = new Vector2(26f, 30f);
			_line = UiKit.Label("", 15, new Color(Palette.OnInk, 0.9f), Fonts.MonoSemi);
			_line.Position = new Vector2(28f, 104f);
			_line.Size = new Vector2(460f, 22f);
			_line.ClipText = true;
			_line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			_count = UiKit.Label("30", 132, Palette.Red, Fonts.Display);
			_count.HorizontalAlignment = HorizontalAlignment.Right;
			_count.Position = new Vector2(16f, 152f);
			_count.Size = new Vector2(150f, 140f);
			_unit = UiKit.Label("SEGUNDOS", 13, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 2));
			_unit.HorizontalAlignment = HorizontalAlignment.Right;
			_unit.Position = new Vector2(16f, 282f);
			_unit.Size = new Vector2(150f, 18f);
			_ticks = new Ticks { Position = new Vector2(28f, 320f), Size = new Vector2(544f, 12f) };
			_text = UiKit.Label("", 17, Palette.Ink, Fonts.BodySemi);
			_text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_text.Position = new Vector2(196f, 172f);
			_text.Size = new Vector2(376f, 136f);
			_hint = UiKit.Label("", 13, new Color(Palette.OnInk, 0.85f), Fonts.MonoSemi);
			_hint.Position = new Vector2(26f, h - Foot + 15f);
			foreach (var c in new Control[] { _tag, _title, _line, _count, _unit, _ticks, _text, _hint })
				_card.AddChild(c);
			AddChild(_card);
			// Recentres on resize unless the entry tween is still moving the card.
			Resized += () => { if (_tw == null || !_tw.IsRunning()) _card.Position = Home; };
		}

		private Vector2 Home => ((Size - _card.Size) / 2f).Floor();

		public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), Veil);

		public void Open(bool mine, string who, double left)
		{
			// Same means the card is already up for the same person and role; such a call only
			// updates the countdown.
			bool same = Shown && Mine == mine && _who == who;
			Mine = mine;
			_who = who;
			Shown = true;
			if (!same)
			{
				_answered = false;
				// Rounds up after a 0.05 margin, so 30.02 s and 29.97 s both give 30 marks, never
				// fewer than 1.
				_total = Math.Max(1, (int)Math.Ceiling(left - 0.05));
				_tag.Text = mine ? "EN LÍNEA · INACTIVIDAD" : "EN LÍNEA · JUEGO DETENIDO";
				_title.Text = mine ? "¿SIGUES AHÍ?" : "UN MOMENTO";
				_text.Text = mine
					? "Llevas un rato sin tocar una tecla y el juego está detenido para los dos. Pulsa cualquier tecla para seguir jugando; si no, te desconectamos de este juego y la IA dirige tu equipo."
					: who + " lleva un rato sin tocar una tecla y el juego está detenido. Si no vuelve a tiempo, la IA dirige su equipo y el juego sigue.";
				_hint.Text = mine ? "Cualquier tecla  ·  sigo aquí" : "Esc  ·  menú de pausa";
				_shown = -1;
			}
			// Runs for both new and repeated calls; _shown was reset above for a new countdown.
			Tick(left);
			// A repeat call must not restart the fade or move the card.
			if (same) return;
			// Moved to the last child slot so it draws above its siblings.
			GetParent()?.MoveChild(this, -1);
			Visible = true;
			_tw?.Kill();
			_tw = null;
			// The same fade and 24-pixel rise as the pause menu, skipped under reduced motion.
			if (Settings.ReducedMotion) { Modulate = Colors.White; _card.Position = Home; return; }
			Modulate = new Color(1f, 1f, 1f, 0f);
			_card.Position = Home + new Vector2(0, 24);
			_tw = CreateTween().SetParallel();
			_tw.TweenProperty(this, "modulate:a", 1f, 0.24).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			_tw.TweenProperty(_card, "position", Home, 0.32).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		}

		public void Tick(double left)
		{
			// The same rounding as Open, floored at 0, so 0.04 s remaining shows 0.
			int s = Math.Max(0, (int)Math.Ceiling(left - 0.05));
			// Labels and marks change only when the whole second changes, not on every call.
			if (s == _shown) return;
			_shown = s;
			_count.Text = s.ToString();
			_unit.Text = s == 1 ? "SEGUNDO" : "SEGUNDOS";
			// After an answer, the status line keeps saying it is resuming instead of counting.
			if (!_answered) _line.Text = Mine ? $"Te desconectaremos en {s} s" : $"Esperando a {_who}… {s} s";
			_ticks.Set(s, _total);
		}

		public void Close()
		{
			// Safe to call repeatedly; the fade runs once.
			if (!Shown) return;
			Shown = false;
			_tw?.Kill();
			_tw = null;
			if (Settings.ReducedMotion) { Visible = false; return; }
			_tw = CreateTween();
			_tw.TweenProperty(this, "modulate:a", 0f, 0.18);
			_tw.TweenCallback(Callable.From(() => Visible = false));
		}

		/// <summary>
		/// Repeated input keeps calling the callback, but the line text is set only once.
		/// </summary>
		private void Answer()
		{
			if (!_answered)
			{
				_answered = true;
				_line.Text = "Reanudando…";
			}
			_answer();
		}

		public override void _Input(InputEvent e)
		{
			// Ignores everything while hidden, including during the closing fade.
			if (!Shown) return;
			if (e is InputEventKey key)
			{
				// F11 y Ctrl/Cmd+F siguen cambiando la pantalla.
				if (key.Keycode == Key.F11 || key.Keycode == Key.F && (key.CtrlPressed || key.MetaPressed)) return;
				// Esperando al otro, Esc abre el menú de pausa.
				if (!Mine && key.Keycode == Key.Escape) return;
				// All other keys are consumed, so only the screen keys and, when waiting on the
				// rival, Escape get past this card.
				GetViewport().SetInputAsHandled();
				// Only a fresh press of this player's own key counts as an answer.
				if (Mine && key.Pressed && !key.Echo) Answer();
			}
			else if (Mine && (e is InputEventMouseButton { Pressed: true } || e is InputEventJoypadButton { Pressed: true }))
				Answer();
		}

		public override void _ExitTree()
		{
			_tw?.Kill();
			_tw = null;
		}

		/// <summary>Una marca por segundo; las que quedan, en rojo.</summary>
		private sealed partial class Ticks : Control
		{
			private int _left;
			private int _total = 1;

			public Ticks() => MouseFilter = MouseFilterEnum.Ignore;

			/// <summary>
			/// Stores the remaining count and the total, with the total at least 1 so _Draw never
			/// divides by zero.
			/// </summary>
			public void Set(int left, int total)
			{
				_left = left;
				_total = Math.Max(1, total);
				QueueRedraw();
			}

			public override void _Draw()
			{
				const float gap = 4f;
				// Marks share the width minus 4-pixel gaps; 544 px and 30 marks give (544 - 116) /
				// 30 ≈ 14.3 px each.
				float w = (Size.X - gap * (_total - 1)) / _total;
				for (int i = 0; i < _total; i++)
					DrawRect(new Rect2(i * (w + gap), 0f, w, Size.Y), i < _left ? Palette.Red : new Color(Palette.Ink, 0.14f));
			}
		}
	}

	private sealed partial class Face : Control
	{
		/// <summary>
		/// Header and footer heights of the card, in pixels from its top and bottom edges.
		/// </summary>
		private readonly float _head;
		private readonly float _foot;
		private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 8, 6);
		private readonly StyleBoxFlat _shadow = ThemeFactory.Box(new Color(0.03f, 0.04f, 0.09f, 0.9f), null, 0, 6, 8, 6);
		private readonly StyleBoxFlat _navy = ThemeFactory.Box(MenuParts.Navy, null, 0, 0, 8, 6);
		private readonly StyleBoxFlat _navyFoot = ThemeFactory.Box(MenuParts.Navy, null, 0, 0, 8, 6);

		public Face(float head, float foot)
		{
			_head = head;
			_foot = foot;
			MouseFilter = MouseFilterEnum.Ignore;
			// Only the outer corners of the header and footer are rounded, so they meet the body
			// squarely.
			_navy.CornerRadiusTopLeft = _navy.CornerRadiusTopRight = 4;
			_navyFoot.CornerRadiusBottomLeft = _navyFoot.CornerRadiusBottomRight = 4;
		}

		public override void _Draw()
		{
			var s = Size;
			// The shadow is the card's own shape offset 10 px down and right, drawn first so it
			// sits behind.
			DrawStyleBox(_shadow, new Rect2(new Vector2(10f, 10f), s));
			DrawStyleBox(_box, new Rect2(Vector2.Zero, s));
			// The navy band is inset 3 px for the border and ends at head - 6, where a 6-pixel red
			// stripe fills up to head; head 150 puts the stripe at 144 to 150.
			DrawStyleBox(_navy, new Rect2(3f, 3f, s.X - 6f, _head - 9f));
			DrawRect(new Rect2(3f, _head - 6f, s.X - 6f, 6f), Palette.Red);
			// Cards built with foot 0 get no navy footer.
			if (_foot > 0f)
				DrawStyleBox(_navyFoot, new Rect2(3f, s.Y - _foot, s.X - 6f, _foot - 3f));
		}
	}

	private sealed partial class Ball : Control
	{
		public Ball() => MouseFilter = MouseFilterEnum.Ignore;

		/// <summary>
		/// A ball centred in the control with a radius of half its width.
		/// </summary>
		public override void _Draw() => DuelArt.DrawBall(this, Size / 2f, Size.X / 2f, 0.35f, 1f, true);
	}

	private sealed partial class MenuRow : Control
	{
		private readonly string _title;
		private readonly bool _last;
		private string _aside;
		private bool _on;
		/// <summary>
		/// Fill sets this through Set; Select and Activate read it.
		/// </summary>
		public bool Enabled { get; private set; } = true;

		public MenuRow(string title, string aside, bool last)
		{
			// The title is uppercased once here, while the aside can be replaced later through
			// Set.
			_title = title.ToUpperInvariant();
			_aside = aside;
			_last = last;
			MouseFilter = MouseFilterEnum.Stop;
		}

		public void Set(string aside, bool enabled)
		{
			_aside = aside;
			Enabled = enabled;
			QueueRedraw();
		}

		public void SetOn(bool on)
		{
			// Skips the redraw when nothing changed, since Select calls this on every row.
			if (_on == on) return;
			_on = on;
			QueueRedraw();
		}

		public override void _Draw()
		{
			var s = Size;
			// A disabled row never shows the focus fill, even when selected.
			bool hot = _on && Enabled;
			if (hot)
			{
				DrawRect(new Rect2(Vector2.Zero, s), FocusFill);
				DrawRect(new Rect2(0f, 0f, 10f, s.Y), Palette.Red);
			}
			// The last row has no bottom rule because the card's footer follows it.
			if (!_last) DrawRect(new Rect2(0f, s.Y - 3f, s.X, 3f), Palette.Ink);
			var c = !Enabled ? Palette.Muted : hot ? Palette.Red : Palette.Ink;
			DrawString(Fonts.Display, new Vector2(28f, s.Y / 2f + 12f), _title, HorizontalAlignment.Left, -1f, 34, c);
			var mono = Fonts.MonoSemi;
			// The aside is measured so it can be right-aligned 24 px from the row edge.
			float w = mono.GetStringSize(_aside, HorizontalAlignment.Left, -1f, 13).X;
			DrawString(mono, new Vector2(s.X - 24f - w, s.Y / 2f + 5f), _aside, HorizontalAlignment.Left, -1f, 13,
				hot ? Palette.Red : Palette.InkSoft);
		}
	}

	private sealed partial class SetRow : Control
	{
		/// <summary>
		/// Width of the value box on the right of each settings row.
		/// </summary>
		private const float ValW = 280f;
		private readonly SetItem _it;
		private readonly Action<int> _change;
		private readonly Action<int> _setVol;
		private bool _on;
		private readonly StyleBoxFlat _box = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 4, 8, 6);
		private readonly StyleBoxFlat _shadow = ThemeFactory.Box(Palette.Ink, null, 0, 4, 8, 6);
		private readonly StyleBoxFlat _cell = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 2, 8, 6);

		public SetRow(SetItem it, Action<int> change, Action<int> setVol)
		{
			_it = it;
			_change = change;
			_setVol = setVol;
			MouseFilter = MouseFilterEnum.Stop;
		}

		public void SetOn(bool on)
		{
			if (_on == on) return;
			_on = on;
			QueueRedraw();
		}

		/// <summary>
		/// Right-aligned 26 px from the edge and vertically centred; in a 654 by 84 row it starts
		/// at x = 348, y = 19.
		/// </summary>
		private Rect2 ValRect => new(Size.X - 26f - ValW, (Size.Y - 46f) / 2f, ValW, 46f);

		/// <summary>Las flechas cambian el valor y el centro avanza uno; en un
		/// volumen, la celda tocada fija el nivel.</summary>
		public void Click(Vector2 at)
		{
			// On choice rows, the left 42 px step back, the right 42 px step forward, and anywhere
			// else in the box advances one.
			var r = ValRect;
			if (!_it.Volume)
			{
				if (at.X < r.Position.X + 42f && at.X >= r.Position.X) { _change(-1); return; }
				if (at.X >= r.End.X - 42f && at.X <= r.End.X) { _change(1); return; }
				if (r.HasPoint(at)) _change(0);
				return;
			}
			const float cell = 18.5f;
			// Cells repeat every 23.5 px over the first 230 px, and hitting cell i sets level i +
			// 1; an offset of 50 gives 50 / 23.5 → 2, so level 3. A click never sets 0.
			if (at.X >= r.Position.X && at.X < r.Position.X + ValW - 50f)
				_setVol(Math.Clamp((int)((at.X - r.Position.X) / (cell + 5f)) + 1, 0, 10));
		}

		public override void _Draw()
		{
			var s = Size;
			if (_on)
			{
				DrawRect(new Rect2(Vector2.Zero, s), FocusFill);
				DrawRect(new Rect2(0f, 0f, 10f, s.Y), Palette.Red);
			}
			DrawRect(new Rect2(0f, s.Y - 3f, s.X, 3f), Palette.Ink);
			var font = Fonts.Display;
			string title = _it.Title.ToUpperInvariant();
			int size = 32;
			// Shrinks the title 2 points at a time, down to 22, until it fits left of the value
			// box; a 654-pixel row leaves 302 px.
			while (size > 22 && font.GetStringSize(title, HorizontalAlignment.Left, -1f, size).X > s.X - 26f - ValW - 46f)
				size -= 2;
			DrawString(font, new Vector2(26f, s.Y / 2f + size * 0.36f), title, HorizontalAlignment.Left, -1f, size, Palette.Ink);

			var r = ValRect;
			int v = Value(_it);
			if (!_it.Volume)
			{
				DrawStyleBox(_shadow, new Rect2(r.Position + new Vector2(3f, 3f), r.Size));
				DrawStyleBox(_box, r);
				var arrowBg = _on ? Palette.Red : Palette.PaperDark;
				var arrowFg = _on ? Palette.Card : Palette.Ink;
				DrawRect(new Rect2(r.Position + new Vector2(3f, 3f), new Vector2(39f, r.Size.Y - 6f)), arrowBg);
				DrawRect(new Rect2(r.End.X - 42f, r.Position.Y + 3f, 39f, r.Size.Y - 6f), arrowBg);
				DrawRect(new Rect2(r.Position.X + 42f, r.Position.Y, 3f, r.Size.Y), Palette.Ink);
				DrawRect(new Rect2(r.End.X - 45f, r.Position.Y, 3f, r.Size.Y), Palette.Ink);
				DrawString(font, new Vector2(r.Position.X + 13f, r.Position.Y + 34f), "‹", HorizontalAlignment.Left, -1f, 28, arrowFg);
				DrawString(font, new Vector2(r.End.X - 30f, r.Position.Y + 34f), "›", HorizontalAlignment.Left, -1f, 28, arrowFg);
				// Clamped so an out-of-range Value still picks a valid label.
				string text = _it.Values[Math.Clamp(v, 0, _it.Values.Length - 1)].ToUpperInvariant();
				// Centred in the 190 px between the two arrow zones.
				DrawString(font, new Vector2(r.Position.X + 45f, r.Position.Y + 32f), text, HorizontalAlignment.Center, 190f, 24, Palette.Ink);
				return;
			}
			const float cell = 18.5f;
			// Ten cells at the same 23.5-pixel stride that Click uses, filled up to the level; the
			// level's number is drawn in the last 44 px.
			for (int i = 0; i < 10; i++)
			{
				_cell.BgColor = i < v ? (_on ? Palette.Red : Palette.Ink) : Palette.Card;
				DrawStyleBox(_cell, new Rect2(r.Position.X + i * (cell + 5f), r.Position.Y + 8f, cell, 30f));
			}
			DrawString(font, new Vector2(r.End.X - 44f, r.Position.Y + 36f), v.ToString(), HorizontalAlignment.Right, 44f, 34, Palette.Ink);
		}
	}

	/// <summary>El diamante con la tecla de cada base.</summary>
	private sealed partial class Diamond : Control
	{
		private readonly string[] _keys;

		public Diamond(string[] keys)
		{
			_keys = keys;
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Draw()
		{
			// Drawn in a 420 by 330 design space scaled by height, then centred horizontally with
			// ox.
			float k = Size.Y / 330f;
			float ox = (Size.X - 420f * k) / 2f;
			Vector2 P(float x, float y) => new(ox + x * k, y * k);
			// Home at the bottom, then right, top and left vertices. _keys supplies the keys in
			// order: first, second, third base, then home.
			var b = new[] { P(210f, 248f), P(310f, 164f), P(210f, 80f), P(110f, 164f) };
			DrawColoredPolygon(b, Palette.PaperDark);
			DrawPolyline(new[] { b[0], b[1], b[2], b[3], b[0] }, Palette.Ink, 3f * k * 1.4f);
			Base(b[1], _keys[0], "1RA", false, k);
			Base(b[2], _keys[1], "2DA", false, k);
			Base(b[3], _keys[2], "3RA", false, k);
			Base(b[0], _keys[3], "HOME", true, k);
		}

		private void Base(Vector2 c, string key, string label, bool below, float k)
		{
			// A square turned 45 degrees: half-diagonal r = half × 1.414 puts the vertices at ±r
			// on each axis.
			float half = 26f * k * 1.25f;
			float r = half * 1.414f;
			var pts = new[] { c + new Vector2(0f, -r), c + new Vector2(r, 0f), c + new Vector2(0f, r), c + new Vector2(-r, 0f) };
			DrawColoredPolygon(pts, Palette.Card);
			DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, Palette.Ink, 3.5f * k * 1.3f);
			int keySize = (int)(26f * k * 1.3f);
			var mono = Fonts.MonoSemi;
			var ks = mono.GetStringSize(key, HorizontalAlignment.Left, -1f, keySize);
			DrawString(mono, c + new Vector2(-ks.X / 2f, keySize * 0.36f), key, HorizontalAlignment.Left, -1f, keySize, Palette.Ink);
			int labelSize = (int)(22f * k * 1.3f);
			var disp = Fonts.Spaced(Fonts.Display, 1);
			var ls = disp.GetStringSize(label, HorizontalAlignment.Left, -1f, labelSize);
			// The home label goes below its base and the others above, so none of them overlap the
			// diamond's lines.
			float y = below ? c.Y + r + labelSize + 2f : c.Y - r - 6f;
			DrawString(disp, new Vector2(c.X - ls.X / 2f, y), label, HorizontalAlignment.Left, -1f, labelSize, Palette.Red);
		}
	}
}
