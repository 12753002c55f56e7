/*
 * Holds the helper types nested in the history screen: holders for the loaded history data and for
 * a team page, the controls of one draft row, and small widgets. Chips and TeamFilter build their
 * Godot controls once in the constructor and afterwards only change visibility, styles or
 * modulation on those same nodes. QaFrameTimer, once in the tree, times every frame with Stopwatch
 * and files the samples under the name last given to Mark, which Report then summarises. PctBar
 * paints a two-colour bar and queues a redraw only when its fraction or its size changes.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    /// <summary>Cada dato, con su clave, si es de pitcheo, su nombre y su abreviatura.</summary>
    internal sealed record StatDef(string Key, bool Pitching, string Name, string Short);

    /// <summary>Los equipos de un jugador y sus temporadas primera y última.</summary>
    internal sealed record Span(List<int> Teams, int First, int Last);

    /// <summary>Hasta <c>max</c> logos en fila: Set muestra los equipos dados y oculta el resto.</summary>
    private sealed class Chips
    {
        /// <summary>
        /// One slot per possible logo; its length is the max given to the constructor and caps how
        /// many teams Set can show.
        /// </summary>
        private readonly TextureRect[] _r;
        public readonly HBoxContainer Root = UiKit.HBox(4);

        public Chips(int max, float h)
        {
            Root.MouseFilter = Control.MouseFilterEnum.Ignore;
            _r = new TextureRect[max];
            for (int k = 0; k < max; k++)
            {
                // Each logo is created hidden with a fixed abbreviation, and Set swaps in the real
                // team's logo before showing it.
                _r[k] = Ledger.Logo("SSP", h, h);
                _r[k].Visible = false;
                // The wrapper returned by Ledger.Link is what goes into Root, also hidden; Set
                // reaches it through GetParent, so the logo must stay that wrapper's child.
                Root.AddChild(Ledger.Link(_r[k]).With(x => x.Visible = false));
            }
        }

        public void Set(Career c, System.Collections.Generic.IReadOnlyList<int> teams)
        {
            for (int k = 0; k < _r.Length; k++)
            {
                // A null list hides every slot, and teams past max are dropped: with max 3 and
                // five teams, only teams[0..2] are shown.
                bool on = teams != null && k < teams.Count;
                _r[k].Visible = on;
                ((Control)_r[k].GetParent()).Visible = on;
                // Only shown slots look up the team, so with a null or empty list c is never read.
                if (on) Ledger.SetLogo(_r[k], c.League.Team(teams[k]).Abbr);
            }
        }
    }

    /// <summary>Mide el intervalo entre frames (hasta 20.000) y lo resume por marcas: mediana,
    /// p99, máximo y cuántos pasan de 25 ms.</summary>
    private sealed partial class QaFrameTimer : Node
    {
        /// <summary>
        /// Fixed buffer: after 20,000 samples no more are stored, though _last keeps moving.
        /// </summary>
        private readonly double[] _ms = new double[20000];
        private int _n;
        private long _last;
        /// <summary>
        /// Each mark keeps the sample index where it started; its samples run up to the next mark's
        /// index, or to _n for the last mark.
        /// </summary>
        private readonly System.Collections.Generic.List<(string Name, int From)> _marks = new();
        public string Note = "";

        public void Mark(string name)
        {
            _marks.Add((name, _n));
            Note = name;
        }

        public override void _Process(double delta)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // El intervalo tuvo lugar ANTES de esta marca: se atribuye a la última.
            if (_last != 0 && _n < _ms.Length)
            {
                // Converts the tick gap to milliseconds, e.g. 166,667 ticks at a 10 MHz frequency
                // gives about 16.7 ms. The first frame only sets _last, because _last is still 0.
                double g = (now - _last) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                _ms[_n++] = g;
                if (g > 25.0) GD.Print($"QA historia: frame de {g:0.0} ms tras «{Note}»");
            }
            _last = now;
        }

        public void Report()
        {
            for (int a = 0; a < _marks.Count; a++)
            {
                int from = _marks[a].From, to = a + 1 < _marks.Count ? _marks[a + 1].From : _n;
                // Skips marks with no samples, such as two marks made within the same frame.
                if (to <= from) continue;
                // Sorted copy of this mark's samples, so the percentiles can be read by index.
                double[] w = [.. _ms[from..to].OrderBy(x => x)];
                int over = w.Count(x => x > 25.0);
                // With 150 samples the median is w[75], p99 is w[148] ((int)(150 × 0.99)) and the
                // maximum is the last element.
                GD.Print($"QA historia perf · {_marks[a].Name}: {w.Length} frames, mediana {w[w.Length / 2]:0.0} ms, p99 {w[(int)(w.Length * 0.99)]:0.0} ms, máx {w[^1]:0.0} ms, >25 ms: {over}");
            }
        }
    }

    /// <summary>Los datos de historia cargados para la pantalla.</summary>
    internal sealed class Data
    {
        public int MaxSeries;
        public List<SeasonSummary> Seasons = new();
        public Dictionary<int, List<TeamSeasonRow>> TeamSeasons = new();
        public Dictionary<int, List<SeriesRow>> SeriesBySeason = new();
        public Dictionary<int, TeamHistorySummary> Summaries = new();
        public Dictionary<string, List<QualeNix.Persistence.LeaderRow>> Career = new();
        public Dictionary<string, List<(int Season, QualeNix.Persistence.LeaderRow Row)>> Season = new();
        public Dictionary<int, Span> Spans = new();
        public Dictionary<(int Season, int Idx), int> SeasonTeam = new();
        public List<HallOfFameEntry> Hof = new();
        public List<HallOfFameClassInfo> Votes = new();
        public Dictionary<int, StatRank> BestRank = new();
        public List<int> DraftSeasons = new();
        public Dictionary<int, List<DraftRow>> Drafts = new();
        public Dictionary<int, (int W, int L, double Pct)> Outcomes = new();
        public List<TradeRow> Trades = new();
    }

    /// <summary>La página cargada de un equipo.</summary>
    internal sealed class TeamPage
    {
        public int TeamId;
        public TeamStreak Win, Loss;
        public List<HeadToHead> H2H = new();
        public List<(string Key, QualeNix.Persistence.LeaderRow Row)> Leaders = new();
        public List<(string Key, int Season, QualeNix.Persistence.LeaderRow Row)> Records = new();
    }

    /// <summary>Una fila de draft y sus controles.</summary>
    private sealed class DraftSlot
    {
        public Alnora.Game.Ui.LedgerRow Row;
        public Label Num, Round, Pot, Now, Career, Value;
        public TextureRect Team, Via, NowTeam;
        public Control ViaBox;
        public PCell Who;
        public int PlayerId = -1;
    }

    /// <summary>Filtro por equipo: «TODOS» y un logo por equipo.
    /// Clic = filtrar; el seleccionado con recuadro, los demás al 40%.</summary>
    private sealed class TeamFilter
    {
        public int? Selected { get; private set; }
        public event System.Action Picked;
        private readonly List<(int? Id, PanelContainer Item)> _items = new();
        public readonly HBoxContainer Root = UiKit.HBox(1);

        public TeamFilter(Career c)
        {
            Root.MouseFilter = Control.MouseFilterEnum.Ignore;
            Root.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            var all = UiKit.Label("TODOS", 13, Palette.Ink, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Center);
            all.CustomMinimumSize = new Vector2(52, 26);
            all.VerticalAlignment = VerticalAlignment.Center;
            // The null entry goes first, then one logo per team in League.Teams order.
            Add(null, all);
            foreach (Team t in c.League.Teams)
                Add(t.Id, Ledger.Logo(t.Abbr, 34, 26));
            Pick(null, false);
        }

        private void Add(int? id, Control content)
        {
            var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
            // The content ignores the mouse so clicks land on the panel, which alone handles
            // input.
            content.MouseFilter = Control.MouseFilterEnum.Ignore;
            p.AddChild(content);
            // Only a left-button press picks, and each lambda keeps its own id.
            p.GuiInput += (e) => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) Pick(id); };
            Root.AddChild(p);
            _items.Add((id, p));
        }

        public void Pick(int? id, bool notify = true)
        {
            Selected = id;
            foreach (var (tid, ctrl) in _items)
            {
                bool on = tid == id;
                ctrl.AddThemeStyleboxOverride("panel", Box(on));
                ctrl.Modulate = id == null || tid == null || tid == id ? Colors.White : new Color(1, 1, 1, 0.4f);
            }
            // Picked is raised even when the same item is clicked again.
            if (notify) Picked?.Invoke();
        }

        /// <summary>
        /// Selected items get the card fill and an ink border; the others get fully transparent
        /// colours.
        /// </summary>
        private static StyleBoxFlat Box(bool on) => ThemeFactory.BoxCached(on ? Palette.Card : new Color(0, 0, 0, 0), on ? Palette.Ink : new Color(0, 0, 0, 0), 2, 4, 4, 2);
    }

    /// <summary>Barra de porcentaje: tinta hasta la fracción y rojo tenue el resto. Se redibuja
    /// solo cuando la fracción se mueve o cambia el tamaño.</summary>
    private sealed partial class PctBar : Control
    {
        /// <summary>
        /// The bar shows half until P is first set.
        /// </summary>
        private float _p = 0.5f;

        public PctBar()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore;
            // A redraw on resize keeps the split at the same fraction of the new width.
            Resized += QueueRedraw;
        }

        public float P
        {
            get => _p;
            set
            {
                // Changes smaller than 1e-4 are ignored and queue no redraw.
                if (Mathf.Abs(_p - value) < 1e-4f) return;
                _p = value;
                QueueRedraw();
            }
        }

        public override void _Draw()
        {
            // With width 200 and P 0.3, ink covers 0–60 and faded red covers 60–200.
            float x = Size.X * _p;
            DrawRect(new Rect2(0, 0, x, Size.Y), Palette.Ink);
            DrawRect(new Rect2(x, 0, Size.X - x, Size.Y), new Color(Palette.Red, 0.35f));
        }
    }
}
