/*
 * Draws one staff member's node tree as a Godot control and animates changes to it. Build lays the
 * nodes into numbered slots by tier and lane, SetStates gives each slot a TreeNodeState from what
 * the member owns and may buy, and _Draw paints the captions, row bands, spine, branches, tiles,
 * labels and focus ring. Purchases, closures, pulses, the finishing sweep and swaps are queued as
 * timed animations that Tick advances on the shared _now clock, while _Draw reads their progress
 * through P. Build must run before SetStates, and SetStates must apply a purchase before PlayBuy
 * compares against the earlier states. Clicks pass through HitTest and are raised as Clicked.
 */
using Godot;
using QualeNix.Staff;

namespace Alnora.Game.Ui;

/// <summary>
/// The tree, hand-drawn. One tile per node on a ten-row pitch; the spine and the side
/// branches are lines between them. Node states, focus and purchases animate.
/// </summary>
public partial class StaffTreeCanvas : Control
{
    /// <summary>Multiplies every tree animation's duration. 1 for play.</summary>
    public static float QaSlow = 1f;

    /// <summary>QA shots: the host's zoom jumps straight to its end state.</summary>
    public static bool QaInstant;

    /// <summary>
    /// When StaffTree.At(role, 1) yields the oficio plus two others, Build fills exactly this many
    /// slots: 1 + 2 + 7 tiers × 2 + 3 = 20.
    /// </summary>
    public const int SlotCount = 20;

    /// <summary>
    /// Number of slots filled by the latest Build; every loop stops here, so entries past it are
    /// ignored.
    /// </summary>
    public int Count { get; private set; }
    /// <summary>
    /// Slot index is the common key: Find, RowSlot, Focus, HitTest, Clicked and every animation
    /// refer to nodes by their position in this array.
    /// </summary>
    public readonly Slot[] S = new Slot[20];

    /// <summary>
    /// Index 0 is empty so that tier t reads RowLab[t] directly.
    /// </summary>
    static readonly string[] RowLab = ["", "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10"];
    static readonly Font BigFont = Fonts.Display, SmallFont = Fonts.DisplayBold, MonoF = Fonts.Mono, MonoS = Fonts.MonoSemi;
    static readonly Font HeadFont = Fonts.Spaced(Fonts.DisplayBold, 1);
    static readonly Font HeadWhatFont = Fonts.Spaced(Fonts.Mono, 1);
    static readonly Color Ink = Palette.Ink, Paper = Palette.Paper, Red = Palette.Red;

    const int BigSize = 17, SmallSize = 16, HeadSize = 15, HeadWhatSize = 10, RowLabSize = 11, CostSize = 10, OficioSize = 10;

    /// <summary>
    /// _row[t, k] is the slot index of the k-th node added to tier t, and _rowN[t] counts them;
    /// three columns match the three lanes.
    /// </summary>
    readonly int[,] _row = new int[11, 3];
    readonly int[] _rowN = new int[11];
    /// <summary>
    /// _spine is the x of the centre lane; _pitch is the vertical gap between tier rows and stays
    /// 61 until the first Relayout.
    /// </summary>
    float _spine, _pitch = 61f;
    readonly float[] _laneX = new float[3];
    /// <summary>
    /// Lane captions and their widths are cached by Build so _Draw can centre them without
    /// measuring on every frame.
    /// </summary>
    string _hl = "", _hlWhat = "", _hr = "", _hrWhat = "";
    float _hlW, _hlWhatW, _hrW, _hrWhatW;
    const string OficioLine = "OFICIO DE LLEGADA";
    float _oficioW;
    readonly float[] _rowLabW = new float[11];

    public StaffTreeCanvas()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Resized += Relayout;
        // Row labels never change, so their widths are measured once here.
        for (int t = 1; t <= 10; t++) _rowLabW[t] = MonoS.GetStringSize(RowLab[t], fontSize: RowLabSize).X;
        _oficioW = MonoF.GetStringSize(OficioLine, fontSize: OficioSize).X;
        // Seeds the clock so a focus tween read before the first Tick has a current time.
        _now = Now();
    }

    /// <summary>
    /// Milliseconds from the engine's microsecond counter; all animation durations and delays are
    /// in milliseconds.
    /// </summary>
    static double Now() => Time.GetTicksUsec() / 1000.0;

    void Relayout()
    {
        var s = Size;
        // The spine sits slightly left of centre: width 1000 gives round(492.7) = 493, so the
        // lanes fall at 393, 493 and 593.
        _spine = Mathf.Round(s.X * 0.4927f);
        _laneX[0] = _spine - 100; _laneX[1] = _spine; _laneX[2] = _spine + 100;
        // Fits nine gaps below row 1, clamped to 46..61: height 500 gives floor(363 / 9) = 40,
        // which rises to 46; height 800 gives 73, which falls to 61.
        _pitch = Mathf.Clamp(Mathf.Floor((s.Y - 137f) / 9f), 46f, 61f);
        QueueRedraw();
    }

    /// <summary>
    /// Tier 1 sits at y 80 and tier 10 at 80 + 9 × pitch, which is 629 at a pitch of 61.
    /// </summary>
    float RowY(int t) => 80f + (t - 1) * _pitch;

    public Rect2 RectOf(int i)
    {
        // A square centred on its lane and row: 52 px for big nodes, 40 px for small ones; hit
        // testing, drawing and the focus ring all use it.
        float sz = S[i].Big ? 52 : 40;
        return new Rect2(_laneX[S[i].Lane] - sz / 2, RowY(S[i].Tier) - sz / 2, sz, sz);
    }

    public void Build(StaffMember m)
    {
        var role = m.Role;
        // Only the counters are reset; each Add writes a fresh Slot, so states from an earlier
        // tree are lost until SetStates runs again.
        Count = 0;
        for (int t = 0; t <= 10; t++) _rowN[t] = 0;

        // The oficio keeps the spine on tier 1; the other tier-1 nodes take the side lanes
        // of tier 4.
        var oficio = StaffTree.OficioOf(m.Perk);
        Add(oficio, 1, 1, true);
        // The first non-oficio tier-1 node takes the left lane and any later one the right.
        int side = 0;
        foreach (var n in StaffTree.At(role, 1))
            if (n.Id != oficio) { Add(n.Id, 4, side, true); side = 2; }

        // Tiers 2-9 on the side lanes, except 4, which is filled above. Tier 7 is drawn big;
        // tier 10 fills all three lanes.
        for (int t = 2; t <= 9; t++)
        {
            if (t == 4) continue;
            var d = StaffTree.At(role, t);
            // d[0] goes left and d[1] right; tier 7 is the only one of these tiers drawn big.
            Add(d[0].Id, t, 0, t == 7);
            Add(d[1].Id, t, 2, t == 7);
        }
        var last = StaffTree.At(role, 10);
        for (int i = 0; i < 3; i++) Add(last[i].Id, 10, i, true);

        // Captions are uppercased before they are measured, so the widths match the drawn text.
        _hl = StaffTree.SideName(role, StaffSide.Left).ToUpperInvariant();
        _hr = StaffTree.SideName(role, StaffSide.Right).ToUpperInvariant();
        _hlWhat = StaffTree.SideWhat(role, StaffSide.Left).ToUpperInvariant();
        _hrWhat = StaffTree.SideWhat(role, StaffSide.Right).ToUpperInvariant();
        _hlW = HeadFont.GetStringSize(_hl, fontSize: HeadSize).X;
        _hrW = HeadFont.GetStringSize(_hr, fontSize: HeadSize).X;
        _hlWhatW = HeadWhatFont.GetStringSize(_hlWhat, fontSize: HeadWhatSize).X;
        _hrWhatW = HeadWhatFont.GetStringSize(_hrWhat, fontSize: HeadWhatSize).X;
        QueueRedraw();
    }

    void Add(StaffNodeId id, int tier, int lane, bool big)
    {
        var def = StaffTree.Def(id);
        // Only big labels are uppercased; the width is measured with the same font and size that
        // Tile draws with.
        string name = big ? def.Name.ToUpperInvariant() : def.Name;
        var f = big ? BigFont : SmallFont;
        S[Count] = new Slot
        {
            Id = id, Tier = tier, Lane = lane, Big = big,
            Glyph = StaffGlyphs.Of(id), Label = name,
            LabelW = f.GetStringSize(name, fontSize: big ? BigSize : SmallSize).X,
            Cost = StaffTree.Cost(tier),
        };
        // Records the slot in its tier row and advances both counters together.
        _row[tier, _rowN[tier]++] = Count++;
    }

    public int Find(StaffNodeId id)
    {
        // Linear search; -1 means the node is not in the current tree.
        for (int i = 0; i < Count; i++) if (S[i].Id == id) return i;
        return -1;
    }

    public int RowCount(int tier) => _rowN[tier];
    public int RowSlot(int tier, int k) => _row[tier, k];

    // ---------------------------------------------------------------
    // State.
    // ---------------------------------------------------------------

    /// <param name="receso">false marks every open node as in season, whatever its cost.</param>
    public void SetStates(StaffMember m, bool receso, int points)
    {
        // Precedence is Owned, then Closed, then open or Blocked. An open node is Season outside
        // receso, else Expiring if the member is expiring, else Expensive or Buyable by cost: with
        // receso on and not expiring, a 2-point node is Expensive at 1 point and Buyable at 2.
        var opts = StaffTree.Options(m);
        // Closed nodes go into a set for quick lookup; options are scanned linearly per slot.
        var justClosed = new System.Collections.Generic.HashSet<StaffNodeId>();
        foreach (var c in StaffTree.Closed(m)) justClosed.Add(c.Id);

        for (int i = 0; i < Count; i++)
        {
            var id = S[i].Id;
            TreeNodeState st;
            if (m.Has(id)) st = TreeNodeState.Owned;
            else if (justClosed.Contains(id)) st = TreeNodeState.Closed;
            else
            {
                bool open = false;
                for (int k = 0; k < opts.Count; k++) if (opts[k].Id == id) { open = true; break; }
                st = !open ? TreeNodeState.Blocked
                   : !receso ? TreeNodeState.Season
                   : m.Expiring ? TreeNodeState.Expiring
                   : S[i].Cost > points ? TreeNodeState.Expensive : TreeNodeState.Buyable;
            }
            S[i].St = st;
        }
        QueueRedraw();
    }

    public int Focus => _focus;
    /// <summary>
    /// -1 means no node has focus.
    /// </summary>
    int _focus = -1;
    /// <summary>
    /// A start time far in the past means the focus tween counts as finished.
    /// </summary>
    double _fT0 = -1e9;
    Rect2 _fFrom;

    /// <param name="animate">false lands the ring on the new focus at once.</param>
    public void SetFocus(int i, bool animate = true)
    {
        // Refocusing the same slot returns early so a running tween is not restarted.
        if (i == _focus) return;
        // With no previous focus, or with animation off, the ring starts on the target (or empty
        // when clearing); otherwise it starts from its current eased rect, so a retarget in
        // mid-flight carries on from where it stands.
        _fFrom = _focus < 0 || !animate ? (i < 0 ? default : RectOf(i)) : FocusRectNow();
        _focus = i; _fT0 = animate ? Now() : -1e9; _now = Now();
        QueueRedraw();
    }

    Rect2 FocusRectNow()
    {
        if (_focus < 0) return default;
        var to = RectOf(_focus);
        // The tween lasts 100 ms × QaSlow; 50 ms after SetFocus, k = Crisp(0.5).
        float k = Crisp((float)((_now - _fT0) / (100.0 * QaSlow)));
        return new Rect2(_fFrom.Position.Lerp(to.Position, k), _fFrom.Size.Lerp(to.Size, k));
    }

    static readonly Ease CrispEase = new(0.2f, 0.8f, 0.2f, 1f);
    /// <summary>
    /// Input is clamped to 0..1 before the curve is evaluated.
    /// </summary>
    static float Crisp(float x) => CrispEase.Y(Mathf.Clamp(x, 0f, 1f));
    /// <summary>
    /// Maps p from [a, b] onto 0..1: Seg(0.55, 0.35, 0.75) = 0.5.
    /// </summary>
    static float Seg(float p, float a, float b) => Mathf.Clamp((p - a) / (b - a), 0f, 1f);
    static readonly float _cost1W = Fonts.MonoSemi.GetStringSize("1 PT", fontSize: CostSize).X;
    static readonly float _cost2W = Fonts.MonoSemi.GetStringSize("2 PTS", fontSize: CostSize).X;

    static Color InkA(float a) => new(Ink, a);

    // ---------------------------------------------------------------
    // Animations. Each runs on its own clock, scaled by QaSlow.
    // ---------------------------------------------------------------

    enum AK : byte { Buy, Shut, Pulse, Done, Swap }
    /// <summary>
    /// Slot is -1 for tree-wide kinds (Done, Swap); T0 and Dur are already scaled by QaSlow.
    /// </summary>
    struct Anim { public AK K; public int Slot; public double T0, Dur; }
    /// <summary>
    /// Fixed capacity: once 48 are queued, AddAnim drops further requests.
    /// </summary>
    readonly Anim[] _anims = new Anim[48];
    int _nAnims;
    /// <summary>
    /// Set by Tick and SetFocus and read by P and FocusRectNow, so every draw between two Ticks
    /// shows the same instant.
    /// </summary>
    double _now;

    /// <summary>Raised from Tick once the Done sweep has finished.</summary>
    public event System.Action DoneEnded;

    void AddAnim(AK k, int slot, double dur, double delay = 0)
    { if (_nAnims >= _anims.Length) return; _anims[_nAnims++] = new Anim { K = k, Slot = slot, T0 = Now() + delay * QaSlow, Dur = dur * QaSlow }; }

    /// <summary>The bought tile fills, every node the purchase closed is struck through, big
    /// nodes pulse, and a tier-10 purchase sweeps the spine.</summary>
    public void PlayBuy(int i, TreeNodeState[] before)
    {
        // `before` is indexed by slot and must hold the states from before SetStates applied the
        // purchase; newly Closed nodes are found by comparing the two.
        AddAnim(AK.Buy, i, 260);
        for (int j = 0; j < Count; j++)
            if (S[j].St == TreeNodeState.Closed && before[j] != TreeNodeState.Closed)
                AddAnim(AK.Shut, j, 200, 120 + (S[j].Tier - S[i].Tier) * 30);
        if (S[i].Big) AddAnim(AK.Pulse, i, 420, 230);
        // Done starts 520 ms in, after the fill, and Tick raises DoneEnded once it finishes.
        if (S[i].Tier == 10) AddAnim(AK.Done, -1, 560, 520);
        QueueRedraw();
    }

    /// <summary>An oficio swap: drops every running animation and fades the tree back in.</summary>
    public void PlaySwap()
    {
        _nAnims = 0;
        // Tick turns the Swap's progress into the control's alpha, rising from 0.25 to 1.
        AddAnim(AK.Swap, -1, 140);
    }

    /// <summary>Progress 0..1 of the latest matching animation, else -1.</summary>
    float P(AK k, int slot)
    {
        // Newest first, so a repeated animation on one slot reads its latest run; slot -1 matches
        // any slot of that kind.
        for (int i = _nAnims - 1; i >= 0; i--)
        {
            var a = _anims[i];
            if (a.K != k || (slot >= 0 && a.Slot != slot)) continue;
            float p = Mathf.Clamp((float)((_now - a.T0) / a.Dur), 0f, 1f);
            return p;
        }
        return -1f;
    }

    public bool Busy
    {
        // Counts queued animations that have not yet started as busy; Swap and the focus tween are
        // ignored, and nothing is removed.
        get { double n = Now(); for (int i = 0; i < _nAnims; i++) if (_anims[i].K != AK.Swap && n < _anims[i].T0 + _anims[i].Dur) return true; return false; }
    }

    /// <summary>Every animation to its final frame.</summary>
    public void Skip()
    {
        double t = Now();
        // Backdates each start so every animation ended 1 ms ago; the Tick below then removes them
        // all, restores full opacity and raises DoneEnded if a Done was queued.
        for (int i = 0; i < _nAnims; i++) _anims[i].T0 = t - _anims[i].Dur - 1;
        _fT0 = -1e9;
        Tick();
    }

    /// <summary>
    /// Unlike Skip, this raises no DoneEnded; it also restores the alpha a Swap may have lowered.
    /// </summary>
    public void ClearAnims() { _nAnims = 0; _fT0 = -1e9; Modulate = Colors.White; QueueRedraw(); }

    /// <summary>Advances the clocks and drops finished animations. Returns true while
    /// anything is still moving.</summary>
    public bool Tick()
    {
        _now = Now();
        // The focus tween keeps the canvas alive on its own.
        bool alive = _now - _fT0 < 100.0 * QaSlow;
        // Survivors are compacted in place, in order, so P's newest-first search stays correct.
        int w = 0;
        bool doneEnded = false;
        float swap = 1f;
        for (int i = 0; i < _nAnims; i++)
        {
            var a = _anims[i];
            if (_now >= a.T0 + a.Dur) { if (a.K == AK.Done) doneEnded = true; continue; }
            // Halfway through a Swap the alpha is 0.25 + 0.75 × Crisp(0.5); with no Swap left, it
            // returns to 1.
            if (a.K == AK.Swap) swap = 0.25f + 0.75f * Crisp((float)((_now - a.T0) / a.Dur));
            alive = true; _anims[w++] = a;
        }
        // When anything was removed, a redraw is still queued so the final frame is painted after
        // the last animation is gone.
        bool ended = w != _nAnims; _nAnims = w;
        Modulate = new Color(1, 1, 1, swap);
        if (alive | ended) QueueRedraw();
        // Raised after the list is compacted, so a handler sees the finished Done already removed.
        if (doneEnded) DoneEnded?.Invoke();
        return alive;
    }

    /// <summary>Advances the canvas one frame (<see cref="Tick"/>) and reports whether anything
    /// still moves; the host polls it once per _Process.</summary>
    public bool Animating => Tick();

    /// <summary>Eased progress 0..1 of the least advanced running animation, the focus tween
    /// included; 1 once everything has settled.</summary>
    public float Eased()
    {
        double n = Now();
        float e = 1f;
        // Animations that have not started count as 0 through Max(0, p); finished ones still in
        // the list are ignored.
        double f = (n - _fT0) / (100.0 * QaSlow);
        if (f < 1) e = Crisp((float)f);
        for (int i = 0; i < _nAnims; i++)
        {
            double p = (n - _anims[i].T0) / _anims[i].Dur;
            if (p < 1) e = Mathf.Min(e, Crisp((float)System.Math.Max(0, p)));
        }
        return e;
    }

    /// <summary>
    /// Receives -1 when a click lands on no tile.
    /// </summary>
    public event System.Action<int>? Clicked;

    /// <summary>Slop past the label side of each tile; the centre tile of the last row takes
    /// its label below it.</summary>
    public int HitTest(Vector2 at)
    {
        for (int i = 0; i < Count; i++)
        {
            var r = RectOf(i);
            // The zone reaches 240 px toward the label: leftward for the left lane, rightward for
            // the right lane and tier 1, and 6 px above and below, or 24 px below the centre
            // tier-10 tile. The first match in slot order wins.
            float x0 = S[i].Lane == 0 ? r.Position.X - 240 : r.Position.X;
            float x1 = S[i].Lane == 2 || S[i].Tier == 1 ? r.End.X + 240 : r.End.X;
            float y1 = r.End.Y + (S[i].Tier == 10 && S[i].Lane == 1 ? 24 : 6);
            if (at.X >= x0 && at.X <= x1 && at.Y >= r.Position.Y - 6 && at.Y <= y1) return i;
        }
        return -1;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } m)
        {
            // Every left press is consumed, including presses that hit no tile.
            AcceptEvent();
            Clicked?.Invoke(HitTest(m.Position));
        }
    }

    bool RowOwned(int t)
    {
        for (int k = 0; k < _rowN[t]; k++) if (S[_row[t, k]].St == TreeNodeState.Owned) return true;
        return false;
    }
    bool RowOpen(int t)
    {
        // Owned nodes count as open; only a tier whose nodes are all Closed is shut.
        for (int k = 0; k < _rowN[t]; k++) if (S[_row[t, k]].St != TreeNodeState.Closed) return true;
        return false;
    }

    // ---------------------------------------------------------------
    public override void _Draw()
    {
        // Nothing is drawn before Build has filled slots.
        if (Count == 0) return;
        float w = Size.X;

        // Lane captions. The spine is unlabelled.
        float lx = _laneX[0] - 90, rx = _laneX[2] + 90;
        DrawString(HeadFont, new Vector2(lx - _hlW / 2, TreeDraw.Mid(HeadFont, HeadSize, 24)),
            _hl, fontSize: HeadSize, modulate: Ink);
        DrawString(HeadFont, new Vector2(rx - _hrW / 2, TreeDraw.Mid(HeadFont, HeadSize, 24)),
            _hr, fontSize: HeadSize, modulate: Ink);
        DrawString(HeadWhatFont, new Vector2(lx - _hlWhatW / 2, TreeDraw.Mid(HeadWhatFont, HeadWhatSize, 41)),
            _hlWhat, fontSize: HeadWhatSize, modulate: InkA(0.55f));
        DrawString(HeadWhatFont, new Vector2(rx - _hrWhatW / 2, TreeDraw.Mid(HeadWhatFont, HeadWhatSize, 41)),
            _hrWhat, fontSize: HeadWhatSize, modulate: InkA(0.55f));

        DrawRect(new Rect2(12, 50, w - 24, 1), InkA(0.16f));

        for (int t = 1; t <= 10; t++)
        {
            // Star tiers from StaffLadder get a red label and a star placed just after the label
            // text.
            float y = RowY(t); bool star = StaffLadder.StarTier(t);
            // Banding on even rows
            if (t % 2 == 0)
                DrawRect(new Rect2(12, Mathf.Round(y - _pitch / 2), w - 24, _pitch + 1), InkA(0.04f));
            DrawString(MonoS, new Vector2(22, TreeDraw.Mid(MonoS, RowLabSize, y + 1)), RowLab[t],
                fontSize: RowLabSize, modulate: star ? Red : InkA(0.50f));
            if (star) TreeDraw.Star(this, new Vector2(22 + _rowLabW[t] + 8, y + 0.5f), 5, Red);
        }

        // Spine segments: strong when the row above is owned and the row below still open;
        // red once both rows are owned, growing in with a purchase on the row below.
        for (int t = 1; t < 10; t++)
        {
            float ya = RowY(t), yb = RowY(t + 1);
            // The red spine is laid only between two owned rows; during a Buy on the lower row it
            // grows over the first 45% of that animation, so p = 0.225 draws half the segment.
            bool laid = RowOwned(t) && RowOwned(t + 1);
            float len = 1f;
            if (laid)
                for (int k = 0; k < _rowN[t + 1]; k++)
                {
                    float p = P(AK.Buy, _row[t + 1, k]);
                    if (p >= 0 && p < 1) len = Seg(p, 0, 0.45f);
                }
            // The grey base line is always drawn, and the red overlay goes on top of it.
            DrawLine(new(_spine, ya), new(_spine, yb), RowOwned(t) && RowOpen(t + 1) ? InkA(0.55f) : InkA(0.18f), 1.5f, antialiased: true);
            if (laid && len > 0) DrawLine(new(_spine, ya), new(_spine, Mathf.Lerp(ya, yb, len)), Red, 2.5f, antialiased: true);
        }

        for (int i = 0; i < Count; i++)
        {
            // Spine nodes have no branch; side branches run from the spine to the tile's inner
            // edge.
            if (S[i].Lane == 1) continue;
            var st = S[i].St;
            var r = RectOf(i);
            float y = RowY(S[i].Tier);
            float tx = S[i].Lane == 0 ? r.End.X : r.Position.X;
            var a = new Vector2(_spine, y); var b = new Vector2(tx, y);
            // The side branch: dashed when closed, faint when locked.
            if (st == TreeNodeState.Closed)
                DrawDashedLine(a, b, InkA(0.22f), 1.5f, 3.5f, antialiased: true);
            else
                DrawLine(a, b, st == TreeNodeState.Locked ? InkA(0.18f) : InkA(0.55f), 1.5f, antialiased: true);
            if (st == TreeNodeState.Owned)
            {
                float p = P(AK.Buy, i);
                // The branch grows between 35% and 75% of the Buy, after the spine (0–45%) and
                // before the tile fill (from 55%), so red travels outward toward the tile.
                float grow = p >= 0 && p < 1 ? Seg(p, 0.35f, 0.75f) : 1f;
                if (grow > 0) DrawLine(a, new(Mathf.Lerp(_spine, tx, grow), y), Red, 2.5f, antialiased: true);
            }
        }

        // ---- done: a paper highlight sweeps down the spine ----
        float doneP = P(AK.Done, -1);
        // The highlight head eases from row 1 to row 10 with a tail of up to 60 px, and its alpha
        // drops from 1 to 0.4.
        if (doneP > 0 && doneP < 1)
        {
            float head = Mathf.Lerp(RowY(1), RowY(10), Crisp(doneP));
            float top = Mathf.Max(RowY(1), head - 60);
            DrawLine(new(_spine, top), new(_spine, head), new(Paper, 1 - doneP * 0.6f), 3, antialiased: true);
        }

        // ---- the nodes ----
        for (int i = 0; i < Count; i++) Tile(i);

        if (_focus >= 0)
        {
            Rect2 r = FocusRectNow();
            TreeDraw.RoundLine(this, r.Grow(5.5f), 6f, Red, 2f);
        }
    }

    void Tile(int i)
    {
        // By reference, so nothing is copied; the tile body is drawn in a local frame centred on
        // the tile so the pulse can scale it.
        ref var a = ref S[i];
        var st = a.St;
        var rr = RectOf(i);
        var c = rr.GetCenter();
        float half = rr.Size.X / 2f;
        float rad = a.Big ? 6 : 4;

        bool live = st is TreeNodeState.Buyable or TreeNodeState.Expensive or TreeNodeState.Season or TreeNodeState.Expiring;
        float bought = P(AK.Buy, i);
        float shut = P(AK.Shut, i);
        float pulse = P(AK.Pulse, i);

        float fill = st == TreeNodeState.Owned ? 1f : 0f;
        // Red fill runs from 55% of the Buy (40% on the spine) to its end; a node owned without a
        // running Buy is fully filled.
        if (bought >= 0 && bought < 1) fill = Seg(bought, a.Lane == 1 ? 0.4f : 0.55f, 1.0f);
        // A closed node with no Shut animation is already fully struck, so keep is 1.
        float keep = st == TreeNodeState.Closed ? (shut < 0 ? 1 : Crisp(shut)) : 0f;
        // The tile swells to 1.08 at a quarter of the pulse and is back to 1 at half: Seg(0.25, 0,
        // 0.5) = 0.5 and sin(π/2) = 1.
        float scale = pulse > 0 && pulse < 1 ? 1f + 0.08f * Mathf.Sin(Mathf.Pi * Seg(pulse, 0, 0.5f)) : 1f;

        // Closed nodes fade toward their closed value as the strike-through advances; locked nodes
        // take a fixed dim value.
        float Dim(float closed, float locked) => st switch
        {
            TreeNodeState.Closed => Mathf.Lerp(1f, closed, keep),
            TreeNodeState.Locked => locked,
            _ => 1f,
        };
        float dim = Dim(0.28f, 0.4f);

        DrawSetTransform(c, 0f, new Vector2(scale, scale));
        var box = new Rect2(-half, -half, rr.Size.X, rr.Size.Y);
        // Open and owned tiles get a dark base; any red fill is painted over it.
        TreeDraw.RoundFill(this, box, rad, live || st == TreeNodeState.Owned ? Ink : Paper);
        if (fill > 0)
        {
            if (fill >= 1) TreeDraw.RoundFill(this, box, rad, Red);
            else if (a.Lane == 0) TreeDraw.RoundFillCut(this, box, rad, Red, 0, half - rr.Size.X * fill);
            else if (a.Lane == 2) TreeDraw.RoundFillCut(this, box, rad, Red, 1, -half + rr.Size.X * fill);
            else TreeDraw.RoundFillCut(this, box, rad, Red, 2, -half + rr.Size.Y * fill);
        }
        var ring = box.Grow(-0.75f);
        var border = st switch
        {
            TreeNodeState.Owned => Red,
            TreeNodeState.Buyable => Ink,
            TreeNodeState.Season or TreeNodeState.Blocked => InkA(0.85f),
            TreeNodeState.Expensive => InkA(0.6f),
            _ => InkA(0.3f * dim + 0.05f),
        };
        if (st == TreeNodeState.Expensive) TreeDraw.RoundDashed(this, ring, rad, border, 1.5f, 3.5f);
        else TreeDraw.RoundLine(this, ring, rad, border, 1.5f);
        // Big tiles get an inner ring that turns paper once more than half of the tile is red.
        if (a.Big) TreeDraw.RoundLine(this, box.Grow(-4.5f), 3, fill > 0.5f ? new Color(Paper, 0.5f) : InkA(0.25f * dim), 1f);

        if (keep > 0)
            DrawLine(new(-half - 3, half + 3), new(Mathf.Lerp(-half - 3, half + 3, keep), Mathf.Lerp(half + 3, -half - 3, keep)), InkA(0.55f), 1.5f, antialiased: true);
        if (pulse > 0 && pulse < 1)
        {
            // The pulse ring spreads up to 22 px outward as it fades out.
            float k = pulse * 22f;
            TreeDraw.RoundLine(this, box.Grow(k), rad + k * 0.3f, new Color(Red, 1 - pulse), 2);
        }
        // Reset before the glyph and label, which are placed in control coordinates and scaled
        // explicitly.
        DrawSetTransform(Vector2.Zero);

        // The glyph
        int g = a.Big ? 26 : 22;
        var gc = fill > 0.5f || live || st == TreeNodeState.Owned ? Paper : InkA(Dim(0.25f, 0.4f));
        // Offset by half the scaled glyph size so the glyph stays centred while the tile pulses.
        StaffGlyphs.Draw(this, a.Glyph, g, c - new Vector2(g, g) * (scale / 2), gc, 1.8f, scale);

        // The label, beside the tile, or below it on the spine.
        var font = a.Big ? BigFont : SmallFont;
        int fs = a.Big ? BigSize : SmallSize;
        float lx; float ly = c.Y; bool below;
        // Left-lane labels end 14 px left of the tile; right-lane and tier-1 labels start 14 px to
        // its right; the remaining case, the centre tier-10 tile, is centred 14 px below.
        if (a.Lane == 0) { lx = rr.Position.X - 14 - a.LabelW; below = false; }
        else if (a.Lane == 2 || a.Tier == 1) { lx = rr.End.X + 14; below = false; }
        else { lx = c.X - a.LabelW / 2; ly = rr.End.Y + 14; below = true; }
        DrawString(font, new Vector2(lx, TreeDraw.Mid(font, fs, ly)), a.Label, fontSize: fs, modulate: InkA(Dim(0.32f, 0.45f)));
        if (keep > 0) DrawLine(new(lx, ly), new(lx + a.LabelW * keep, ly), InkA(0.45f), 1.2f, antialiased: true);

        // Tier 1 pairs the oficio with its caption, set tight under the label.
        if (a.Tier == 1)
            DrawString(MonoF, new(lx, TreeDraw.Mid(MonoF, OficioSize, ly + 16)), OficioLine, fontSize: OficioSize, modulate: InkA(0.5f));

        // The cost, beside the label, on the focused node only.
        if (i == _focus && st is not TreeNodeState.Owned and not TreeNodeState.Closed)
        {
            // Any other cost gets an empty string.
            string cs = a.Cost == 1 ? "1 PT" : a.Cost == 2 ? "2 PTS" : "";
            float cw = a.Cost == 1 ? _cost1W : _cost2W;
            // The cost lines up with the label: right-aligned on the left lane, centred under a
            // label below the tile, or at the label's start otherwise.
            float cx = a.Lane == 0 ? rr.Position.X - 14 - cw : below ? c.X - cw / 2 : lx;
            var ink = st == TreeNodeState.Buyable ? Red : InkA(0.55f);
            DrawString(MonoS, new Vector2(cx, TreeDraw.Mid(MonoS, CostSize, ly + (below ? HeadSize : SmallSize))), cs, fontSize: CostSize, modulate: ink);
        }
    }

    public struct Slot
    {
        public StaffNodeId Id;
        public int Tier;
        public int Lane;
        public bool Big;
        public StaffGlyphs.G Glyph;
        public string Label;
        public float LabelW;
        public TreeNodeState St;
        public int Cost;
    }
}
