/*
 * Shows one team's live lineup and bench as a modal card during a duel, and turns mouse drags or
 * keyboard choices into LineupSub requests. Load fills the rows from a LiveLineup and the runners
 * on base, and Paint restyles every row from the shared selection state (_col, _lineSel,
 * _benchSel, _lift). OnKey, the row click handlers and the drag callbacks all change that state
 * and then repaint. Every substitution, from the keyboard or the mouse, goes through Try, which
 * raises Requested only when Substitution.Check returns null. After Busy, keys, drags and drops
 * are ignored until the next Load clears the flag.
 */
using System.Collections.Generic;
using Godot;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Util;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel {
    /// <summary>La banca en el duelo: alineación y suplentes del equipo, para hacer cambios en vivo entre lanzamientos.
    /// <para/>
    /// En dos columnas: la <b>alineación</b> (los nueve puestos) y la <b>banca</b> (los suplentes disponibles y, debajo,
    /// los que ya salieron). Con el ratón se arrastra un suplente sobre un puesto (cambio defensivo o bateador emergente)
    /// o un jugador sobre otro para intercambiar sus posiciones; con el teclado se elige la fila y se confirma.
    /// <para/>
    /// <b>Entrada del teclado: por <em>seat</em> de mando</b> (<see cref='SeatKeys'/>): cada asiento lee sus propias teclas.</summary>
    public partial class BenchPanel : Control {
        public const float W = 900f;
        /// <summary>
        /// Both columns have nine row slots; lineup rows past Order.Count and bench rows past
        /// _benchRows.Count are hidden, not removed.
        /// </summary>
        const int MaxBench = 9, Rows = MaxBench;
        const float RowH = 50f, PicH = 42f;
        /// <summary>
        /// Tab relies on these being 0 and 1: LineupZone + BenchZone - _col turns 0 into 1 and 1
        /// into 0.
        /// </summary>
        const int LineupZone = 0, BenchZone = 1;

        /// <summary>
        /// Raised only from Try, after Substitution.Check accepts the change; CloseRequested comes
        /// from a click on the dim layer, Esc with nothing marked, or the seat's Bench key.
        /// </summary>
        public event System.Action<LineupSub> Requested;
        public event System.Action CloseRequested;
        /// <summary>Hay un arrastre en curso.</summary>
        public bool Dragging => _dnd.Dragging;
        readonly Team _team;
        readonly Label _title, _sub, _status, _keys, _benchHead, _close;
        /// <summary>Quién opera este panel: cada asiento lo mueve con sus propias teclas.</summary>
        Seat _seat = Seat.Solo;
        readonly PlayerDragLayer _dnd;
        /// <summary>
        /// _dropped and _refused keep the drag layer's Ended callback from wiping a status message
        /// that a drop or a refused drag has just written.
        /// </summary>
        bool _batting, _busy, _dropped, _refused;
        /// <summary>
        /// _benchAvail counts the leading _benchRows entries that can still enter; entries at or
        /// past it are players who already left the game.
        /// </summary>
        int _col, _lineSel, _benchSel, _benchAvail;
        readonly PanelContainer _card = new();
        readonly Row[] _line = new Row[Rows], _bench = new Row[Rows];
        LiveLineup _l = new();
        Player[] _bases = new Player[3];
        /// <summary>El puesto de la alineación marcado con el teclado para intercambiar posiciones (-1: ninguno).</summary>
        int _lift = -1;
        /// <summary>
        /// Available bench players come first, then departed ones, capped at MaxBench, so an index
        /// here matches the same index in _bench.
        /// </summary>
        readonly List<Player> _benchRows = new();

        public BenchPanel(Team team, int anyPlayerId) {
            _team = team;
            SetAnchorsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Ignore;
            Visible = false;

            // Un clic fuera de la tarjeta cierra el panel.
            var dim = new ColorRect {Color = new Color(DuelArt.Ink, 0.5f), MouseFilter = MouseFilterEnum.Stop};
            dim.SetAnchorsPreset(LayoutPreset.FullRect);
            // A press while a drag is in progress does not close the panel.
            dim.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && !_dnd.Dragging) CloseRequested?.Invoke(); };
            AddChild(dim);

            _card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(DuelArt.Cream, DuelArt.Ink, 3, 6, 0, 0, 5));
            _card.MouseFilter = MouseFilterEnum.Stop;
            _card.Position = new Vector2(270, 132);
            _card.CustomMinimumSize = new Vector2(W, 0);
            AddChild(_card);

            var outer = UiKit.VBox(0);
            _card.AddChild(outer);
            var head = new PanelContainer();
            head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(DuelArt.Ink, DuelArt.Ink, 0, 0, 16, 6));
            _title = UiKit.Label("", 13, DuelArt.Cream, Fonts.MonoSemi);
            _close = UiKit.Label(CloseText(Seat.Solo), 12, DuelArt.Cream, Fonts.Mono);
            head.AddChild(UiKit.HBox(8, _title, UiKit.Spacer(), _close));
            outer.AddChild(head);

            var pad = new MarginContainer();
            foreach (var (k, v) in new (string, int)[] {("margin_left", 16), ("margin_right", 16), ("margin_top", 10), ("margin_bottom", 12)})
                pad.AddThemeConstantOverride(k, v);
            outer.AddChild(pad);
            var body = UiKit.VBox(8);
            pad.AddChild(body);

            _sub = UiKit.Label("", 13, DuelArt.Soft, Fonts.Mono);
            _sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            body.AddChild(_sub);

            // El ratón suelta siempre sobre un puesto de la alineación.
            _dnd = new PlayerDragLayer(team, anyPlayerId, 44) {
                Describe = Describe, CanDrop = (d, z, i) => z == LineupZone && !_busy && (d.Zone != 0 || d.Index != i),
                Hover = OnHover, Dropped = OnDrop,
                Ended = () => { if (!_dropped && !_busy && !_refused) Status("", false); _dropped = _refused = false; },
            };
            // The layer built above accepts a drop only on a lineup row while not busy, and
            // refuses a lineup player dropped on its own slot. Ended clears the status only when
            // no drop or refusal set it, then resets both flags. It is added after the card, so
            // Godot draws it on top.
            AddChild(_dnd);

            var cols = UiKit.HBox(18);
            body.AddChild(cols);
            var left = UiKit.VBox(2); left.CustomMinimumSize = new Vector2(480, 0);
            var right = UiKit.VBox(2); right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            cols.AddChild(left); cols.AddChild(right);

            left.AddChild(UiKit.Label("ALINEACIÓN", 11, DuelArt.Red, Fonts.Spaced(Fonts.Mono, 2)));
            _benchHead = UiKit.Label("BANCA", 11, DuelArt.Red, Fonts.Spaced(Fonts.Mono, 2));
            right.AddChild(_benchHead);

            // Each row is wired with its zone and its array index, and the drag callbacks use that
            // same index to look up _line, _bench or _benchRows.
            for (int i = 0; i < Rows; i++) {
                _line[i] = MakeRow(anyPlayerId, true); left.AddChild(_line[i].Box); Wire(_line[i], LineupZone, i);
            }
            for (int i = 0; i < Rows; i++) {
                _bench[i] = MakeRow(anyPlayerId, false); right.AddChild(_bench[i].Box); Wire(_bench[i], BenchZone, i);
            }

            var foot = UiKit.VBox(2); body.AddChild(foot);
            _status = UiKit.Label("", 15, DuelArt.Ink, Fonts.BodySemi);
            _keys = UiKit.Label(KeysText(Seat.Solo), 12, DuelArt.Soft, Fonts.Mono);
            foot.AddChild(_status); foot.AddChild(_keys);
        }
        /// <summary>El rótulo de cierre en la cabecera, con la tecla del asiento.</summary>
        static string CloseText(Seat seat) => $"{SeatKeys.Label(seat, SeatAction.Bench)} / Esc · volver al duelo";


        /// <summary>Las teclas del panel, en las palabras del <b>seat</b> de mando (<see cref='SeatKeys.Label'/>).</summary>
        static string KeysText(Seat seat) {
            // Local helper so every key in the text is shown as the current seat maps it.
            string L(SeatAction a) => SeatKeys.Label(seat, a);
            return $"{L(SeatAction.RunUp)}/{L(SeatAction.RunDown)} elige · {L(SeatAction.RunLeft)}/{L(SeatAction.RunRight)} o Tab: alineación ⇄ banca · {L(SeatAction.Action)} o Enter: cambia · Esc: cerrar";
        }

        /// <summary>El seat que maneja el panel: actualiza los rótulos de cierre y de teclas.</summary>
        public void SetSeat(Seat seat) { _seat = seat; _close.Text = CloseText(seat); _keys.Text = KeysText(seat); }
        /// <summary>El seat que mueve el panel.</summary>
        public Seat KeySeat => _seat;

        /// <summary>
        /// Builds one row; the batting-order number is shown only for lineup rows. Every child
        /// ignores the mouse so clicks and drags land on Box, which Wire hooks.
        /// </summary>
        Row MakeRow(int anyPlayerId, bool lineup) {
            var box = new PanelContainer {CustomMinimumSize = new Vector2(0, RowH)};
            var h = UiKit.HBox(10);
            var num = UiKit.Label("", 20, DuelArt.Red, Fonts.Display);
            num.CustomMinimumSize = new Vector2(lineup ? 22 : 0, 0);
            num.Visible = lineup; num.HorizontalAlignment = HorizontalAlignment.Center; num.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var face = new Portrait(_team, anyPlayerId, true, PicH);
            var text = UiKit.VBox(-3); text.SizeFlagsVertical = SizeFlags.ShrinkCenter; text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var name = UiKit.Label("", 17, DuelArt.Ink, Fonts.DisplayBold); name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; name.ClipText = true;
            var line = UiKit.Label("", 11, DuelArt.Soft, Fonts.Mono);
            text.AddChild(name); text.AddChild(line);
            var tag = UiKit.Label("", 11, DuelArt.Red, Fonts.MonoSemi); tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            var pos = UiKit.Label("", 16, DuelArt.Ink, Fonts.MonoSemi);
            pos.CustomMinimumSize = new Vector2(34, 0); pos.HorizontalAlignment = HorizontalAlignment.Center; pos.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            h.AddChild(num); h.AddChild(face); h.AddChild(text); h.AddChild(tag); h.AddChild(pos);
            box.AddChild(h);
            foreach (Control c in new Control[] {h, num, text, name, line, tag, pos}) c.MouseFilter = MouseFilterEnum.Ignore;
            return new Row {Box = box, Face = face, Num = num, Name = name, Line = line, Tag = tag, Pos = pos};
        }
        /// <summary>
        /// Registers the row with the drag layer, passing zone == LineupZone as the last flag, and
        /// makes a left click move the keyboard cursor there. A click on a departed bench row
        /// (index &gt;= _benchAvail) only repaints.
        /// </summary>
        void Wire(Row r, int zone, int index) {
            r.Box.MouseDefaultCursorShape = CursorShape.Drag;
            _dnd.Wire(r.Box, zone, index, true, zone == LineupZone);
            r.Box.GuiInput += e => {
                if (!(e is InputEventMouseButton k && k.Pressed && k.ButtonIndex == MouseButton.Left)) return;
                if (zone == LineupZone) { _col = LineupZone; _lineSel = index; }
                else if (index < _benchAvail) { _col = BenchZone; _benchSel = index; }
                Paint();
            };
        }

        /// <summary>
        /// Must run before the panel is used: it replaces the lineup, the side and the runners,
        /// clears the busy flag and any marked slot, then refills both columns.
        /// </summary>
        public void Load(LiveLineup l, bool batting, Player[] bases) {
            _l = l; _batting = batting; _bases = bases; _busy = false; _lift = -1;
            _title.Text = batting ? "CAMBIOS · BATEAS" : "CAMBIOS · A LA DEFENSA";
            _sub.Text = batting
                ? "Arrastra un suplente sobre un puesto: entra como bateador emergente (o corredor, si su hombre está en base) y se queda en esa posición."
                : "Arrastra un suplente sobre un puesto (cambio defensivo), o un jugador sobre otro para cambiar sus posiciones. El BD no pasa a la defensa.";
            for (int i = 0; i < Rows; i++) {
                // Slots past the batting order stay hidden.
                var r = _line[i]; bool has = i < l.Order.Count; r.Box.Visible = has;
                if (!has) continue;
                Player p = l.Order[i];
                r.Num.Text = (i + 1).ToString(); r.Face.Apply(_team, p.Id);
                r.Name.Text = p.ShortName; r.Line.Text = Ratings(p);
                r.Pos.Text = PositionInfo.Abbr(l.Pos[i]);
                r.Tag.Text = TagFor(i, p);
                r.Box.Modulate = Colors.White;
            }
            // Los suplentes disponibles primero; detrás, mientras quepan, los que ya salieron.
            _benchRows.Clear(); _benchRows.AddRange(l.Bench);
            // With 11 available and 3 gone, _benchAvail is 9 and no departed rows fit; with 2
            // available and 3 gone, five rows show and rows 2 to 4 are tagged as departed.
            _benchAvail = System.Math.Min(MaxBench, _benchRows.Count);
            foreach (Player g in l.Gone) if (_benchRows.Count < MaxBench) _benchRows.Add(g);
            // Plural suffix only when more than one player is available.
            _benchHead.Text = l.Bench.Count != 0
                ? $"BANCA · {l.Bench.Count} DISPONIBLE{(l.Bench.Count > 1 ? "S" : "")}"
                : "BANCA · NADIE DISPONIBLE";
            for (int i = 0; i < Rows; i++) {
                var r = _bench[i]; bool has = i < _benchRows.Count; r.Box.Visible = has;
                if (!has) continue;
                Player p = _benchRows[i]; bool gone = i >= _benchAvail;
                r.Face.Apply(_team, p.Id); r.Name.Text = p.ShortName; r.Line.Text = Ratings(p);
                r.Pos.Text = PositionInfo.Abbr(p.Position);
                r.Tag.Text = gone ? "YA SALIÓ" : "";
                // Departed rows are dimmed, and so is the whole bench once the team has used its
                // change (SubUsed).
                r.Box.Modulate = gone || l.SubUsed ? new Color(1, 1, 1, 0.45f) : Colors.White;
            }
            // While batting, the cursor jumps to the next batter; on defense it keeps its place,
            // clamped. With an empty order, Max(0, -1) keeps the range at 0..0.
            _lineSel = System.Math.Clamp(batting ? l.Next : _lineSel, 0, System.Math.Max(0, l.Order.Count - 1));
            _benchSel = System.Math.Clamp(_benchSel, 0, System.Math.Max(0, _benchAvail - 1));
            // With nobody available the cursor cannot stay in the bench column.
            if (_benchAvail == 0) _col = LineupZone;
            Paint();
        }

        /// <summary>
        /// One line of batting ratings, each passed through RatingMath.Display.
        /// </summary>
        static string Ratings(Player p) {
            var b = p.Bat;
            return $"CON {RatingMath.Display(b.Contact)} · POD {RatingMath.Display(b.Power)} · VEL {RatingMath.Display(b.Speed)} · DEF {RatingMath.Display(b.Defense)}";
        }

        /// <summary>La etiqueta de un puesto de la alineación: corredor en base, al bate, o fuera de su posición.</summary>
        string TagFor(int slot, Player p) {
            // Bases are checked first, so a runner's tag wins over every other tag. The
            // null-conditional skips empty bases; base index 0 maps to first, 1 to second,
            // anything else to third.
            for (int b = 0; b < 3; b++) if (_bases[b]?.Id == p.Id) return b switch { 0 => "EN 1RA", 1 => "EN 2DA", _ => "EN 3RA" };
            if (_batting && slot == _l.Next) return "AL BATE";
            Position pos = _l.Pos[slot];
            // A player in the DH slot never gets the out-of-position tag.
            if (pos != QualeNix.Models.Position.DH && PositionInfo.OutOfPositionPenalty(p.Position, pos) > 0) return "FUERA DE POSICIÓN (" + PositionInfo.Abbr(p.Position) + ")";
            return "";
        }

        /// <summary>
        /// Error text is drawn in red, other text in ink.
        /// </summary>
        public void Status(string text, bool error) {
            _status.Text = text; _status.AddThemeColorOverride("font_color", error ? DuelArt.Red : DuelArt.Ink);
        }
        /// <summary>
        /// Blocks keys (OnKey), drag starts (Describe) and drops (CanDrop) until the next Load.
        /// </summary>
        public void Busy() { _busy = true; Status("Enviando el cambio…", false); }

        /// <summary>
        /// When the cursor is in the bench column, the lineup row at _lineSel is shaded as the slot
        /// the chosen substitute would take; the marked (_lift) row is shaded too.
        /// </summary>
        void Paint() {
            for (int i = 0; i < Rows; i++) {
                bool cursor = _col == LineupZone && i == _lineSel;
                bool target = _col == BenchZone && i == _lineSel;
                bool lifted = i == _lift;
                _line[i].Box.AddThemeStyleboxOverride("panel", Style(i, cursor, lifted | target));
            }
            for (int i = 0; i < Rows; i++)
                _bench[i].Box.AddThemeStyleboxOverride("panel", Style(i, _col == BenchZone && i == _benchSel && i < _benchAvail, false));
        }

        /// <summary>
        /// Marked rows get the highlight fill, other rows alternate fills; the cursor row gets a
        /// red border of width 2 instead of a faint width 1 one.
        /// </summary>
        static StyleBoxFlat Style(int i, bool cursor, bool marked) =>
            ThemeFactory.BoxCached(marked ? Palette.Highlight : i % 2 == 1 ? Palette.RowAlt : DuelArt.Cream,
                cursor ? DuelArt.Red : new Color(DuelArt.Ink, 0.12f), cursor ? 2 : 1, 3, 8, 3);

        /// <summary>Teclas recibidas del duelo, leídas para el <b>seat</b> que maneja el panel.</summary>
        public void OnKey(InputEventKey k) {
            // Keys are ignored mid-drag and while a change is being sent.
            if (_dnd.Dragging || _busy) return;
            // Tab always leaves the bench column but enters it only when someone is available.
            if (k.Keycode == Key.Tab) { if (_col == BenchZone || _benchAvail > 0) { _col = LineupZone + BenchZone - _col; Paint(); } return; }
            if (k.Keycode == Key.Escape) {
                // Esc primero suelta el puesto marcado; si no hay ninguno, cierra.
                if (_lift >= 0) { _lift = -1; Status("", false); Paint(); return; }
                CloseRequested?.Invoke(); return;
            }
            // Enter and Action ignore auto-repeat (Echo), so holding the key does not confirm
            // twice.
            if (SeatKeys.IsEnter(k)) { if (!k.Echo) Confirm(); return; }
            SeatActs a = SeatKeys.ActsFor(k, _seat);
            // The else-if chain handles at most one action per key even if the seat maps several
            // to it.
            if (a.Has(SeatAction.RunUp)) Move(-1);
            else if (a.Has(SeatAction.RunDown)) Move(1);
            else if (a.Has(SeatAction.RunLeft)) { if (_col == BenchZone) { _col = LineupZone; Paint(); } }
            else if (a.Has(SeatAction.RunRight)) {
                if (_benchAvail > 0 && _col == LineupZone) { _col = BenchZone; Paint(); }
                else if (_benchAvail == 0) Status("No te quedan suplentes en la banca.", true);
            }
            else if (a.Has(SeatAction.Action)) { if (!k.Echo) Confirm(); }
            else if (a.Has(SeatAction.Bench) && !k.Echo) CloseRequested?.Invoke();
        }

        /// <summary>
        /// Wraps around: with 9 lineup slots, moving up from 0 gives (0 - 1 + 9) % 9 = 8. Max(1,
        /// ...) avoids a division by zero when the order is empty.
        /// </summary>
        void Move(int d) {
            if (_col == LineupZone) _lineSel = (_lineSel + d + _l.Order.Count) % System.Math.Max(1, _l.Order.Count);
            else if (_benchAvail > 0) _benchSel = (_benchSel + d + _benchAvail) % _benchAvail;
            Paint();
        }

        /// <summary>
        /// In the bench column, Enter submits a replacement; in the lineup column it either sends
        /// the cursor to the bench (batting) or marks and swaps positions (defense).
        /// </summary>
        void Confirm() {
            if (_col == BenchZone) {
                // The substitute goes into the marked slot if one exists, otherwise into the slot
                // under the lineup cursor.
                if (_benchSel < _benchAvail)
                    Try(new LineupSub(_l.TeamId, SubKind.Replace, _lift >= 0 ? _lift : _lineSel, _benchRows[_benchSel].Id, -1));
                return;
            }
            // While batting, Enter on a lineup slot only picks it; the pinch hitter is then chosen
            // in the bench column.
            if (_batting) {
                _col = _benchAvail > 0 ? BenchZone : LineupZone;
                Status(_benchAvail > 0 ? "Elige quién batea por " + _l.Order[_lineSel].LastName + " (Enter)." : "No te quedan suplentes en la banca.", _benchAvail == 0);
                Paint(); return;
            }
            // On defense, the first Enter marks the slot, Enter on the same slot unmarks it, and
            // Enter on another slot requests a swap.
            if (_lift < 0) {
                _lift = _lineSel;
                Status(_l.Order[_lift].LastName + ": elige con quién cambia de posición (Enter), o → para un suplente.", false);
                Paint(); return;
            }
            if (_lift == _lineSel) { _lift = -1; Status("", false); Paint(); return; }
            // Swap from the marked slot to the cursor slot, passing 0 as the player id.
            Try(new LineupSub(_l.TeamId, SubKind.Swap, _lift, 0, _lineSel));
        }
        /// <summary>
        /// A blocked change only shows the reason; the marked slot is cleared only when the change
        /// is passed on.
        /// </summary>
        void Try(LineupSub s) {
            string blocked = Substitution.Check(_l, _batting, s);
            if (blocked != null) { Status(blocked, true); return; }
            _lift = -1;
            Requested?.Invoke(s);
        }

        /// <summary>Al arrastrar: rechaza lo que no sea movible, y nombra el jugador y de dónde sale.</summary>
        (int PlayerId, string Name, string Sub)? Describe(int zone, int index) {
            // Reset for every drag start so only this attempt's refusal is remembered.
            _refused = false;
            if (_busy) return null;
            // Once the change is used, nothing can be dragged.
            if (_l.SubUsed) { Status("Ya hiciste un cambio en este turno.", true); _refused = true; return null; }
            if (zone == LineupZone) {
                if (index >= _l.Order.Count) return null;
                // While batting, lineup players cannot be dragged; only a substitute can be
                // dropped on a slot.
                if (_batting) { Status("Bateando, arrastra un suplente de la banca sobre un puesto.", true); _refused = true; return null; }
                Player mv = _l.Order[index];
                return (mv.Id, mv.LastName.ToUpperInvariant(), $"{index + 1}º · {PositionInfo.Abbr(_l.Pos[index])}");
            }
            if (index >= _benchRows.Count) return null;
            Player p = _benchRows[index];
            // Departed players stay visible but cannot be picked up.
            if (index >= _benchAvail) { Status(p.LastName + " ya salió del juego: no puede volver.", true); _refused = true; return null; }
            return (p.Id, p.LastName.ToUpperInvariant(), "BANCA · " + PositionInfo.Abbr(p.Position));
        }

        /// <summary>El cambio que resulta de soltar <paramref name='d'/> sobre el puesto <paramref name='index'/>:
        /// un suplente entra en ese puesto; un jugador de la alineación intercambia su posición.</summary>
        LineupSub SubFor(PlayerDrag d, int index) {
            // Any drag that did not start in the bench is a lineup player, so it becomes a swap
            // between its slot and the target.
            if (d.Zone != BenchZone) return new LineupSub(_l.TeamId, SubKind.Swap, d.Index, 0, index);
            return new LineupSub(_l.TeamId, SubKind.Replace, index, d.PlayerId, -1);
        }

        /// <summary>Al pasar sobre un puesto: marca el destino si el cambio vale, y lo describe (o dice por qué no).</summary>
        void OnHover(PlayerDrag d, int zone, int index) {
            // Over a bench row or a negative index, the mark and the message are cleared.
            if (zone != LineupZone || index < 0) { _dnd.ClearMark(); Status("", false); return; }
            var s = SubFor(d, index);
            string blocked = Substitution.Check(_l, _batting, s);
            if (blocked != null) { _dnd.ClearMark(); Status(blocked, true); return; }
            _dnd.ShowFrame(_line[index].Box);
            // The player now in the target slot, who would move or leave.
            Player eff = _l.Order[index];
            Status(s.Kind == SubKind.Swap
                ? $"Suelta: {_l.Order[d.Index].LastName} pasa a {PositionInfo.Abbr(_l.Pos[index])} y {eff.LastName} a {PositionInfo.Abbr(_l.Pos[d.Index])}."
                : $"Suelta: entra {_benchRows[d.Index].LastName} por {eff.LastName} ({PositionInfo.Abbr(_l.Pos[index])}).", false);
        }

        /// <summary>Soltar sobre un puesto: el cambio siempre pasa por <see cref='Try'/>.</summary>
        void OnDrop(PlayerDrag d, int zone, int index) {
            // Only lineup drops count, matching CanDrop.
            if (zone != LineupZone) return;
            // Keeps Ended from clearing the message Try may have set.
            _dropped = true;
            // The keyboard cursor follows the drop so both inputs agree afterwards.
            _col = LineupZone; _lineSel = index;
            Try(SubFor(d, index));
            Paint();
        }

        /// <summary>El centro en pantalla de una fila de la alineación o de la banca.</summary>
        public Vector2 RowCenter(int zone, int index)
            => (zone == LineupZone ? _line[index] : _bench[index]).Box.GetGlobalRect().GetCenter();

        /// <summary>
        /// How many bench rows are still selectable.
        /// </summary>
        public int BenchAvailable => _benchAvail;
        public string DebugStatus => _status.Text;

        /// <summary>
        /// Holds the controls of one row so Load and Paint can update them without looking up
        /// children.
        /// </summary>
        sealed class Row {
            public required PanelContainer Box;
            public required Portrait Face;
            public required Label Num;
            public required Label Name;
            public required Label Line;
            public required Label Tag;
            public required Label Pos;
        }
    }
}
