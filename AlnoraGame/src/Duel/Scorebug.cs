using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>
/// The broadcast scorebug — one ticket-stub card, three panels, all drawn here: the league
/// wordmark stub, the away/home rows, the inning/outs/bases right stub, and the line score
/// that opens beside the body when the game ends. Runs and home runs tear a stub off their
/// team's row, outs slide in their own stub, and queued beats play one after another.
/// </summary>
public partial class Scorebug : Control
{
    public static readonly Vector2 Origin = new(24f, 50f);
    public const float W = 760f, H = 470f;                 // drawn card, layout px
    public const float SnW = 88f, BodyW = 150f, StW = 120f; // the three spans; total 358
    public const float TH = 104f;                          // the ticket's height
    public const float LineW = 178f;                       // the line-score box's width
    public const float LineShift = 174f;                   // how far the right stub moves out when the line score opens
    private enum EvKind { Run, Homer, Out, Inning }

    // One queued transition — runs batch into one event, so a three-run rally tears once
    // as "+3 CARRERAS".
    private sealed class Ev
    {
        public EvKind K;
        public int Team, N;           // team index: 0 away, 1 home
        public int Total;             // running score after the runs
        public int Outs;              // the out's count (1..3)
        public Player Batter;         // the home run's batter
        public string Word;           // the out's word (null for none)
        public int PrevInning;        // the closing half's number…
        public bool PrevBottom;       // …and side
        public float At;              // the beat's timebase (Ms() from it)
        public bool Open;             // whether the body was open when the beat started
        public Rect2 Row;             // the row rect the stub tears from
        public bool ScoreSet;         // the score digit's one-shot set
        public bool RollSet;          // the inning roll's one-shot To()
        public float T, Exit;         // the beat's total length, and the exit phase's start (ms)
    }

    // The host's ticket frame; a free-standing bug has `open` false forever.
    private bool _open;
    private readonly Chan _bx = new(0f), _by = new(0f);    // ticket frame at the rise
    private readonly Chan _snF = new(1f), _stF = new(1f);  // spans' show factors — hidden stubs step aside
    private readonly Chan _line = new(0f);                 // line score, opens wide on game close

    private string _jornada = "";
    private string _kicker = "PARTIDO RÁPIDO";  // the stub's tiny kicker
    private bool _practice;
    private readonly string[] _rec = { "0-0", "0-0" };
    private int _inning = 1, _outs;
    private bool _bottom, _final;
    private bool _synced;
    private readonly int[] _score = new int[2];
    private readonly bool[] _bases = new bool[3];
    private IReadOnlyList<int> _lineA = Array.Empty<int>(), _lineH = Array.Empty<int>();
    private int _lineUptoInning = 1;               // cells painted up to this inning
    private bool _lineUptoBottom;                  // …and through its bottom half
    private readonly Roller[] _scoreRoll = { new(), new() };  // 38 px dígitos
    private readonly Roller _innRoll = new();               // 29 px "3RA"
    private readonly Chan _tri = new(0f);                  // 0 ▲ … 1 ▼
    private readonly bool[] _baseOn = new bool[3];
    private readonly float[] _baseAt = { -9f, -9f, -9f };  // each base's pop start
    private readonly bool[] _outOn = new bool[3];
    private readonly bool[] _pipOn = new bool[3];
    private readonly float[] _outAt = { -9f, -9f, -9f };
    private readonly float[] _pipAt = { -9f, -9f, -9f };
    private int _outsShown;
    private readonly bool[] _baseShown = new bool[3];      // base pips drawn
    private float _chadAt = -9f;
    private int _chadBase;
    private readonly bool[] _chadDue = new bool[3];        // bases filled while open — the chad punch waits for close

    private Ev _ev;
    private readonly List<Ev> _queue = new();
    // Runs gather before they tear in: each new run only adds to the pending count and bumps
    // the clock below, so a rally batches into one beat.
    private readonly int[] _gather = new int[2];      // runs pending this burst
    private readonly int[] _hrAbsorb = new int[2];    // home-run runs the running score already counts
    private readonly float[] _gatherAt = new float[2]; // clock of each team's last new run
    private const float Gather = 0.15f;  // idle before a gathered burst is queued
    private bool _holdRuns;
    private readonly BugTab _tab = new();  // the body's right lip: idle pulse / event words
    private float _msgUntil = -1f;        // an event's word holds the tab before the idle pulse returns

    private readonly RunStub _runStub = new();
    private readonly HomerStub _hrStub = new();
    private readonly OutStub _outStub = new();

    // The ticket is painted into an offscreen viewport and shown through a texture.
    private readonly SubViewport _bakeVp = new() { Disable3D = true, TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled, Size2DOverrideStretch = true };
    private readonly TicketCanvas _canvas;
    private readonly TextureRect _bakeTex;
    private float _bakeK = -1f;

    // The torn row's state while a beat plays.
    private float _rowHide = -1f;
    private int _rowTeam = -1;
    private float _rowLift, _rowPop;
    private float _logoS = 1f;
    private float _holeA;
    private CanvasItem _ci;

    private Texture2D _alnora;
    private bool _texReady;
    public static string Ord(int n) { return n < OrdUp.Length ? OrdUp[n] : n + "MA"; }

    private readonly Team[] _team = new Team[2];
    private readonly Texture2D[] _logo = new Texture2D[2], _wm = new Texture2D[2];
    private readonly Color[] _flood = new Color[2], _extrude = new Color[2];

    private static readonly BugArt.ShapeBuf SnShape = new(BugArt.TicketShape(88f, 104f, false, true));
    private static readonly BugArt.ShapeBuf BodyShape = new(BugArt.TicketShape(150f, 104f, true, true));
    private static readonly BugArt.ShapeBuf StShape = new(BugArt.TicketShape(120f, 104f, true, false));
    private static readonly Vector2[] Dia = new Vector2[5];
    private static readonly Vector2[] Dia4 = new Vector2[4];
    private static readonly string[] Nums = Enumerable.Range(0, 100).Select(i => i.ToString()).ToArray();
    private static readonly string[] OrdUp = { "", "1RA", "2DA", "3RA", "4TA", "5TA", "6TA", "7MA", "8VA", "9NA" };
    public static readonly Rect2 BakeArea = new(0f, 26f, 600f, 146f);
    private static readonly BugArt.K[] HoleA = { new BugArt.K(0f, 0f, null), new BugArt.K(150f, 0f, null), new BugArt.K(200f, 1f, null) };
    private static readonly string[] SideTxt = { "VISITA", "LOCAL" };
    private static readonly string[] LineHd = { "1", "2", "3", "4", "5", "6", "7", "8", "9" };
    private static readonly Vector2[] Tri3 = new Vector2[3];
    private static readonly StyleBoxFlat EdgeRed = ThemeFactory.Box(BugArt.Red, BugArt.Red, 0, 3, 0, 0, 0);
    private static readonly StyleBoxFlat EdgePaper = ThemeFactory.Box(BugArt.PaperDark, BugArt.PaperDark, 0, 3, 0, 0, 0);
    private static readonly StyleBoxFlat Hl = ThemeFactory.Box(BugArt.Highlight, BugArt.Highlight, 0, 2, 0, 0, 0);

    public Scorebug(Team away, Team home)
    {
        _team[0] = away; _team[1] = home;
        MouseFilter = MouseFilterEnum.Ignore;
        for (int i = 0; i < 2; i++) { _flood[i] = BugArt.Flood(_team[i]); _extrude[i] = BugArt.Extrude(_team[i], _flood[i]); }
        AddChild(_bakeVp);
        _bakeVp.AddChild(_canvas = new TicketCanvas(this));
        AddChild(_bakeTex = new TextureRect { Texture = _bakeVp.GetTexture(), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, Position = BakeArea.Position, Size = BakeArea.Size, MouseFilter = MouseFilterEnum.Ignore });
        _bakeTex.TextureFilter = TextureFilterEnum.Linear;
        AddChild(_tab);
        AddChild(_runStub);
        AddChild(_hrStub);
        AddChild(_outStub);
        HideFx();
        RequestArt(away, home);
    }

    // The bug's art decodes on the loader; it is requested as soon as the teams are known.
    public static void RequestArt(Team away, Team home)
    {
        foreach (Team t in new[] { away, home })
        {
            string ABBR = t.Abbr;
            Art.Request(Art.LogoPath(ABBR));
            Art.Request(Art.WordmarkPath(ABBR));
            Art.Request(Art.CapMarkPath(ABBR));
        }
        Art.Request(AlnoraWm);
        Art.StartPending();
    }

    // Warms the home-run stub's art for a batter ahead of time.
    public void Prewarm(Team t, int playerId)
    {
        _hrStub.Prewarm(t, playerId);
    }

    private const string AlnoraWm = "res://assets/league/ALNORA_wordmark_compact.png";

    private void TakeArt()
    {
        if (_texReady || !IsInsideTree()) return;
        _texReady = true;
        for (int i = 0; i < 2; i++) { _logo[i] = Art.Logo(_team[i].Abbr); _wm[i] = Art.Wordmark(_team[i].Abbr); }
        _alnora = Art.Tex(AlnoraWm);
    }

    public override void _Ready()
    {
        SetProcess(false);
        TakeArt();
        Wake();
    }

    public void SetMode(string jornada, string recAway, string recHome, string eventName = null)
    {
        _practice = jornada == null;
        _jornada = jornada ?? "PRÁCTICA";
        _kicker = "PARTIDO RÁPIDO";
        if (_practice && eventName != null && eventName.Length > 0)
        {                      // an event's name: the kicker is all but its last word, which the stub shows large
            string ev = eventName;
            int sp = ev.LastIndexOf(' ');
            _kicker = sp > 0 ? ev[..sp].ToUpperInvariant() : "";
            _jornada = (sp > 0 ? ev[(sp + 1)..] : ev).ToUpperInvariant();
        }

        _rec[0] = _practice ? "0-0" : recAway; _rec[1] = _practice ? "0-0" : recHome;
        QueueRedraw();
        Bake();
    }

    // Brings the bug up to the game's state. A new half-inning (or the first sync) snaps;
    // within a half, new runs gather, new outs queue and bases punch in.
    public void Sync(int inning, bool bottom, int away, int home, int outs, bool[] bases, string outWord = null)
    {
        // After Final nothing moves the board again.
        if (_final) return;
        TakeArt();
        // The first sync, or any change of half-inning reaching here, snaps the board instead of
        // playing beats.
        if (!_synced || inning != _inning || bottom != _bottom)
        {
            Snap(inning, bottom, away, home, outs, bases);
            return;
        }
        for (int t = 0; t < 2; t++)
        {
            int v = t == 0 ? away : home;
            int d = v - _score[t];
            if (d > 0)
            {
                _score[t] = v;
                // A home run's runs were already counted when its beat was queued, so they are
                // taken out of the score jump first; only the remainder gathers as plain runs.
                // Example: hrAbsorb 2, score jumps by 3 → 2 absorbed, 1 run gathers.
                int absorbed = Math.Min(d, _hrAbsorb[t]);
                _hrAbsorb[t] -= absorbed;
                if (absorbed < d) GatherRun(t, d - absorbed);
                // While a run or home-run beat for this row plays or waits, the digit is left
                // alone; the beat sets it at its 1000 ms mark and again at its end.
                if (!RowBusy(t)) _scoreRoll[t].To(Nums2(v));
            }
            else if (d < 0)
            {
                _score[t] = v;
                _scoreRoll[t].Set(Nums2(v));
            }
        }
        // Outs past three are clamped; each new out from the last count up to this one queues its
        // own beat, and only the first of them carries the out's word.
        int o = Math.Min(3, outs);
        for (int i = _outs; i < o; i++)
            Enqueue(new Ev { K = EvKind.Out, Outs = i + 1, Team = _bottom ? 1 : 0, Word = i == _outs ? outWord : null });
        // Outs that went down fade now rather than waiting for a beat.
        if (o < _outs)
            for (int i = o; i < _outs; i++) { _outOn[i] = false; _outAt[i] = Now; _pipOn[i] = false; _pipAt[i] = Now; }
        _outs = o;
        for (int i = 0; i < 3; i++)
        {
            // With three outs the bases always read empty, whatever the caller passes.
            bool on = o < 3 && bases[i];
            if (on == _bases[i]) continue;
            _bases[i] = on;
            if (on)
            {
                // While the body is open the chad punch is deferred to SetOpen(false), since the
                // chad is never drawn while open.
                if (!_open) PunchBase(i);
                else _chadDue[i] = true;
            }
            else
            {
                _chadDue[i] = false;
                // Only a base whose pip is drawn needs a fade; an unshown one just clears.
                if (_baseShown[i]) { _baseShown[i] = false; _baseOn[i] = false; _baseAt[i] = Now; }
            }
        }
        Wake();
    }

    // Sets the whole board at once, no beats.
    private void Snap(int inning, bool bottom, int away, int home, int outs, bool[] bases)
    {
        _synced = true;
        _inning = inning; _bottom = bottom;
        _score[0] = away; _score[1] = home;
        _outs = Math.Min(3, outs);
        _innRoll.Set(Ord(inning));
        _tri.Set(bottom ? 1 : 0);
        _scoreRoll[0].Set(Nums2(away));
        _scoreRoll[1].Set(Nums2(home));
        for (int i = 0; i < 3; i++)
        {
            _bases[i] = _outs < 3 && bases[i];
            _baseShown[i] = _baseOn[i] = _bases[i];
            _baseAt[i] = -9f;
            _chadDue[i] = false;
            _outOn[i] = _pipOn[i] = i < _outs;
            _outAt[i] = _pipAt[i] = -9f;
        }
        _hrAbsorb[0] = _hrAbsorb[1] = 0;
        _gather[0] = _gather[1] = 0;
        _tab.Set(Idle(), Now, true);
        Wake();
    }

    private static string Nums2(int n) { return n < 0 || n >= Nums.Length ? n.ToString() : Nums[n]; }

    // A base fills: its pip pops and the chad punches out of the diamond.
    private void PunchBase(int i)
    {
        if (_baseShown[i]) return;
        _baseShown[i] = true;
        _baseOn[i] = true;
        // Each base starts its pop 60 ms after the one before, so bases filled together pop in
        // turn, e.g. third base starts at Now + 0.12 s.
        _baseAt[i] = Now + i * 0.06f;
        _chadAt = Now;
        _chadBase = i;
    }

    // Opens the body while the game plays, folds it back when it closes.
    public void SetOpen(bool open)
    {
        if (open == _open) return;
        _open = open;
        _bx.Go(open ? -88f : 0f, 0.45f, BugArt.EIO);
        _by.Go(open ? -16f : 0f, 0.45f, BugArt.EIO);
        _snF.Go(open ? 0f : 1f, 0.35f, open ? BugArt.EIn : BugArt.EOut, open ? 0f : 0.1f);   // the stubs step aside as it opens
        _stF.Go(open ? 0f : 1f, 0.35f, open ? BugArt.EIn : BugArt.EOut, open ? 0f : 0.1f);
        if (!open)
            for (int i = 0; i < 3; i++)
                if (_chadDue[i]) { _chadDue[i] = false; PunchBase(i); _baseAt[i] = DuelArt.Now + 0.45f + i * 0.06f; _chadAt = DuelArt.Now + 0.45f; }  // bases filled while open punch once it has closed
        // An event's word still holding the tab is not overwritten by the idle pulse.
        if (_msgUntil < 0 && !_final) _tab.Set(Idle(), DuelArt.Now);
        Wake();
    }

    // The idle pulse's words.
    private string Idle()
    {
        return _final ? "FINAL" : !_open ? "● EN VIVO" : "● EN JUEGO";
    }

    // An event's word: the tab's lip line for `hold` seconds.
    private void Msg(string text, float hold)
    {
        _tab.Set(text, DuelArt.Now);
        _msgUntil = DuelArt.Now + hold;
        Wake();
    }

    // While held, gathered runs are not queued.
    public void HoldRuns(bool hold)
    {
        _holdRuns = hold;
        Wake();
    }

    // A run joins a team's pending burst. It never tears by itself: it waits for the burst to settle.
    private void GatherRun(int t, int n)
    {
        _gather[t] += n;
        _gatherAt[t] = DuelArt.Now;
        // While runs are held they never queue, so the tab shows the running count here instead,
        // e.g. three quick runs read "+3 CARRERAS".
        if (_holdRuns) Msg(_gather[t] == 1 ? "+1 CARRERA" : $"+{_gather[t]} CARRERAS", 2.3f);
    }

    // A home run jumps the queue; its runs are absorbed so they don't tear again as plain runs.
    public void HomeRun(Player batter, Team team, int runs)
    {
        // Any team whose Id is not the home team's counts as away.
        int t = team.Id == _team[1].Id ? 1 : 0;
        _hrAbsorb[t] += runs;
        // Total already includes the home run's runs, because Sync has not yet raised the score;
        // the runs are recorded in hrAbsorb so that Sync does not tear them again.
        Enqueue(new Ev { K = EvKind.Homer, Team = t, N = runs, Batter = batter, Total = _score[t] + runs }, true);
    }

    // ---- team box + gather reel ------------------------------------------------------
    private bool RowBusy(int t)
    {
        // A team row is busy while a run or home-run beat for it plays or waits, or runs are
        // still gathering; the score then rolls when the beat reaches it.
        if (_holdRuns) return false;
        // `is` binds tighter than `&&`, so this reads (Run or Homer) and same team.
        if (_ev != null && _ev.K is EvKind.Run or EvKind.Homer && _ev.Team == t) return true;
        foreach (Ev e in _queue)
            if (e.K is EvKind.Run or EvKind.Homer && e.Team == t) return true;
        return _gather[t] > 0;
    }

    // ---- events ----------------------------------------------------------------------
    public void InningChange(int prevInning, bool prevBottom, int inning, bool bottom, int away, int home)
    {
        if (_final) return;     // a stale half-inning can't re-open a FINAL
        TakeArt();
        // Cutting drops pending runs and outs for the old half, but home runs and inning beats
        // stay queued.
        CutForSideChange();     // a queued home run for the half that just ended still tears in

        var beat = new Ev { K = EvKind.Inning, Team = bottom ? 1 : 0,
            PrevInning = prevInning, PrevBottom = prevBottom };
        _inning = inning; _bottom = bottom;
        for (int t = 0; t < 2; t++)
        { int v = t == 0 ? away : home; if (v != _score[t]) { _score[t] = v; _scoreRoll[t].To(Nums2(v)); } }
        for (int i = 0; i < 3; i++)
        {
            // Out lights and pips fade 90 ms apart, first out first.
            if (_outOn[i]) { _outOn[i] = false; _outAt[i] = DuelArt.Now + i * 0.09f; }   // the lit outs fade in turn
            if (_pipOn[i]) { _pipOn[i] = false; _pipAt[i] = DuelArt.Now + i * 0.09f; }
            _bases[i] = false; _chadDue[i] = false;          // the new half's bases are empty
            if (_baseShown[i]) { _baseShown[i] = false; _baseOn[i] = false; _baseAt[i] = DuelArt.Now + i * 0.06f; }
        }
        _outs = 0;
        _hrAbsorb[0] = _hrAbsorb[1] = 0;
        // The inning beat goes to the front so the side change plays before anything still queued.
        Enqueue(beat, true);
    }

    // Cuts a playing side-change beat short.
    public void SkipSideChange()
    {
        // Moving the beat's start back by its length makes Ms reach T on the next frame, so it
        // ends there and rolls the inning.
        if (_ev is { K: EvKind.Inning } b && Ms(b) < b.T) b.At = DuelArt.Now - b.T / 1000f;
        Wake();
    }

    // The game is over: the board settles, the line score opens and the tab reads FINAL.
    public void Final(int innings, int away, int home, IReadOnlyList<int> lineAway, IReadOnlyList<int> lineHome)
    {
        TakeArt();
        CutForSideChange();
        // Queued beats are dropped and the playing one is abandoned without EndEvent; HideFx
        // clears its stubs and the torn row is put back.
        _queue.Clear();
        _ev = null;
        HideFx();
        ResetRow();
        _final = true;
        _open = false;
        _bx.Go(0f, 0.45f, BugArt.EIO);
        _by.Go(0f, 0.45f, BugArt.EIO);
        _snF.Go(1f, 0.35f, BugArt.EOut);
        _stF.Go(1f, 0.35f, BugArt.EOut);
        _score[0] = away; _score[1] = home;
        _scoreRoll[0].To(Nums2(away));
        _scoreRoll[1].To(Nums2(home));
        _lineA = lineAway; _lineH = lineHome;
        // At least one inning is painted even if zero innings are passed.
        _lineUptoInning = Math.Max(innings, 1);
        _lineUptoBottom = true;
        _innRoll.To(Ord(Math.Max(1, innings)));
        // The line score starts opening 0.2 s after the stubs begin to slide back.
        _line.Go(1f, 0.45f, BugArt.EIO, 0.2f);
        for (int i = 0; i < 3; i++) _outOn[i] = _pipOn[i] = false;
        for (int i = 0; i < 3; i++) _bases[i] = _baseShown[i] = _baseOn[i] = false;
        _msgUntil = -1f;
        _tab.Set("FINAL", Now);
        Wake();
    }

    // Drops queued runs and outs, clears gathered runs and sends a playing beat to its exit.
    private void CutForSideChange()
    {
        for (int i = _queue.Count - 1; i >= 0; i--)
            if (_queue[i].K is EvKind.Run or EvKind.Out) _queue.RemoveAt(i);
        _gather[0] = _gather[1] = 0;
        Ev ev = _ev;
        // A playing beat already past its exit phase is left to finish; otherwise it is jumped to
        // its exit so the stub returns to the row.
        if (ev != null && ev.K != EvKind.Inning && Ms(ev) < ev.Exit) ev.At = Now - ev.Exit / 1000f;
        // Digits roll to the settled score since the gathered runs that would have set them are
        // gone.
        for (int t = 0; t < 2; t++) _scoreRoll[t].To(Nums2(_score[t]));
    }

    private void Enqueue(Ev e, bool front = false)
    {
        if (front) _queue.Insert(0, e);
        else _queue.Add(e);
        Wake();
    }

    /// <summary>
    /// Milliseconds since the beat started; a start pushed into the past makes the beat run ahead.
    /// </summary>
    private static float Ms(Ev e) { return (Now - e.At) * 1000f; }

    private static float Now => DuelArt.Now;

    private Rect2 RowRect(int t)
    {
        Vector2 o = Origin + new Vector2(_bx.Value, _by.Value);
        // Row rects follow the ticket frame's current offset; the home row sits 50 px below the
        // away row.
        return new Rect2(o.X + SnW, o.Y + (t == 1 ? 54 : 4), BodyW, 46f);
    }

    private void Start(Ev e)
    {
        _ev = e;
        e.At = Now;
        e.Open = _open;
        // An out tears over the batting row, whatever Team the beat was queued with.
        e.Row = RowRect(e.K == EvKind.Out ? (_bottom ? 1 : 0) : e.Team);
        switch (e.K)
        {
            case EvKind.Run:
                // T is the beat's full length; Exit is where the stub begins returning, both in
                // ms.
                e.T = 2400f; e.Exit = 1800f;
                _runStub.Setup(e.N, e.Total, _flood[e.Team], _wm[e.Team], e.Open);
                Msg(e.N == 1 ? "+1 CARRERA" : $"+{e.N} CARRERAS", 2.3f);
                break;
            case EvKind.Homer:
                e.T = 3400f; e.Exit = 2600f;
                _hrStub.Setup(e.Batter, _team[e.Team], e.N, e.Total, _flood[e.Team], _extrude[e.Team], _wm[e.Team], e.Open);
                Msg("¡JONRÓN!", 2.3f);
                break;
            case EvKind.Out:
                e.T = 1200f; e.Exit = 900f;
                _outStub.Setup(e.Outs, e.Open, e.Word);
                if (e.Outs >= 1 && e.Outs <= 3)
                {
                    _outOn[e.Outs - 1] = true; _outAt[e.Outs - 1] = Now;
                    _pipOn[e.Outs - 1] = true; _pipAt[e.Outs - 1] = Now;
                }
                break;
            case EvKind.Inning:
                e.T = 450f; e.Exit = 450f;
                break;
        }
    }

    private void Wake()
    {
        if (IsInsideTree()) SetProcess(true);
        QueueRedraw();
        Bake();
    }

    public override void _Process(double delta)
    {
        // Frame steps are capped at 0.1 s so a stall does not jump animations to their end.
        float dt = (float)Math.Min(delta, 0.1);
        float now = Now;
        // Non-short-circuit | so every channel steps this frame, even once one reports busy.
        bool busy = _bx.Step(dt) | _by.Step(dt) | _snF.Step(dt) | _stF.Step(dt) | _line.Step(dt) | _tri.Step(dt);
        busy |= _scoreRoll[0].Busy(now) | _scoreRoll[1].Busy(now) | _innRoll.Busy(now);
        if (_msgUntil >= 0f && now >= _msgUntil) { _msgUntil = -1f; _tab.Set(Idle(), now); }
        busy |= _msgUntil >= 0f | _tab.Step(now, _bx.Value, _by.Value, _open, _pipOn, _pipAt);
        for (int i = 0; i < 3; i++)
            busy |= now - _baseAt[i] < 0.45f || now - _outAt[i] < 0.45f || now - _pipAt[i] < 0.45f;
        // The chad's fall runs 800 ms; 0.85 s keeps processing until it has drawn its last frame.
        busy |= now - _chadAt < 0.85f;
        for (int t = 0; t < 2; t++)
        {
            if (_gather[t] <= 0) continue;
            busy = true;
            // A burst queues only once no new run has come for Gather (0.15 s), so a rally tears
            // once with its full count.
            if (!_holdRuns && now - _gatherAt[t] >= Gather)
            {
                // Total is read now, so it is the score when the burst settles, not when its first
                // run arrived.
                Enqueue(new Ev { K = EvKind.Run, Team = t, N = _gather[t], Total = _score[t] });
                _gather[t] = 0;
            }
        }
        if (_ev == null && _queue.Count > 0)
        {
            Ev next = _queue[0];
            _queue.RemoveAt(0);
            Start(next);
        }
        Ev ev = _ev;
        if (ev != null)
        {
            busy = true;
            // Once it has shown for 300 ms, an out jumps to its exit if another beat is waiting,
            // so queued outs do not stack their full 900 ms holds.
            if (ev.K == EvKind.Out && _queue.Count > 0 && Ms(ev) > 300f && Ms(ev) < ev.Exit) ev.At = now - ev.Exit / 1000f;  // an out yields early to a waiting beat
            StepEvent(ev, Ms(ev));
            // Ms is read again after StepEvent, which may have moved At.
            if (Ms(ev) >= ev.T) { EndEvent(ev); _ev = null; }
        }
        QueueRedraw();
        Bake();
        // Processing stops only with nothing animating, playing or queued; Wake turns it back on.
        if (!busy && _ev == null && _queue.Count == 0) SetProcess(false);
    }

    private void EndEvent(Ev e)
    {
        if (e.K is EvKind.Run or EvKind.Homer)
            _scoreRoll[e.Team].Set(Nums2(_score[e.Team]));
        else if (e.K == EvKind.Inning && !_final)
        {
            // The inning beat clears the line score outright.
            _line.Set(0f);
            _innRoll.Set(Ord(_inning));
            _tri.Set(_bottom ? 1 : 0);
        }
        ResetRow();
        HideFx();
    }

    // Puts a torn team row, its logo and the hole back.
    private void ResetRow()
    {
        _rowTeam = -1;
        _rowHide = 0f;
        _rowLift = 0f;
        _rowPop = 0f;
        _logoS = 1f;
        _holeA = 0f;
    }

    private void HideFx()
    {
        _runStub.Visible = _hrStub.Visible = _outStub.Visible = false;
    }

    private void StepEvent(Ev e, float ms)
    {
        switch (e.K)
        {
            case EvKind.Run:
                StepTear(e, ms, _runStub, 320f, 112f, e.Open ? new Vector2(24f, 150f) : new Vector2(110f, 150f), 1.06f, -3f, 0);
                break;
            case EvKind.Homer:
                StepTear(e, ms, _hrStub, 470f, 150f, e.Open ? new Vector2(24f, 162f) : new Vector2(40f, 172f), 1.05f, -2f, 0);
                _hrStub.Step(ms, e.Exit);
                break;
            case EvKind.Out:
                StepOut(e, ms);
                break;
            case EvKind.Inning:
                StepInning(e, ms);
                break;
        }
        if (e.K is EvKind.Run or EvKind.Homer && !e.ScoreSet && ms >= 1000f)
        {
            e.ScoreSet = true;
            _scoreRoll[e.Team].Set(Nums2(e.Total));
        }
    }

    // A stub tears off the row, flies to its rest, wobbles, and returns to the row at the exit.
    private void StepTear(Ev e, float ms, Control stub, float w, float h, Vector2 rest, float wobS, float wobRot, int mode)
    {
        float exit = e.Exit;
        Rect2 row = e.Row;
        // The stub starts at row width, e.g. a 150 px row and a 320 px run stub begin at scale
        // 0.47.
        float s0 = row.Size.X / w;
        // Fly: idle for 161 ms, snaps out over 319 ms, holds until exit, then springs back over
        // 300 ms.
        float fly = ms < 161f ? 0f : ms < 480f ? BugArt.Snap.Y((ms - 161f) / 319f) : ms < exit ? 1f : ms < exit + 300f ? 1f - BugArt.Back.Y((ms - exit) / 300f) : 0f;
        // The wobble peaks when the stub lands at 480 ms and settles by 600 ms.
        float wob = ms < 161f ? 0f : ms < 480f ? BugArt.Snap.Y((ms - 161f) / 319f) : ms < 600f ? 1f - BugArt.CssIO.Y((ms - 480f) / 120f) : 0f;
        Vector2 pos = row.Position.Lerp(rest, fly) + new Vector2(-6f, -4f) * wob;
        float scale = Mathf.Lerp(s0, 1f, fly) * (1f + (wobS - 1f) * wob);
        stub.Visible = ms >= 161f && ms < exit + 320f;
        stub.Position = pos;
        stub.Scale = new Vector2(scale, scale);
        stub.Rotation = Mathf.DegToRad(wobRot * wob);
        _rowTeam = e.Team;
        // The hole under the torn row fades in from 150 to 200 ms, then out over the 40 ms after
        // exit + 280.
        _holeA = ms < exit + 280f ? BugArt.Kf(ms, HoleA) : ms < exit + 320f ? 1f - (ms - exit - 280f) / 40f : 0f;
        _rowHide = ms >= 150f && ms < exit + 300f ? 1f : 0f;
        _rowLift = ms < 150f ? BugArt.EOut.Y(ms / 150f) : 0f;
        // When the row returns it pops 8% larger and eases back over 240 ms.
        _rowPop = ms >= exit + 300f && ms < exit + 560f ? (ms < exit + 320f ? 0.08f : 0.08f * (1f - BugArt.CssOut.Y((ms - exit - 320f) / 240f))) : 0f;
        // The logo shrinks away as the stub lifts, then overshoots to 1.2 on the row's return
        // before settling at 1.
        _logoS = ms < 120f ? 1f
            : ms < 240f ? 1f - BugArt.EIn.Y((ms - 120f) / 120f)
            : ms < exit + 300f ? 0f
            : ms < exit + 460f ? 1.2f * BugArt.EOut.Y((ms - exit - 300f) / 160f)
            : ms < exit + 560f ? 1.2f - 0.2f * (ms - exit - 460f) / 100f
            : 1f;
        if (stub is RunStub run) run.Step(ms, exit);
    }

    // The out stub slides in over the batting row, pops, then slides out and fades.
    private void StepOut(Ev e, float ms)
    {
        Rect2 row = e.Row;
        // The out stub enters from 60 px right, overshoots to -10, settles at 0, and leaves 50 px
        // right after exit.
        float dx = ms < 1f ? 60f
            : ms < 200f ? 60f - 70f * BugArt.Snap.Y(ms / 200f)
            : ms < 280f ? -10f + 10f * BugArt.CssIO.Y((ms - 200f) / 80f)
            : ms < e.Exit ? 0f
            : ms < e.Exit + 250f ? 50f * BugArt.EIn.Y((ms - e.Exit) / 250f)
            : 50f;
        float alpha = ms < e.Exit ? 1f : ms < e.Exit + 250f ? 1f - BugArt.EIn.Y((ms - e.Exit) / 250f) : 0f;
        _outStub.Visible = alpha > 0f;
        _outStub.Position = new Vector2(row.Position.X - 2f + dx, row.Position.Y - 3f);
        _outStub.Modulate = new Color(1f, 1f, 1f, alpha);
        _outStub.Pop = ms < 200f ? 1f
            : ms < 300f ? 1f + 0.25f * BugArt.EOut.Y((ms - 200f) / 100f)
            : ms < 400f ? 1.25f - 0.25f * BugArt.CssIO.Y((ms - 300f) / 100f)
            : 1f;
        _outStub.QueueRedraw();
    }

    private void StepInning(Ev e, float ms)
    {
        // The inning roll and triangle flip start once, on the beat's first frame.
        if (e.RollSet) return;
        e.RollSet = true;
        _innRoll.To(Ord(_inning));
        _tri.Go(_bottom ? 1 : 0, 0.35f, BugArt.EIO);
    }

    private static Font FDisp => Fonts.Display;
    private static Font FMono => Fonts.Mono;
    private static Font FMonoSemi => Fonts.MonoSemi;

    public override void _Draw()
    {
        _ci = this;
        DrawChad(Now);
    }

    internal void PaintTicket(CanvasItem ci)
    {
        _ci = ci;
        float now = Now;
        Vector2 o = Origin + new Vector2(_bx.Value, _by.Value);
        float lo = _line.Value;
        if (lo > 0.002f) DrawLineScore(o, lo);
        float sn = _snF.Value;
        if (sn > 0.01f)
        {
            // The stub scales horizontally from its right edge, so as sn falls to 0 it folds
            // toward the body.
            _ci.DrawSetTransformMatrix(new Transform2D(new Vector2(sn, 0f), new Vector2(0f, 1f), o + new Vector2(SnW * (1f - sn), 0f)));
            DrawSnStub();
        }
        _ci.DrawSetTransform(o + new Vector2(SnW, 0f));
        DrawBody(now);
        float st = _stF.Value;
        if (st > 0.01f)
        {
            // 238 is SnW + BodyW; the right stub rides out by LineShift as the line score opens
            // beneath it.
            _ci.DrawSetTransformMatrix(new Transform2D(new Vector2(st, 0f), new Vector2(0f, 1f), o + new Vector2(238f + LineShift * lo, 0f)));
            DrawRightStub(now);
        }
        _ci.DrawSetTransform(Vector2.Zero);
    }

    private void DrawSnStub()
    {
        SnShape.Draw(_ci, BugArt.Card, 4f, 1f);
        if (_alnora != null)
        {
            Vector2 sz = _alnora.GetSize();
            float h = 30f;
            float w = sz.X / Math.Max(1f, sz.Y) * h;
            // Logos wider than 76 px are capped and the height follows the aspect ratio.
            if (w > 76f) { w = 76f; h = w * sz.Y / sz.X; }
            _ci.DrawTextureRect(_alnora, new Rect2(41f - w / 2f, 9f + (30f - h) / 2f, w, h), false);
        }
        if (!_practice)
        {
            Font label = Fonts.Spaced(FMonoSemi, 2);
            CenterText(label, 8, "JORNADA", 40.5f, BugArt.Base(label, 8, 44f), BugArt.Muted);
            CenterText(FDisp, 44, _jornada, 40.5f, BugArt.Base(FDisp, 44, 55f), BugArt.Ink);
            return;
        }
        CenterText(FMonoSemi, 7, _kicker, 40.5f, BugArt.Base(FMonoSemi, 7, 57f), BugArt.Muted);
        Font disp = Fonts.Spaced(FDisp, 1);
        // Event words wider than 74 px at size 19 drop to size 16.
        int size = BugArt.Width(disp, 19, _jornada) > 74f ? 16 : 19;
        CenterText(disp, size, _jornada, 40.5f, BugArt.Base(disp, size, 71f), BugArt.Red);
    }

    private void CenterText(Font f, int size, string s, float cx, float baseline, Color c)
    {
        _ci.DrawString(f, new Vector2(cx - BugArt.Width(f, size, s) / 2f, baseline), s, HorizontalAlignment.Left, -1f, size, c);
    }

    private void DrawBody(float now)
    {
        BodyShape.Draw(_ci, BugArt.Card, 4f, 1f);
        if (_snF.Value > 0.5f)
            _ci.DrawDashedLine(new Vector2(0f, 8f), new Vector2(0f, 96f), BugArt.Card, 3.5f, 3f);
        _ci.DrawRect(new Rect2(24f, 51f, 120f, 1.5f), new Color(BugArt.Ink, 0.22f));
        for (int t = 0; t < 2; t++)
        {
            float y0 = t == 1 ? 54 : 4;
            bool hidden = _rowTeam == t && _rowHide > 0f;
            if (_rowTeam == t && _holeA > 0f)
            {
                Rect2 hole = new(3f, y0 + 2f, 144f, 42f);
                _ci.DrawRect(hole, new Color(BugArt.PaperDark, 0.92f * _holeA));
                DrawDashedRect(hole, new Color(BugArt.Ink, _holeA), 2f);
            }
            if (hidden) continue;
            float lift = _rowTeam == t ? _rowLift : 0f;
            float pop = _rowTeam == t ? _rowPop : 0f;
            float sc = 1f + 0.04f * lift + pop;
            // The row scales and lifts about its centre (75, y0 + 23) in body space.
            _ci.DrawSetTransformMatrix(GetCanvasTransformLocal(new Vector2(75f, y0 + 23f), sc, -4f * lift));
            DrawRow(t, y0, now);
            // The body's base transform is restored for the next row.
            _ci.DrawSetTransform(Origin + new Vector2(_bx.Value + SnW, _by.Value));
        }
    }

    // The body's transform, scaled by `sc` about `c` and lifted by `dy`.
    private Transform2D GetCanvasTransformLocal(Vector2 c, float sc, float dy)
    {
        Vector2 o = Origin + new Vector2(_bx.Value + SnW, _by.Value);
        return new Transform2D(new Vector2(sc, 0f), new Vector2(0f, sc), o + c + new Vector2(0f, dy) - c * sc);
    }

    private void DrawRow(int t, float y0, float now)
    {
        bool atBat = (_bottom ? 1 : 0) == t && !_final;
        Rect2 edge = new(5f, y0 + 4f, 15f, 38f);
        _ci.DrawStyleBox(atBat ? EdgeRed : EdgePaper, edge);
        Font side = Fonts.Spaced(FMonoSemi, 1);
        string txt = SideTxt[t];
        float tw = BugArt.Width(side, 7, txt);
        _ci.DrawSetTransformMatrix(GetCanvasTransformLocalRot(edge.GetCenter(), -Mathf.Pi / 2f));
        _ci.DrawString(side, new Vector2(-tw / 2f, BugArt.Mid(side, 7, 0f)), txt, HorizontalAlignment.Left, -1f, 7, atBat ? BugArt.Card : BugArt.Soft);
        _ci.DrawSetTransform(Origin + new Vector2(_bx.Value + SnW, _by.Value));

        Texture2D logo = _logo[t];
        if (logo != null)
        {
            float k = _rowTeam == t ? _logoS : 1f;
            Vector2 sz = logo.GetSize();
            float h = 32f;
            float w = sz.X / Math.Max(1f, sz.Y) * h;
            if (w > 42f) { w = 42f; h = w * sz.Y / sz.X; }
            w *= k; h *= k;
            if (w > 0.5f)
                _ci.DrawTextureRect(logo, new Rect2(45f - w / 2f, y0 + 23f - h / 2f, w, h), false);
        }
        else
        {
            string abbr = _team[t].Abbr;
            int size = 20;
            CenterText(FDisp, size, abbr, 45f, BugArt.Mid(FDisp, size, y0 + 23f), Color.FromHtml(_team[t].PrimaryColor));
        }
        Font rec = Fonts.Spaced(FMonoSemi, 1);
        _ci.DrawString(rec, new Vector2(68f, BugArt.Base(rec, 7, y0 + 10f)), "G-P", HorizontalAlignment.Left, -1f, 7, BugArt.Muted);
        _ci.DrawString(FMonoSemi, new Vector2(68f, BugArt.Base(FMonoSemi, 10, y0 + 19f)), _rec[t], HorizontalAlignment.Left, -1f, 10, BugArt.Soft);
        _scoreRoll[t].Draw(_ci, FDisp, 38, 144f, true, BugArt.Mid(FDisp, 38, y0 + 25f), BugArt.Ink, now);
    }

    // The body's transform, rotated by `rot` about `c`.
    private Transform2D GetCanvasTransformLocalRot(Vector2 c, float rot)
    {
        Vector2 o = Origin + new Vector2(_bx.Value + SnW, _by.Value);
        return new Transform2D(rot, o + c);
    }

    private void DrawDashedRect(Rect2 r, Color c, float w)
    {
        _ci.DrawDashedLine(r.Position, new Vector2(r.End.X, r.Position.Y), c, w, 4f);
        _ci.DrawDashedLine(new Vector2(r.End.X, r.Position.Y), r.End, c, w, 4f);
        _ci.DrawDashedLine(r.End, new Vector2(r.Position.X, r.End.Y), c, w, 4f);
        _ci.DrawDashedLine(new Vector2(r.Position.X, r.End.Y), r.Position, c, w, 4f);
    }

    private void DrawRightStub(float now)
    {
        StShape.Draw(_ci, BugArt.Card, 4f, 1f);
        _ci.DrawDashedLine(new Vector2(0f, 8f), new Vector2(0f, 96f), BugArt.Card, 3.5f, 3f);

        // the half-inning triangle flips from ▲ to ▼
        float tx = 22.5f, ty = 27f;
        // The triangle's height goes through cos: ▲ at 0, flat at 0.5 (skipped), ▼ at 1.
        float flip = MathF.Cos(_tri.Value * Mathf.Pi);
        Tri3[0] = new Vector2(tx + 7f, ty - 6f * flip);
        Tri3[1] = new Vector2(tx + 14f, ty + 6f * flip);
        Tri3[2] = new Vector2(tx, ty + 6f * flip);
        if (Math.Abs(flip) > 0.05f) _ci.DrawColoredPolygon(Tri3, BugArt.Red);
        _innRoll.Draw(_ci, FDisp, 29, 43.5f, false, BugArt.Mid(FDisp, 29, 28f), BugArt.Ink, now);

        Vector2 home = new(36f, 72f);
        float r = 14.4f;
        Dia[0] = home + new Vector2(0f, -r);
        Dia[1] = home + new Vector2(r, 0f);
        Dia[2] = home + new Vector2(0f, r);
        Dia[3] = home + new Vector2(-r, 0f);
        Dia[4] = Dia[0];
        _ci.DrawPolyline(Dia, new Color(BugArt.Ink, 0.28f), 1.4f, true);
        for (int i = 0; i < 3; i++)
        {
            // Bases go first at right, second at top, third at left of the diamond.
            Vector2 at = i == 0 ? home + new Vector2(r, 0f) : i == 1 ? home + new Vector2(0f, -r) : home + new Vector2(-r, 0f);
            Diamond(at, 8.5f, BugArt.Ink);
            Diamond(at, 5.95f, BugArt.Card);
            float p = Pop(now, _baseAt[i], _baseOn[i]);
            if (p > 0.01f) Diamond(at, 4.2f * p, new Color(BugArt.Red, Math.Min(1f, p)));
        }

        Font label = Fonts.Spaced(FMonoSemi, 1);
        _ci.DrawString(label, new Vector2(62f, BugArt.Base(label, 8, 60f)), "OUTS", HorizontalAlignment.Left, -1f, 8, BugArt.Muted);
        for (int i = 0; i < 3; i++)
            BugArt.Pip(_ci, new Vector2(67.5f + i * 15, 80f), 5.5f, 1.8f, BugArt.Ink, BugArt.Card, BugArt.Red, Pop(now, _outAt[i], _outOn[i]));
    }

    private void Diamond(Vector2 c, float h, Color col)
    {
        Dia4[0] = c + new Vector2(0f, -h);
        Dia4[1] = c + new Vector2(h, 0f);
        Dia4[2] = c + new Vector2(0f, h);
        Dia4[3] = c + new Vector2(-h, 0f);
        _ci.DrawColoredPolygon(Dia4, col);
    }

    // A pip's fill: pops in over 380 ms when lit, fades out over 260 ms when cleared.
    public static float Pop(float now, float at, bool on)
    {
        float dt = now - at;
        if (on)
        {
            if (dt < 0f) return 0f;
            return dt >= 0.38f ? 1f : 0.3f + 0.7f * BugArt.EOut.Y(dt / 0.38f);
        }
        if (dt < 0f) return 1f;
        return dt >= 0.26f ? 0f : 1f - 0.7f * BugArt.EIn.Y(dt / 0.26f);
    }

    private void DrawLineScore(Vector2 b, float lo)
    {
        float x0 = b.X + SnW + BodyW - 4f;
        float reach = 4f + LineShift * lo;
        // The box grows with the line channel but never past LineW.
        Rect2 box = new(x0, b.Y, Math.Min(LineW, reach + 4f), TH);
        _ci.DrawRect(new Rect2(box.Position + new Vector2(0f, 4f), box.Size), BugArt.Ink);
        _ci.DrawRect(box, BugArt.Ink);
        _ci.DrawRect(new Rect2(box.Position.X, box.Position.Y + 2.5f, box.Size.X, 99f), BugArt.Card);
        // Nine columns show at most; past nine innings the window slides, e.g. through the 11th it
        // shows 3 to 11.
        int first = Math.Max(_lineUptoInning, 9) - 8;
        Font f = FMonoSemi;
        for (int i = 0; i < 9; i++)
        {
            float cx = x0 + 8f + i * 18 + 9f;
            if (cx + 9f > x0 + reach) break;
            int inn = first + i;
            string hd = inn <= 9 ? LineHd[inn - 1] : Nums2(inn);
            _ci.DrawString(f, new Vector2(cx - BugArt.Width(f, 8, hd) / 2f, BugArt.Base(f, 8, b.Y + 3f)), hd, HorizontalAlignment.Left, -1f, 8, BugArt.Muted);
            for (int k = 0; k < 2; k++)
            {
                // A cell counts as played before the painted-up-to inning, or in it for the away
                // row, or for the home row once its bottom is through.
                bool played = inn < _lineUptoInning || inn == _lineUptoInning && (k == 0 || _lineUptoBottom);
                bool current = inn == _lineUptoInning;
                float cy = b.Y + (k == 1 ? 54 : 4) + 23f;
                if (current) _ci.DrawStyleBox(Hl, new Rect2(cx - 9f, cy - 11f, 18f, 22f));
                IReadOnlyList<int> line = k == 0 ? _lineA : _lineH;
                // A played cell with no entry shows "X" for the home side after the final, else
                // "0"; an unplayed cell shows a dot.
                string v = played ? (inn - 1 < line.Count ? Nums2(line[inn - 1]) : _final && k == 1 ? "X" : "0") : "·";
                _ci.DrawString(FDisp, new Vector2(cx - BugArt.Width(FDisp, 18, v) / 2f, BugArt.Mid(FDisp, 18, cy)), v, HorizontalAlignment.Left, -1f, 18, played ? BugArt.Ink : new Color(BugArt.Ink, 0.25f));
            }
        }
    }

    // The punched-out chad falls from its base and fades.
    private void DrawChad(float now)
    {
        float ms = (now - _chadAt) * 1000f;
        // The chad is never drawn while the body is open; the deferred punch in SetOpen covers
        // that case.
        if (ms < 0f || ms > 800f || _open) return;
        // The chad follows the right stub's shift so it falls from the drawn diamond.
        Vector2 o = Origin + new Vector2(_bx.Value + SnW + BodyW + LineShift * _line.Value, _by.Value);
        float r = 14.4f;
        Vector2 at = o + new Vector2(36f, 72f) + (_chadBase == 0 ? new Vector2(r, 0f) : _chadBase == 1 ? new Vector2(0f, -r) : new Vector2(-r, 0f));
        float k = BugArt.CssIn.Y(Math.Min(1f, ms / 600f));
        Vector2 fall = ms < 600f ? new Vector2(6f, 26f) * k : new Vector2(6f, 26f) + new Vector2(1f, 4f) * ((ms - 600f) / 200f);
        float rot = Mathf.DegToRad(45f + (ms < 600f ? 155f * k : 155f + 20f * (ms - 600f) / 200f));
        float alpha = ms < 600f ? 1f : 1f - (ms - 600f) / 200f;
        _ci.DrawSetTransform(at + fall, rot);
        _ci.DrawRect(new Rect2(-4.5f, -4.5f, 9f, 9f), new Color(BugArt.Ink, alpha));
        _ci.DrawRect(new Rect2(-3f, -3f, 6f, 6f), new Color(BugArt.Card, alpha));
        _ci.DrawSetTransform(Vector2.Zero);
    }

    // Paints the ticket inside the bake viewport.
    private sealed partial class TicketCanvas : Node2D
    {
        private readonly Scorebug _bug;

        public override void _Draw()
        {
            _bug.PaintTicket(this);
        }
    }
}
