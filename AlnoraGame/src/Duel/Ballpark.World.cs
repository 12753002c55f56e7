using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// Panel del campo en 3/4: capa del mundo horneada (pelota, fondo y proyecciones),
/// capas cercana y media con alpha por zoom.
public partial class Ballpark : Control
{

    public override void _Process(double delta)
    {
        bool baking = _bakeStage > 0;
        if (baking) StepBake();
        bool warming = StepWorldWarm(baking);
        // Only counts down when HoldShow is off; while the staged warm-up is running the count
        // stops at 1, so the reveal never lands mid-warm-up. ShowPark fires exactly on the
        // decrement that reaches zero.
        if (_framesToShow > 0 && !HoldShow && (!warming || _framesToShow > 1) && --_framesToShow == 0) ShowPark();
        // Sigue vivo solo si hay algo que animar. Idle estable se duerme.
        if (_still && _bakeStage == 0 && _framesToShow <= 0) { SetProcess(false); return; }
        float now = Now;
        if (_active && _fp != null)
        {
            // adt is the real frame step, clamped to [0, HbpConverge] so a stall or a backwards
            // clock never makes the camera, inset or landing mark jump.
            float dt = now - _t0, adt = Math.Clamp(now - _lastNow, 0f, HbpConverge);
            _lastNow = now;
            double want = dt * PlaySpeed;
            // Remoto: el sim no se avanza aquí.
            if (!_fp.Remote)
                for (int g = 0; !_fp.Done && _fp.T < want && g < 600; g++) _fp.Step();
            // Events are consumed after stepping so they see the sim at the current playback time.
            ConsumeEvents(dt);       // eventos del motor
            _sounds.Tick(_fp);
            _landMark.Update(_fp, now, adt);
            // la estela sigue la posición del motor
            if (_fp.BallVisible)
            {
                if (_fp.T >= _trailNext)
                {
                    // Trail samples follow sim time, one every TrailStep of _fp.T, not one per
                    // rendered frame, so spacing does not depend on frame rate.
                    var s = new Vector3((float)_fp.BX, (float)_fp.BY, (float)_fp.BZ);
                    // Fills the ring up to its length, then shifts everything one left and writes
                    // the newest at the end; index 0 is always the oldest point.
                    if (_trailN < _trail.Length) _trail[_trailN++] = s;
                    else { for (int g = 1; g < _trail.Length; g++) _trail[g - 1] = _trail[g]; _trail[^1] = s; }
                    _trailNext = _fp.T + TrailStep;
                }
                RollDust();
            }
            else { _trailN = 0; _trailNext = 0; }
            // Al acabar el vuelo se mantiene la imagen: jugada normal 0.6 y jonrón 1.6.
            if (_fp.Done && _endAt < 0) { _lingerDur = _fp.IsHomeRun ? 1.6f : 0.6f; _endAt = dt + _lingerDur; }
            UpdateCamera(dt, adt);
            UpdateInset(dt, adt);
            RedrawDyn();
            // Stop comes before Finished so a handler that starts a new play finds the panel
            // already idle.
            if (_endAt >= 0 && dt >= _endAt) { Stop(); Finished?.Invoke(); }
        }
        if (_frameT0 >= 0 && !_active)
        {
            // Return to rest: SmoothStep eases u from 0 to 1 over _frameDur seconds.
            float u = ParkGeometry.SmoothStep(0, 1, (now - _frameT0) / _frameDur);
            // Zoom is interpolated in log space so each frame scales by a constant factor; going
            // from 2 to 8 passes 4 at the halfway point, not 5.
            _camZ = Mathf.Exp(Mathf.Lerp(Mathf.Log(_frameFromZ), Mathf.Log(RestZ), u));
            _camC = _frameFromC.Lerp(RestC, u);
            LayoutView(); RedrawDyn();
            // -1 marks "no return in progress", which is also what the live check reads.
            if (u >= 1f) _frameT0 = -1f;
        }
        // animaciones cortas pueden seguir vivas sin vuelo activo: repinta mientras duren
        // y duerme el proceso al acabar.
        bool live = (_walkT0 >= 0 && now - _walkT0 < 3.2f) || (_kAt >= 0 && now - _kAt < 1.8f)
            || PitchAnimating(now) || _dust.Live || _frameT0 >= 0 || MarkLive(now)
            || (_retT0 >= 0 && now - _retT0 < 1.1f) || FlinchLive(now) || _liveIdle;
        if (!live)
        {
            // Once every short animation has run out, its markers are reset so the next idle frame
            // does not count them as still alive.
            if (_walkT0 >= 0 || _kAt >= 0 || _pitchT0 >= 0)
            { _walkT0 = _kAt = -1f; _walkN = 0; EndPitch(); RedrawDyn(); }
        }
        else if (!_active) RedrawDyn();
        // Processing sleeps only when nothing is pending: no reveal, no bake, no flight and no
        // live animation. The early return above covers the steady idle case.
        if (_framesToShow <= 0 && _bakeStage == 0 && !_active && !live) SetProcess(false);
    }

    // El parque se revela tras el bake con un fade corto.
    private void ShowPark()
    {
        _shown = true;
        _near.QueueRedraw(); _mid.QueueRedraw();
        RedrawHome();
        // The world size comes from the bake scale _s; LayoutView then scales it by zoom/_s, so a
        // new bake resolution does not change the on-screen size.
        _world.Size = new Vector2((float)WidthAt(_s), (float)HeightAt(_s));
        LayoutView();
        ParkReady?.Invoke();
        _fadeTw?.Kill();               // no apilar velos si ShowPark salta dos veces
        _fadeTw = CreateTween();
        // With a previous park in place the two cross-fade through _xfade (smoothstepped) over
        // 0.45 s; with none, the world fades in over 0.35 s.
        if (_hasPrev)
        {
            _xfade = 0f;
            _fadeTw.TweenMethod(Callable.From<float>(t => { _xfade = t * t * (3f - 2f * t); RedrawWorld(); }), 0f, 1f, 0.45);
            // _hasPrev is cleared only after the cross-fade has finished, so the last frame still
            // blends against the old image.
            _fadeTw.TweenCallback(Callable.From(() => { _hasPrev = false; RedrawWorld(); }));
        }
        else
        {
            _xfade = 1f;
            RedrawWorld();
            _fadeTw.TweenProperty(_world, "modulate:a", 1.0, 0.35);
            // _ready and the demo start wait for the end of the fade-in, so nothing plays over a
            // half-transparent park.
            _fadeTw.TweenCallback(Callable.From(() => { _ready = true; QueueRedraw(); RedrawDyn(); MaybeStartDemo(); }));
        }
    }

    // ================================================================ view layout

    // Una sola transform: el world escala y coloca, y el near/mid (hijos) heredan con el
    // mismo zoom → foto y pelota quedan en la misma cámara por construcción.
    private void LayoutView()
    {
        float zoom = _camZ;
        float s = zoom / _s;
        _world.Scale = new Vector2(s, s);
        // Matches B(): the world origin is at metre (-200, 200) with y pointing down, so the
        // camera centre _camC lands at the middle of the panel.
        _world.Position = Size / 2f - new Vector2((_camC.X - -200f) * zoom, (200f - _camC.Y) * zoom);
        // Capa cercana: fade por el zoom.
        float nearA = _nearOn ? ParkGeometry.SmoothStep(14f, BallGrowM, zoom) : 0f;
        bool nearOn = nearA > 0.001f;
        // Visibility is toggled only on a change, so redraws are queued once when the layer turns
        // on, not every frame.
        if (nearOn != _near.Visible)
        {
            _near.Visible = nearOn;
            if (nearOn) { _near.QueueRedraw(); RedrawHome(); }  // solo si encendió de verdad
        }
        if (nearOn) _near.Modulate = new Color(1f, 1f, 1f, nearA);
        // Capa media: ventana 0.55→0.7 de su factor de escala.
        float midK = _midS / _bakeK;
        float midA = _midOn ? ParkGeometry.SmoothStep(0.55f * midK, 0.7f * midK, zoom) : 0f;
        bool midOn = midA > 0.001f;
        if (midOn != _mid.Visible)
        {
            _mid.Visible = midOn;
            if (midOn) { _mid.QueueRedraw(); RedrawHome(); }
        }
        if (midOn) _mid.Modulate = new Color(1f, 1f, 1f, midA);
    }

    /// <summary>
    /// Screen position under the current camera; the same mapping as LayoutView, without the bake
    /// scale.
    /// </summary>
    private Vector2 ToS(Vector2 w) => Size / 2f + new Vector2((w.X - _camC.X) * _camZ, (_camC.Y - w.Y) * _camZ);
    // metros (z arriba) → px de bake k
    private Vector2 B(float x, float y) => new((x - -200f) * _s, (200f - y) * _s);

    // ---------------------------------------------------------------- world capa 0

    // Capa 0, horneada. Partes para el calentamiento escalonado: -1 = todo.
    private void PaintWorld(Layer l)
    {
        // Nothing is baked before the reveal; ShowPark's RedrawWorld paints the full world.
        if (!_shown) return;
        PaintWorldPart(l, -1);
    }

    private void PaintWorldPart(Layer l, int part)
    {
        // Any missing piece of data leaves the layer empty instead of partly drawn.
        if (_park is null || _away is null || _home is null || _geo == null) return;
        float k = _s;
        ParkGeometry g = _geo;
        ParkStyle st = g.Style;
        Vector2 sun = SunPx(k);
        bool all = part < 0;
        if (all || part == 0) PaintWorldBase(l, g, st, k);
        if (all || part == 1)
        {
            PaintSlogans(l, g, st, k);
            for (int i = 0; i < 2; i++)
            {
                // Both foul poles stand at ±45°, just outside the fence (1.015 of its radius).
                Vector2 p = g.FencePt(i == 0 ? -45f : 45f, 1.015f);
                Vector2 b = B(p.X, p.Y);
                if (sun != Vector2.Zero) l.DrawLine(b, b + sun * 2.4f, new Color(0f, 0f, 0f, 0.3f), 0.45f * k);
                l.DrawCircle(b, 0.55f * k, st.PoleCol);
            }
        }
        if (all || part == 2)
        {
            // Flags are reset before the boards repaint so PaintSpeed only uses boxes that this
            // pass actually laid out.
            _spdOk[0] = _spdOk[1] = false;
            foreach (var eb in st.ExtraBoards) PaintExtraBoard(l, g, eb, k, sun);
            PaintBoard(l, g, st.Board, 0, k, sun);
            if (st.Board2 is { } b2) PaintBoard(l, g, b2, 1, k, sun);
        }
        if (all || part == 3) PaintBanners(l, g, k, sun);
        if (all || part == 4) PaintProps(l, k, sun, false);
    }

    // ---------------------------------------------------------------- warm-up escalonado

    // El calentamiento usa el MISMO dibujo del bake (PaintWorldPart), en porciones que se
    // reparten entre fotogramas.
    private bool StepWorldWarm(bool baking)
    {
        if (_warmPart < 0) return false;
        // The non-short-circuit | always bumps _warmFrames; the first frame, and any frame that is
        // also baking, only report "warming" and paint nothing.
        if (_warmFrames++ == 0 | baking) return true;        // nunca en el fotograma del bake
        // Stops after the five parts, after 13 frames, or when hidden; it only ever advances while
        // the warm layer redraws.
        if (_warmPart >= 5 || _warmFrames > 13 || !IsVisibleInTree())
        { _warmPart = -1; _worldWarm.Visible = false; return false; }
        _worldWarm.Visible = true; _worldWarm.QueueRedraw(); return true;
    }

    /// <summary>
    /// The staged warm-up runs only at bake scale 8; at any other scale it stays off.
    /// </summary>
    private void StartWorldWarm() { _warmPart = _s == 8f ? 0 : -1; _warmFrames = 0; }

    /// <summary>
    /// Each redraw paints one part and moves on to the next, so the five parts are spread over five
    /// frames.
    /// </summary>
    private void PaintWorldWarm(Layer l) { if (_warmPart >= 0 && _warmPart < 5) PaintWorldPart(l, _warmPart++); }

    private void PaintWorldBase(Layer l, ParkGeometry g, ParkStyle st, float k)
    {
        PaintDiamond(l, k);
        var fs = g.Profile.FencesFt;
        // Default wall numbers at the five fence angles, read from FencesFt; null entries and
        // missing indices are skipped.
        float[] ths = [-45f, -22.5f, 0f, 22.5f, 45f];
        Font f = Fonts.DisplayBold;
        // Font size follows the bake scale but never goes below 6 px.
        int baseFs = Math.Max(6, (int)(3.2f * k));
        // _wear fades the numbers (alpha 0.9 down to 0.65 at wear 1) and greys the background by
        // 20 %.
        var distCol = new Color(st.DistCol ?? new Color(0.96f, 0.95f, 0.91f), 0.9f - 0.25f * _wear);
        Color? distBg = st.DistBg?.Lerp(Color.FromHtml("#8C8A80"), 0.2f * _wear);
        if (st.WallNums != null)
            foreach (var n in st.WallNums)
            {
                int nf = Math.Max(6, (int)(3.2f * k * (n.Scale ?? 1f)));
                // Per-number colours are only used when the HTML string is valid; otherwise the
                // style default applies.
                var c = n.Col is { Length: > 0 } t && Color.HtmlIsValid(t)
                    ? new Color(Color.FromHtml(t), 0.9f - 0.25f * _wear) : distCol;
                Color? bg = n.Bg is { Length: > 0 } tb && Color.HtmlIsValid(tb)
                    ? Color.FromHtml(tb).Lerp(Color.FromHtml("#8C8A80"), 0.2f * _wear) : distBg;
                WallNumber(l, g, n.Th, n.Th, FeetTxt(n.Ft), f, nf, c, bg, k);
            }
        else for (int i = 0; i < 5; i++) if (fs.Length > i && fs[i] is { } feet)
                WallNumber(l, g, ths[i] * 0.975f, ths[i], FeetTxt(feet), f, baseFs, distCol, distBg, k);
    }

    private void WallNumber(Layer l, ParkGeometry g, float th, float rotTh, string txt, Font font,
                            int fs, Color col, Color? bg, float k)
    {
        Vector2 c = g.FencePt(th, 1.012f);
        Vector2 sz = font.GetStringSize(txt, fontSize: fs);
        l.DrawSetTransform(B(c.X, c.Y), Mathf.DegToRad(rotTh));
        if (bg is { } b)
            l.DrawRect(new Rect2(-sz.X / 2 - 0.5f * k, -fs * 0.5f, sz.X + 1 * k, fs), b, filled: true);
        l.DrawString(font, new Vector2(-sz.X / 2, fs * 0.36f), txt, HorizontalAlignment.Left, -1,
            fs, col);
        // Reset the transform so later draws are not rotated.
        l.DrawSetTransform(Vector2.Zero);
    }

    /// <summary>
    /// Y is flipped to screen space; at full night (_night = 1) the shadow offset is zero, and
    /// callers then skip the shadows.
    /// </summary>
    private Vector2 SunPx(float k) => new Vector2(_sunNow.X, -_sunNow.Y) * k * (1 - _night);

    // El diamante: bases con sombra, home y goma del pitcher.
    private void PaintDiamond(Layer l, float k)
    {
        var bag = _hour == Hour.Noche ? Color.FromHtml("#E8E6DC") : Color.FromHtml("#F2F0E8");
        for (int b = 1; b <= 3; b++)
        {
            Vector2 c = B(ParkGeometry.Bases[b].X, ParkGeometry.Bases[b].Y);
            float s = 0.45f * k;
            Vector2[] pts = [c + new Vector2(0, -s * 1.41f), c + new Vector2(s * 1.41f, 0),
                             c + new Vector2(0, s * 1.41f), c + new Vector2(-s * 1.41f, 0)];
            // Each base gets a shadow copy offset by 0.3 m, drawn before the bag itself.
            l.DrawColoredPolygon([.. pts.Select(v => v + new Vector2(0.3f, 0.3f) * k)], new Color(FigPainter.Ink, 0.3f));
            l.DrawColoredPolygon(pts, bag);
        }
        if (HomeLens.Redraw) PaintHome(l);
        PaintPlate(l, bag);
        l.DrawRect(new Rect2(B(-0.3f, 18.5f), new Vector2(0.6f, 0.16f) * k), bag);
    }

    // Rótulos de pies cacheados: un ToString por valor.
    private static string FeetTxt(int f) => FeetCache.TryGetValue(f, out var s) ? s : FeetCache[f] = f.ToString();

    // ---------------------------------------------------------------- carteles

    // Carteles curvos: bandas de fondo, artes de panel y letras sobre su arco.
    private void PaintSlogans(Layer l, ParkGeometry g, ParkStyle st, float k)
    {
        // The key is abbreviation plus bake scale, so the layout is rebuilt only when the park or
        // the resolution changes.
        string ver = st.Abbr + "@" + k;
        if (_glyphsFor != ver) { LayoutSlogans(g, st, k); _glyphsFor = ver; }
        float haze = 1f - 0.3f * _wear;
        foreach (var bd in _bands)
            l.DrawColoredPolygon(bd.Poly, bd.Col);
        foreach (var sl in _slogArts)
        {
            float h = sl.H;
            float w = h * sl.Tex.GetWidth() / sl.Tex.GetHeight();
            l.DrawSetTransform(sl.Pos, sl.Rot);
            l.DrawTextureRect(sl.Tex, new Rect2(-w / 2, -h / 2, w, h), false, new Color(1, 1, 1, haze));
        }
        Font f = Fonts.DisplayBold;
        foreach (var gl in _glyphs)
        {
            l.DrawSetTransform(gl.Pos, gl.Rot);
            float w = f.GetStringSize(gl.Ch, fontSize: gl.Fs).X;   // ancho para centrar cada carácter sobre su punto
            l.DrawString(f, new Vector2(-w / 2, gl.Fs * 0.36f), gl.Ch, HorizontalAlignment.Left,
                -1, gl.Fs, new Color(gl.Col, gl.Col.A * haze));
        }
        l.DrawSetTransform(Vector2.Zero);
    }

    // Coloca bandas, artes y letras de cada slogan: "stands" sobre el arco de su tramo de
    // gradas, el resto sobre la valla ("wall") o por fuera de ella.
    private void LayoutSlogans(ParkGeometry g, ParkStyle st, float k)
    {
        _glyphs.Clear();
        _bands.Clear();
        _slogArts.Clear();
        Font f = Fonts.DisplayBold;
        // When a pre-drawn slogan image exists for the park, stands slogans are not laid out here.
        bool artOnly = ParkShader.SlogansPath(st.Abbr) is not null;
        foreach (var sl in st.Slogans)
        {
            Color col = Color.FromHtml(sl.Col);
            Color? bg = string.IsNullOrEmpty(sl.Bg) ? null : Color.FromHtml(sl.Bg);
            if (sl.Where == "stands")
            {
                var arc = artOnly ? null : StandsArc(g, sl);
                if (arc is { } a)
                {
                    var (from, span, mid, rad, half, sgn) = (a.From, a.Span, a.Mid, a.Rad, a.Half, a.Sgn);
                    if (bg is { } b)
                    {
                        var ring = new List<Vector2>();
                        for (int i = 0; i <= 24; i++)
                        { var p2 = StandsAt(from + span * i / 24, rad - half * 0.6f); ring.Add(B(p2.X, p2.Y)); }
                        for (int i = 24; i >= 0; i--)
                        { var p2 = StandsAt(from + span * i / 24, rad + half * 0.6f); ring.Add(B(p2.X, p2.Y)); }
                        _bands.Add(new Band(ring.ToArray(), b));
                    }
                    // The text must fit within 92% of the arc length.
                    LayoutArc(sl.Text, f, half, k, rad * Mathf.DegToRad(span) * 0.92f, dist =>
                    {
                        float c = mid + sgn * Mathf.RadToDeg(dist / rad);
                        var p = StandsAt(c, rad);
                        float rd = Mathf.DegToRad(c);
                        // The normal turns glyphs to face outward; sgn flips them on the side of
                        // the park where they would read upside down.
                        var nrm = new Vector2(-Mathf.Sin(rd), -Mathf.Cos(rd)) * sgn;
                        return (B(p.X, p.Y), Mathf.Atan2(nrm.Y, nrm.X));
                    }, col);
                }
            }
            else
            {
                bool wall = sl.Where == "wall";
                float rOff = wall ? 1.012f : 1f, extra = wall ? 0f : 4.6f, z = wall ? 1.7f : 2.8f;
                float mid = (sl.From + sl.To) / 2;
                float rMid = g.FenceR(mid) * rOff + extra;
                if (bg is { } b)
                {
                    float bF = wall ? 1f : 2.2f;
                    var ring = new List<Vector2>();
                    for (int i = 0; i <= 16; i++)
                    { float th = Mathf.Lerp(sl.From, sl.To, i / 16f);
                        Vector2 pt = g.FencePt(th, 1f).Normalized() * (g.FenceR(th) * rOff + extra - bF); ring.Add(B(pt.X, pt.Y)); }
                    for (int i = 16; i >= 0; i--)
                    { float th = Mathf.Lerp(sl.From, sl.To, i / 16f);
                        Vector2 pt = g.FencePt(th, 1f).Normalized() * (g.FenceR(th) * rOff + extra + bF); ring.Add(B(pt.X, pt.Y)); }
                    _bands.Add(new Band(ring.ToArray(), b));
                    // Fuera de la valla, un clavo en cada extremo de la banda.
                    if (!wall)
                    {
                        // One nail at each end, set 1.5 degrees inside the band.
                        foreach (float clav in (ReadOnlySpan<float>)[sl.From + 1.5f, sl.To - 1.5f])
                        {
                            Vector2 pt = g.FencePt(clav, 1f).Normalized() * (g.FenceR(clav) + extra + 2.4f);
                            _bands.Add(new Band(Circle(B(pt.X, pt.Y), 0.35f * k), new Color(0.25f, 0.3f, 0.38f)));
                        }
                    }
                }
                float arcLen = rMid * Mathf.DegToRad(sl.To - sl.From) * 0.9f;   // largo disponible del arco
                if (sl.Art is not null && PanelTex(st.Abbr, sl.Art) is { } tex)
                {
                    // arte del panel al inicio del tramo, con su alto ligado al de la letra
                    float art = z * 1.15f;
                    float w = (float)tex.GetWidth() / tex.GetHeight() * art;
                    // With no text the art is centred on the span; otherwise it starts at the
                    // beginning, and the text takes the centre of what remains.
                    float go = Mathf.RadToDeg((w + 0.6f) / rMid), pr = sl.Text.Length == 0 ? mid : sl.From + go / 2;
                    var pp = g.FencePt(pr, 1f).Normalized() * (g.FenceR(pr) * rOff + extra);
                    _slogArts.Add(new SlogArt(tex, B(pp.X, pp.Y), Mathf.DegToRad(pr), art * k));
                    mid = (sl.From + go + sl.To) / 2;                                    // con texto encima, al cuarto libre restante
                    // Never below 1 m, so a wide panel does not leave the text a zero or negative
                    // length.
                    arcLen = Math.Max(1f, rMid * Mathf.DegToRad(sl.To - sl.From - go) * 0.9f);
                }
                LayoutArc(sl.Text, f, z, k, arcLen, dist =>
                {
                    float th = mid + Mathf.RadToDeg(dist / rMid);
                    var p = g.FencePt(th, 1f).Normalized() * (g.FenceR(th) * rOff + extra);
                    return (B(p.X, p.Y), Mathf.DegToRad(th));
                }, col);
            }
        }
    }

    // Arco-base de un cartel de tramo (stands). null: tramo sin superficie → nada que rotular.
    public static (float From, float Span, float Mid, float Rad, float Half, float Sgn)? StandsArc(ParkGeometry g, ParkData.Slogan sl)
    {
        float phiA = g.PhiOfTh(sl.From), phiB = g.PhiOfTh(sl.To);
        // PosMod keeps the span within [0, 360) even when the section crosses 0°.
        float span = Mathf.PosMod(phiA - phiB, 360f);
        float phiC = phiB + span / 2;
        // The ray index is rounded to the nearest sample and wrapped back into range.
        int c = (int)Mathf.Round(Mathf.PosMod(phiC, 360f) / 1.5f) % g.RayB.Length;
        float d = g.RayD[c];
        // Depth under 6 m counts as no surface.
        if (d < 6) return null;
        float rad = g.RayB[c] + 2.5f + d * 0.42f;
        float half = Math.Min(3.2f, d * 0.3f);
        float sgn = Mathf.Sin(Mathf.DegToRad(phiC)) < 0 ? 1 : -1;
        return (phiB, span, phiC, rad, half, sgn);
    }

    // Polígono circular de 10 segmentos.
    private static Vector2[] Circle(Vector2 c, float r)
    {
        var p = new Vector2[10];
        for (int i = 0; i < 10; i++)
            p[i] = c + new Vector2(Mathf.Cos(i * Mathf.Tau / 10), Mathf.Sin(i * Mathf.Tau / 10)) * r;
        return p;
    }

    // Reparte el texto carácter a carácter sobre el camino `at`, con altura de letra `hM`;
    // si no cabe en `maxLen`, reduce el tamaño de fuente.
    private void LayoutArc(string text, Font font, float hM, float k, float maxLen,
                           Func<float, (Vector2, float)> at, Color col)
    {
        int fs = Math.Max(5, (int)(hM * 1.32f * k));
        float w = font.GetStringSize(text, fontSize: fs).X / k;
        // A single proportional shrink, still never below 5 px; the result can still overflow
        // slightly from rounding.
        if (w > maxLen) { fs = Math.Max(5, (int)(fs * maxLen / w)); w = font.GetStringSize(text, fontSize: fs).X / k; }
        float dist = -w / 2;
        foreach (char ch in text)
        {
            var one = ch.ToString();
            float cw = font.GetStringSize(one, fontSize: fs).X / k;
            var (pos, rot) = at(dist + cw / 2);
            // Spaces take up width but produce no glyph.
            if (ch != ' ') _glyphs.Add(new Glyph(one, pos, rot, fs, col));
            dist += cw;       // espacio plano, sin kerning
        }
    }

    // ---------------------------------------------------------------- marcador
    // Tanteo por inning (últimos 9), carreras, hits, inning, outs y bateador.
    public void SetBoard(string awayAbbr, string homeAbbr, IReadOnlyList<int> away, IReadOnlyList<int> home,
                         int runsA, int runsH, int hitsA, int hitsH, int inning, bool bottom,
                         int outs, int batterNumber)
    {
        _abA = awayAbbr; _abH = homeAbbr;
        for (int i = 0; i < 9; i++)
        {
            // With more than 9 innings only the last 9 are shown; shorter lists leave the
            // remaining cells empty.
            int ia = away.Count > 9 ? away.Count - 9 + i : i;
            int ih = home.Count > 9 ? home.Count - 9 + i : i;
            _lineA[i] = ia < away.Count ? away[ia].ToString() : "";
            _lineH[i] = ih < home.Count ? home[ih].ToString() : "";
        }
        _rA = runsA.ToString(); _rH = runsH.ToString(); _hA = hitsA.ToString(); _hH = hitsH.ToString();
        _boardInning = inning; _boardBottom = bottom; _boardOuts = outs;
        // 0 or less shows no number.
        _batNum = batterNumber > 0 ? batterNumber.ToString() : "";
        _worldArt.QueueRedraw();             // estáticos → capa propia
    }

    private static string[] BuildMphTxt()
    {
        // Index is mph: one cached string per value from 0 to 139.
        var t = new string[140];
        for (int i = 0; i < t.Length; i++) t[i] = i.ToString();
        return t;
    }

    // velocidad del lanzamiento en curso. Estáticos → capa propia (QueueRedraw solo cuando
    // cambia el número); identidad por referencia sobre las cadenas precalculadas.
    public void SetPitchSpeed(double mph)
    {
        // NaN, infinity and values of 0 or less clear the display; anything 140 or above shows
        // 139.
        var s = double.IsFinite(mph) && mph > 0 ? MphTxt[Math.Clamp((int)Math.Round(mph), 0, MphTxt.Length - 1)] : "";
        // Same cached string means same number, so a repeat call costs no redraw.
        if (ReferenceEquals(s, _mph)) return;
        _mph = s;
        _spd.QueueRedraw();
    }

    // La velocidad en las cajas de los marcadores que la tienen.
    private void PaintSpeed(Layer l)
    {
        if (_mph.Length == 0 || !_shown) return;
        for (int i = 0; i < 2; i++)
        {
            if (!_spdOk[i]) continue;
            Rect2 foot = _spdFoot[i];
            l.DrawSetTransform(_spdC[i], _spdRot[i]);
            float cy = foot.GetCenter().Y;
            int fs = (int)_spdFs[i];
            DuelArt.Text(l, Fonts.Display, (int)(fs * 1.5f), _mph, new Vector2(foot.Position.X + foot.Size.X * 0.44f, cy), _spdNum[i], 1f);
            DuelArt.Text(l, Fonts.MonoSemi, fs, "MPH", new Vector2(foot.Position.X + foot.Size.X * 0.535f, cy), _spdDim[i], 1f);
        }
        l.DrawSetTransform(Vector2.Zero);
    }

    // Ruta del arte de un panel; null si el panel es liso.
    public static string PanelArtPath(string abbr, string art)
        => string.IsNullOrEmpty(art) || art is "plain" or "discs" ? null
         : art == "logo" ? $"res://assets/parks/boards/{abbr}_logo.png"       // logo del equipo
         : art == "alnora" ? "res://assets/league/ALNORA.png"                       // logo de la liga
         : $"res://assets/parks/boards/{art}.png";

    private static Texture2D PanelTex(string abbr, string art) => PanelArtPath(abbr, art) is { } p ? Art.Tex(p) : null;

    private void PanelArt(Layer l, Texture2D tex, Rect2 box)
    {
        if (tex == null) return;
        float ar = (float)tex.GetWidth() / tex.GetHeight();
        float h0 = box.Size.Y * 0.92f;
        // The art fits inside 92% of the box and keeps its aspect ratio, limited by
        // whichever side hits first.
        float w0 = h0 * ar; if (w0 > box.Size.X * 0.92f) { w0 = box.Size.X * 0.92f; h0 = w0 / ar; }
        l.DrawTextureRect(tex, new Rect2(box.GetCenter() - new Vector2(w0, h0) / 2, new Vector2(w0, h0)), false,
                             new Color(1, 1, 1, 1 - 0.15f * _wear));
    }
}
