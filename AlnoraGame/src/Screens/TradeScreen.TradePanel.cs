using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Util;
using QualeNix.Development;
using QualeNix.Models;
using Pos = QualeNix.Models.Position;
using QualeNix.Season;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.CardLink;

namespace Alnora.Game.Screens;

public partial class TradeScreen
{
    /// <summary>
    /// Dos paneles iguales. mine=true es tu club; false, el rival. Cada uno tiene
    /// pestañas propias, todas empiezan en Roster.
    /// </summary>
    partial class TradePanel : PanelContainer
    {
        // La lista necesita las anclas del screen (ofertas, veto, jugadores); es parcial.
        readonly TradeScreen _o;
        readonly bool _mine;
        readonly Button[] _tabs = new Button[3];
        readonly List<TradeRow> _rows = new();
        readonly List<PanelContainer> _heads = new();   // cabeceras de posición/grupo
        readonly List<Label> _headLabels = new();
        TextureRect _logo;
        Label _alert;
        VBoxContainer _list;
        // Filas que se alojan de antemano.
        const int PoolSize = 30;
        const int RowsPerStep = 4;
        int _heldAt;                       // cuántos de los escondidos ya se han soltado
        int _fillGen;
        public string Tab = "Roster";
        readonly List<Control> _held = new();   // lo de abajo se suelta al ir asomando

        public TradePanel(TradeScreen o, bool mine)
        {
            _o = o; _mine = mine;
            ClipContents = true;
            AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 3));
        }

        /// <summary>
        /// Esqueleto baratísimo: contenedores, cabecera, pestañas y la franja de avisos.
        /// Las filas se añaden aparte con <see cref="PoolSteps"/>.
        /// </summary>
        public void Skeleton()
        {
            // Skeleton is idempotent; PoolSteps, HoldBelowFold and ReleaseAll all call it first.
            if (_list != null) return;              // ya hecho: no se construye dos veces
            _list = UiKit.VBox(0);
            // Cabecera: logo, título y pestañas
            var head = UiKit.VBox(0);
            _logo = Art.Picture(null, 30, 40);
            var title = UiKit.HBox(8,
                Wrap(_logo),
                Ui.Help.WithHelp(UiKit.Label(_mine ? "Ofreces" : "Pides", 22, Palette.Ink, Fonts.Display), "piezas"),
                UiKit.Spacer());
            for (int i = 0; i < Tabs.Length; i++)
            {
                var b = new Button { FocusMode = Control.FocusModeEnum.None };
                b.AddThemeFontOverride("font", Fonts.DisplayBold);
                b.AddThemeFontSizeOverride("font_size", 15);
                string t = Tabs[i];
                // t is a copy made on each pass of the loop, so each button keeps its own tab
                // name.
                b.Pressed += () => { Tab = t; Fill(); };
                // Picks y Sub-23 llevan su explicación.
                if (t == "Picks") Help.WithHelp(b, "picks");
                else if (t == "Sub-23") Help.WithHelp(b, "sub23");
                _tabs[i] = b;
                title.AddChild(b);
            }
            var p = new MarginContainer();
            foreach (var (s, v) in new[] { ("left", 10), ("right", 10), ("top", 7), ("bottom", 7) })
                p.AddThemeConstantOverride("margin_" + s, v);
            p.AddChild(title);
            head.AddChild(p);
            head.AddChild(UiKit.Rule(2));
            _alert = Help.WithHelp(UiKit.Label("", 13, Palette.Red, Fonts.BodySemi), "roster");
            _alert.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            var alertBox = new PanelContainer { Visible = false };
            alertBox.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(Palette.Red, 0.1f), null, 0, 0, 10, 6));
            alertBox.AddChild(_alert);
            head.AddChild(alertBox);
            var scroll = UiKit.Scroll(_list);
            scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
            head.AddChild(UiKit.Expand(scroll));
            AddChild(head);
        }

        /// <summary>
        /// Aloja las filas una a una, con <c>yield return</c> entre medias, para que el
        /// movimiento siga repartiéndose aunque aquí se pinte la lista.
        /// </summary>
        public IEnumerable<bool> PoolSteps()
        {
            Skeleton();
            yield return true;
            while (_heads.Count < Groups.Length) HeadAt(_heads.Count).Visible = false;
            yield return true;
            // The pool only fills up to PoolSize; RowAt still grows it later if a tab needs more
            // rows.
            while (_rows.Count < PoolSize)
            {
                var r = new TradeRow(_o) { Visible = false };
                try
                {
                    // The yield sits inside try so that, if the enumerator is disposed here, the
                    // finally still runs for a row that never got a parent.
                    yield return true;
                    _rows.Add(r);
                    _list.AddChild(r);
                }
                finally
                {
                    // Si la pantalla se cierra a media construcción, la fila queda sin
                    // padre y se entrega al recolector en lugar de liberarla al momento.
                    if (GodotObject.IsInstanceValid(r) && r.GetParent() == null)
                        NodeReaper.Bury(r);
                }
                yield return true;
            }
        }

        /// <summary>
        /// The team is read each time, so a change of rival in the screen shows up on the next
        /// fill.
        /// </summary>
        int Team => _mine ? _o.UserTeam : _o.Rival;

        /// <summary>
        /// Esconde lo que queda bajo el pliegue y lo suelta con
        /// <see cref="Release"/>.
        /// </summary>
        public void HoldBelowFold(float fold)
        {
            Skeleton();
            // Everything held from an earlier call is shown first, so it counts towards the height
            // and can be held again.
            ReleaseAll();
            // La altura se toma antes de esconder: con todo oculto el cálculo da cualquier cosa.
            float y = 0, total = 0;
            int n = _list.GetChildCount();
            for (int i = 0; i < n; i++) if (_list.GetChild(i) is Control c && c.Visible) total += c.GetCombinedMinimumSize().Y;
            // A child is held only if its top starts past the fold. The one that straddles the
            // fold stays visible.
            for (int i = 0; i < n; i++)
                if (_list.GetChild(i) is Control c && c.Visible)
                {
                    if (y > fold) _held.Add(c);
                    y += c.GetCombinedMinimumSize().Y;
                }
            // Nothing lies below the fold. The minimum height stays at zero, as ReleaseAll left
            // it.
            if (_held.Count == 0) return;
            foreach (var c in _held) c.Visible = false;
            // Se reserva la altura total mientras lo escondido sigue oculto.
            _list.CustomMinimumSize = new Vector2(0, total);
        }

        /// <summary>
        /// Suelta hasta <paramref name="n"/> de los escondidos. Devuelve si queda
        /// algo por enseñar; al acabar se limpia la reserva.
        /// </summary>
        public bool Release(int n)
        {
            // With nothing held this returns false at once. With n at zero or below, nothing is
            // shown and it returns true while items remain.
            if (_heldAt >= _held.Count) return false;
            for (int i = 0; i < n && _heldAt < _held.Count; i++)
            {
                var c = _held[_heldAt++];
                // A freed control is skipped but still counted, so the index always moves forward.
                if (GodotObject.IsInstanceValid(c)) c.Visible = true;
            }
            if (_heldAt < _held.Count) return true;
            ReleaseAll();
            return false;
        }

        void ReleaseAll()
        {
            // This may run before the skeleton exists; Skeleton makes sure _list is there before
            // its minimum size is reset.
            Skeleton();
            while (_heldAt < _held.Count)
            {
                if (GodotObject.IsInstanceValid(_held[_heldAt])) _held[_heldAt].Visible = true;
                _heldAt++;
            }
            _held.Clear();
            _heldAt = 0;
            // Sin nada escondido, la lista vuelve a su altura natural.
            _list.CustomMinimumSize = Vector2.Zero;
        }

        /// <summary>Rellena la lista según la pestaña y deja el resto escondido.</summary>
        public void Fill() { foreach (var _ in FillSteps()) { } }

        /// <summary>
        /// Rellena la lista en rebanadas de <see cref="RowsPerStep"/> filas, con
        /// <c>yield return</c> entre medias. La generación corta la pasada vieja si el
        /// usuario cambia de pestaña a medias.
        /// </summary>
        public System.Collections.Generic.IEnumerable<bool> FillSteps()
        {
            ReleaseAll();
            // Each pass takes a new generation number. Fill drains its own pass at once, and in
            // doing so also cuts off any sliced pass still being stepped from outside.
            int gen = ++_fillGen;
            int step = 0;
            var c = _o.Career; var L = c.League; int team = Team;
            var t = L.Team(team);
            _logo.Texture = Art.Logo(t.Abbr);
            Alnora.Game.Ui.CardLink.Point(_logo, Alnora.Game.Ui.CardRef.Team(team));
            // Cada pestaña muestra cuántos elementos tiene.
            int[] counts = {
                L.ActiveRoster(team).Count(),
                RosterAI.Sub23Squad(L, team, c.State.Year).Count(),
                Trades.PicksOwnedBy(c.State, L, team).Count,
            };
            for (int i = 0; i < Tabs.Length; i++)
            {
                // The counts array follows the same order as Tabs: roster, Sub-23, picks. Both
                // must change together.
                _tabs[i].Text = $"{Tabs[i].ToUpperInvariant()} {counts[i]}";
                bool on = Tabs[i] == Tab;
                _tabs[i].AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 9, 2));
                _tabs[i].AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(on ? Palette.Ink : Palette.PaperDark, Palette.Ink, 2, 4, 9, 2));
                _tabs[i].AddThemeColorOverride("font_color", on ? Palette.Card : Palette.Ink);
                _tabs[i].AddThemeColorOverride("font_hover_color", on ? Palette.Card : Palette.Ink);
            }
            // Solo en tu panel: lo que falta arreglar en el roster para poder avanzar.
            if (_mine)
            {
                var issues = c.RosterIssues;
                _alert.Text = issues.Count > 0 ? "Para avanzar: " + string.Join(" ", issues) : "";
                // The alert's parent is the tinted box, so hiding it hides the whole strip.
                _alert.GetParent<Control>().Visible = issues.Count > 0;
            }
            yield return true;
            // The generation was taken before the first yield, so any later Fill or FillSteps call
            // bumps _fillGen and this older pass stops here instead of overwriting the newer list.
            if (gen != _fillGen) yield break;   // ya se ha vuelto a pulsar otra pestaña
            int ri = 0;                          // filas usadas
            int hi = 0;                          // cabeceras usadas
            int idx = 0;                         // orden en el VBox

            if (Tab == "Picks")
            {
                foreach (var p in Trades.PicksOwnedBy(c.State, L, team))
                {
                    var r = RowAt(ri++);
                    r.ShowPick(p, p.OriginalTeamId == team ? "Propio" : "Recibido de " + L.Team(p.OriginalTeamId).Abbr,
                        Trades.ProjectedNumber(c, p));
                    // Pooled nodes are moved into content order from the top. The unused ones end
                    // up after idx and are hidden at the end.
                    _list.MoveChild(r, idx++);
                    // step counts rows across all groups, so the pause comes after every fourth
                    // row overall (rows 4, 8, 12…), not per group.
                    if (++step % RowsPerStep == 0)
                    {
                        yield return true;
                        if (gen != _fillGen) yield break;
                    }
                }
            }
            else
            {
                bool s23 = Tab == "Sub-23";
                // Sub-23 lista la plantilla de jóvenes; el resto, el roster activo.
                var pool = s23 ? RosterAI.Sub23Squad(L, team, c.State.Year).ToList() : L.ActiveRoster(team).ToList();
                // El límite de 25 solo apremia en el roster principal.
                bool over = _mine && !s23 && pool.Count > 25;
                // The shortage checks always use the active roster, even on the Sub-23 tab,
                // because they decide who to call up.
                var roster = L.ActiveRoster(team).ToList();
                // Minimums checked: 2 catchers, 11 pitchers and 12 position players.
                bool shortC = roster.Count(x => x.Position == Pos.C) < 2;
                bool shortP = roster.Count(x => x.IsPitcher) < 11;
                bool shortH = roster.Count(x => !x.IsPitcher) < 12;
                bool s23Over = _mine && c.Sub23Excess > 0;

                foreach (var (name, pred) in Groups)
                {
                    var ps = pool.Where(pred).ToList();
                    if (ps.Count == 0) continue;
                    // Sub-23: primero los de más potencial; el resto, por salario.
                    ps = s23 ? ps.OrderBy(p => PlayerText.GradeIndex(p.PotentialGrade)).ThenBy(p => p.LastName).ToList()
                             : ps.OrderByDescending(p => p.Contract.Salary).ThenBy(p => p.LastName).ToList();
                    var head = HeadAt(hi++);
                    _headLabels[hi - 1].Text = $"{name} · {ps.Count}";
                    _list.MoveChild(head, idx++);
                    foreach (var p in ps)
                    {
                        // Roster por encima del límite: se propone bajar o liberar a quien no rompa el mínimo.
                        string why = null;
                        // over is false on the Sub-23 tab, so this rule only applies to the main
                        // roster.
                        if (_mine && over && !Trades.BreaksMinimum(L, team, p))
                            why = c.CanSendDown(p) == null ? "Bajar" : "Liberar";
                        // Si al roster le faltan receptores, pitchers o bateadores, se propone subir.
                        if (_mine && s23 && ((shortC && p.Position == Pos.C)
                            || (shortP && p.IsPitcher) || (shortH && !p.IsPitcher)))
                            why = "Subir";
                        // Si la Sub-23 va sobrada, el resto se propone liberar.
                        if (_mine && s23 && why == null && s23Over) why = "Liberar";
                        var row = RowAt(ri++);
                        row.ShowPlayer(p, t, why);
                        _list.MoveChild(row, idx++);
                        if (++step % RowsPerStep == 0)
                        {
                            yield return true;
                            if (gen != _fillGen) yield break;
                        }
                    }
                }
            }
            // Rows and headers left over from a longer earlier list are hidden, not removed, so
            // they can be reused.
            for (int i = ri; i < _rows.Count; i++) _rows[i].Visible = false;
            for (int i = hi; i < _heads.Count; i++) _heads[i].Visible = false;
        }

        /// <summary>
        /// Filas con contenido, a la vista o retenidas bajo el pliegue. El presupuesto de
        /// movimiento visual lo lleva este número y no el total alojado.
        /// </summary>
        public int VisibleRows
        {
            get
            {
                int n = 0;
                // Held rows are hidden but still count, because they hold content that will be
                // released.
                foreach (var r in _rows) if (r.Visible || _held.Contains(r)) n++;
                return n;
            }
        }

        /// <summary>
        /// Relee el estado de cada fila visible sin volver a rellenar la lista. Antes
        /// suelta todo lo retenido.
        /// </summary>
        public void Refresh()
        {
            ReleaseAll();
            foreach (var row in _rows) if (row.Visible) row.UpdateState();
        }

        TradeRow RowAt(int i)
        {
            // When a tab has more entries than the pool, new rows are created here and added at
            // the end of the list.
            while (_rows.Count <= i) { var r = new TradeRow(_o); _rows.Add(r); _list.AddChild(r); }
            _rows[i].Visible = true;
            return _rows[i];
        }

        /// <summary>Cabecera de posición/grupo. Se reutilizan igual que las filas.</summary>
        PanelContainer HeadAt(int i)
        {
            while (_heads.Count <= i)
            {
                var lb = UiKit.Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.Display, 2));
                var box = new PanelContainer();
                var sb = ThemeFactory.BoxCached(Palette.Card, new Color(Palette.Ink, 0.12f), 0, 0, 10, 3);
                box.AddThemeStyleboxOverride("panel", sb);
                box.AddChild(lb);
                _heads.Add(box); _headLabels.Add(lb); _list.AddChild(box);
            }
            _heads[i].Visible = true;
            return _heads[i];
        }
    }
}
