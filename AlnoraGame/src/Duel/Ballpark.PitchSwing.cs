using System;
using System.Globalization;
using QualeNix.Models;
using Alnora.Game.Ui;
using Godot;

namespace Alnora.Game.Duel;

public partial class Ballpark
{
    private void InitFigures()
    {
        _toS = ToS;
        // Shadow layer: its own viewport, sampled in UV. Every CanvasItem of a
        // viewport shares that viewport's texture filter, so the soft edge is
        // made downstream in a Painter2D instead.
        _shadowVp = new SubViewport
        {
            Disable3D = true, TransparentBg = true,
            Size = _shSize, GuiDisableInput = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Msaa2D = ShadowMsaa,
        };
        _shadowPaint = new Painter2D { Painter = PaintShadows };
        _shadowVp.AddChild(_shadowPaint);
        AddChild(_shadowVp);
        _shadowTex = _shadowVp.GetTexture();

        // The composite: TextureFilter is per-CanvasItem, so Linear here
        // (explicitly: the parent viewports default to Nearest) is what makes
        // the soft edge real.
        _shadowComp = new Painter2D
        {
            Painter = PaintShadowComp,
            TextureFilter = TextureFilterEnum.Linear,
            Material = NewShadowCompMat(),
        };
        AddChild(_shadowComp);

        // Canvas-level opacity per figure (CanvasGroup dims overlapping
        // children as a unit) — real transparency, not white.
        _fadeGroup = new CanvasGroup { FitMargin = 4f, ClearMargin = 4f };
        _fadePaint = new Painter2D { Painter = PaintFading };
        _fadeGroup.AddChild(_fadePaint);
        AddChild(_fadeGroup);

        for (var i = 0; i < 9; i++)
            _fA[i].Role = i == 0 ? FigRole.Pitcher : i == 1 ? FigRole.Catcher
                        : i == 2 ? FigRole.FirstBase : FigRole.Fielder;
        _oA[0].Role = FigRole.Batter;
        for (var i = 1; i < 4; i++) _oA[i].Role = FigRole.Runner;
    }

    private void RedrawDyn()
    {
        _figDirty = true;
        _dyn.QueueRedraw();
        _shadowPaint?.QueueRedraw();
        _fadePaint?.QueueRedraw();
        if (_shadowVp != null)
        {
            // Sync runs before the Once request so this single render already uses the current
            // size and transform.
            SyncShadowVp();               // a resize may have changed the target
            // The shadow viewport renders only when asked; Once draws exactly one frame and then
            // falls back to Disabled.
            _shadowVp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            _shadowComp.QueueRedraw();
        }
    }

    /// <summary>MSAA for the shadow target. OFF by default; --shadow-msaa
    /// 0/2/4/8 picks another level. Read once, on first use.</summary>
    public static Viewport.Msaa ShadowMsaa =>
        _shadowMsaa ??= ReadShadowMsaa();

    private static Viewport.Msaa ReadShadowMsaa()
    {
        var args = OS.GetCmdlineUserArgs();
        var i = Array.IndexOf(args, "--shadow-msaa");
        // Any count other than 0, 4 or 8 (including 1, 3 or 16) gives 2x MSAA; a missing or
        // non-numeric value leaves MSAA off.
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var n)
            ? n switch { 0 => Viewport.Msaa.Disabled, 4 => Viewport.Msaa.Msaa4X,
                         8 => Viewport.Msaa.Msaa8X, _ => Viewport.Msaa.Msaa2X }
            : Viewport.Msaa.Disabled;
    }

    public static CanvasItemMaterial NewShadowCompMat() => new()
    { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha };

    /// <summary>The shadow target tracks the park's size, capped so a maximised
    /// window cannot blow the target past 8192 pixels a side.</summary>
    private void SyncShadowVp()
    {
        // Before both teams are known or before the viewport joins the tree, the target keeps its
        // current size.
        if (_def == null || _off == null || !_shadowVp.IsInsideTree()) return;
        // Half the physical scale, never below 1, so the shadow target is never smaller than the
        // park in logical pixels.
        var k = Mathf.Max(1f, PhysK() * 0.5f);
        // Caps the scale so the longer side times k stays at or under 8192; e.g. a 3000-pixel-wide
        // park allows k up to about 2.73 even when PhysK asks for more.
        k = Mathf.Min(k, 8192f / Mathf.Max(1f, Mathf.Max(Size.X, Size.Y)));
        // Each side is at least 2 pixels, so a zero or collapsed Size still yields a valid render
        // target.
        var sz = new Vector2I(Mathf.Max(2, (int)Mathf.Ceil(Size.X * k)),
                              Mathf.Max(2, (int)Mathf.Ceil(Size.Y * k)));
        // Skipping an unchanged size and scale avoids resizing the viewport, and so reallocating
        // its texture, on every redraw.
        if (sz == _shSize && k == _shK) return;
        _shSize = sz; _shK = k;
        _shadowVp.Size = sz;
        _shadowVp.CanvasTransform = new Transform2D(
            new Vector2(k, 0f), new Vector2(0f, k), Vector2.Zero);
    }

    private FigTeam TeamKit(Team t)
    {
        var home = t.Abbr == _home?.Abbr;
        // Kits are cached per abbreviation and home flag, so the same team gets the same FigTeam
        // instance, which SetKit compares by reference.
        if (!_figTeams.TryGetValue((t.Abbr, home), out var kit))
            _figTeams[(t.Abbr, home)] = kit = FigTeam.For(t, home);
        return kit;
    }

    /// <summary>Re-assigned every frame but re-resolved only when the player
    /// or the team kit changes.</summary>
    private static void SetKit(FigKit[] kits, FigActor[] actors, int i,
                               Player? p, FigTeam team)
    {
        if (p == null) { kits[i] = null; actors[i].Kit = null; return; }
        var cur = kits[i];
        // A matching player id and the same team kit instance means nothing changed, so pose and
        // phase keep running.
        if (cur != null && cur.Id == p.Id && ReferenceEquals(cur.Team, team)) return;
        kits[i] = FigKit.Of(p, team);
        actors[i].Kit = kits[i];
        actors[i].Reset();    // a fresh uniform AND a fresh pose: never carry
    }                         // another player's phase

    /// <summary>The walking actor wears the runner's kit when there is one,
    /// else the batter's own; its pose is reset first.</summary>
    private void WalkKit(int i, Player? runner)
    {
        var w = _wA[i];
        w.Reset();
        w.Role = runner == null ? FigRole.Batter : FigRole.Runner;
        // Without an offensive team the runner's walking actor gets no kit, so Req skips drawing
        // it.
        w.Kit = runner == null ? _oA[0].Kit
                               : _off != null ? FigKit.Of(runner, TeamKit(_off)) : null;
    }

    /// <summary>Only this game's two teams can appear: loads the skins and
    /// animations once and requests both teams' cap marks and wordmarks.</summary>
    private void PrepareFigures(Team home, Team away)
    {
        FigKit.LoadSkins();
        FigAnimSet.EnsureLoaded();
        foreach (var t in new[] { home, away })
        {
            Art.Request(Art.CapMarkPath(t.Abbr));
            Art.Request(Art.WordmarkPath(t.Abbr));
        }
        // Clearing the cache forces kits to be rebuilt for the new game's teams instead of reusing
        // the previous game's instances.
        _figTeams.Clear();
    }

    /// <summary>A pitch that starts now: release after releaseIn (at least
    /// 0.12 s), arriving a default flight later.</summary>
    public void PlayWindup(float releaseIn)
    {
        // While a field sample is playing it owns the pitcher, so scripted wind-ups are ignored.
        if (_fp != null) return;   // the field drives the pitcher this instant
        var release = Now + Mathf.Max(0.12f, releaseIn);
        PlayPitch(release, release + DefaultFlight);
    }

    /// <summary>The swing reaction: winds up first when no pitch is running,
    /// then launches the swing to contact, or takes the pitch.</summary>
    public void PlaySwing(bool swung)
    {
        // A negative _pitchT0 means no pitch timeline is running; swinging at nothing would leave
        // the pitcher idle.
        if (_pitchT0 < 0f) PlayWindup(0f);   // a swing implies a ball: wind up
        if (swung) BatterLaunch(Now + SwingToContact);
        else BatterTake();
    }

    /// <summary>The pitcher settles into his set pose. Without a WindupFull
    /// clip the pitch clip is held up to its wind-up; otherwise WindupFull
    /// carries the set.</summary>
    public void PitcherSet()
    {
        var c = Anim?.Pitch;
        if (c == null || _fp != null) return;
        var now = Now;
        BeginPitch(now);
        _pRunNext = default;
        _pRun = Anim!.WindupFull == null
            ? FigClipRun.Make(c, now, 0f, 0.9f, 0.25f, float.MaxValue,
                              clipEnd: Mathf.Max(0f, c.WindupT - DiveFade))  // no-WindupFull set
            : default;           // WindupFull carries the set; its wind-up follows
        HoldOpen(now);
        Wake();
    }

    /// <summary>Plays WindupFull up to its ready point and holds there, unless
    /// a wind-up or a promotion is already under way.</summary>
    public void PitcherReady()
    {
        var c = Anim?.WindupFull;
        if (c == null || _fp != null) return;
        var now = Now;
        BeginPitch(now);
        // A pending promotion, or a visible WindupFull or pitch run, means the pitcher is past
        // ready; restarting here would snap him backwards.
        if (_pRunNext.Clip != null || (_pRun.Clip != null && _pRun.Showing(now)
                && (_pRun.Clip == c || _pRun.Clip == Anim!.Pitch)))
            return;       // already set or winding up: ready never clobbers the
                          // wind-up a resync already restored on this very frame
        _pRun = FigClipRun.Make(c, now, 0f, 1f, PlayLead, float.MaxValue,
            clipEnd: c.ReadyT >= 0f ? c.ReadyT : c.Duration * 0.76f);
        HoldOpen(now);
        Wake();
    }

    /// <summary>The pitcher winds up. With WindupFull the whole wind-up clip
    /// plays (sped up to arrive within about 0.6 s when it starts early);
    /// otherwise the pitch clip plays from its wind-up to its lift.</summary>
    public void PitcherWindup()
    {
        var c = Anim?.Pitch;
        if (c == null || _fp != null) return;
        var now = Now;
        BeginPitch(now);
        PromotePitch(now);
        var full = Anim!.WindupFull;
        if (full != null)
        {
            if (_pRunNext.Clip != null || (_pRun.Clip == c && _pRun.Showing(now)))
            { HoldOpen(now); Wake(); return; }    // releasing or already winding
            var held = _pRun.Clip == full && _pRun.Showing(now);
            // Continuing from the held pose's clip time avoids a pop when ready turns into the
            // wind-up.
            var t0 = held ? _pRun.T(now) : 0f;      // continue from the held pose
            var fullDur = full.Duration;
            // Without a marked ready point the ready pose is taken as 0.47 s before the clip's
            // end.
            var ready = full.ReadyT >= 0f ? full.ReadyT : fullDur - 0.47f;
            // From t0 = 0 in a 1.2 s clip the pace is 1.2 / 0.6 = 2, so the rest of the wind-up
            // plays in 0.6 s; the pace stays within 1 to 2.2, and a pose already at ready plays at
            // normal speed.
            var catchUp = t0 >= ready - 0.01f ? 1f
                : Mathf.Clamp((fullDur - t0) / 0.6f, 1f, 2.2f);     // <=0.6 s arrival
            _pRun = FigClipRun.Make(full, now, t0, catchUp,
                fadeDur: held ? 0f : 0.2f,
                goalAt: now + Mathf.Max(0f, fullDur - HbpConverge - t0) / catchUp,
                hold: 0.35f, clipEnd: fullDur);
            HoldOpen(now);
            Wake();
            return;
        }
        var usedPitch = _pRun.Clip == c && _pRun.Showing(now);
        var t = usedPitch ? _pRun.T(now) : c.WindupT;    // set: from the stance
        // Without a lift mark the cut falls 0.5 clip-seconds before release.
        var cutT = c.LiftT > 0f ? c.LiftT : c.ReleaseT - 0.5f;
        _pRun = FigClipRun.Make(c, now, t, 1f, fadeDur: usedPitch ? 0f : 0.2f,
            goalAt: now + Mathf.Max(0f, cutT - HbpConverge - t), hold: 0.35f, clipEnd: cutT);
        HoldOpen(now);
        Wake();
    }

    /// <summary>Promotes the pending run once the current one is over.</summary>
    private void PromotePitch(float now)
    {
        // The pending pitch run takes over only once the wind-up run has finished, keeping the
        // hand-off seamless.
        if (_pRunNext.Clip != null && (_pRun.Clip == null || _pRun.Over(now)))
        { _pRun = _pRunNext; _pRunNext = default; }
    }

    /// <summary>release/arrive absolute on the Now clock. The pitch clip is
    /// paced so its ReleaseT lands on the release; the catcher's receive is
    /// anchored so CatchT lands exactly on the arrival.</summary>
    public float PlayPitch(float releaseAt, float arriveAt = -1f, bool sidearm = false)
    {
        if (_fp != null) return releaseAt;     // the field plays the sample
        var now = Now;
        BeginPitch(now);
        PromotePitch(now);
        // An arrival before the release is treated as missing and gets the default flight.
        if (arriveAt < releaseAt) arriveAt = releaseAt + DefaultFlight;
        _pitchRel = Mathf.Max(0.12f, releaseAt - now);
        var clip = sidearm ? (Anim?.PitchSidearm ?? Anim?.Pitch)
                           : Anim?.Pitch;
        _pitchClip = clip;
        if (clip != null)
        {
            var full = Anim!.WindupFull;
            // The window to release is at least ContactMarkDur, so a release set now or in the
            // past still has a positive span to divide by.
            var band = Mathf.Max(ContactMarkDur, releaseAt - now);
            var lift = clip.ReleaseT - clip.LiftT;
            var usedPitch = _pRun.Clip == clip && _pRun.Showing(now);
            var usedWindup = full != null && _pRun.Clip == full && _pRun.Showing(now);
            var planned = false;
            // With a wind-up clip: ride WindupFull to its end, then hand over
            // to the pitch clip from its lift so the release lands on time.
            if (full != null && !usedPitch && clip.LiftT > 0f)
            {
                var at = usedWindup ? _pRun.T(now)
                    : Mathf.Max(full.ReadyT >= 0f ? full.ReadyT : 0f,
                                full.Duration + lift - band);
                if (usedWindup && at > full.Duration - 0.02f)
                    // Already at the end of the wind-up: play the pitch clip
                    // fresh from its lift.
                    _pRun = FigClipRun.Make(clip, now, clip.LiftT, 1f, 0f,
                        float.MaxValue, clipEnd: clip.LiftT);
                else if (at <= full.Duration - 0.02f)
                {
                    // Clip-seconds left: the rest of WindupFull plus the pitch clip's
                    // lift-to-release span.
                    var wLeft = full.Duration - at + lift;
                    // Clip-seconds per game-second; e.g. 1.2 clip-seconds left with 1.0 s to
                    // release gives 1.2.
                    var rate = wLeft / band;
                    var start = now;
                    var fadeIn = usedWindup ? 0f : 0.15f;
                    // Very late arrival: cap the pace at 1.6 and start further
                    // into the wind-up.
                    if (rate > 1.6f)
                    {
                        // At pace 1.6 the start point moves later so the remaining clip still
                        // lands on the release; a wind-up already on screen is cut short in 0.12 s
                        // to hide the jump.
                        at = full.Duration + lift - band * 1.6f; rate = 1.6f;
                        if (usedWindup) { _fA[0].Cut(0.12f); fadeIn = 0f; }
                    }
                    else if (rate < 0.85f)
                    {
                        // Never slower than 0.85: start later instead.
                        rate = 0.85f;
                        // Starting later at pace 0.85 keeps the release on time without a crawling
                        // wind-up.
                        start = releaseAt - wLeft / rate;
                    }
                    // The wind-up is planned only if the chosen start still falls inside
                    // WindupFull; otherwise the plain pitch-clip plan below is used.
                    if (at <= full.Duration - 0.02f)
                    {
                        // The game time at which WindupFull reaches its end at this pace, where
                        // the pitch clip picks up from its lift.
                        var handoff = start + (full.Duration - at) / rate;
                        _pRun = FigClipRun.Make(full, start, at, rate, fadeIn,
                            float.MaxValue, 1f, -1f, handoff);
                        // The pitch clip's goal is the release, and it stays open through its
                        // follow-through plus ContactMarkDur.
                        _pRunNext = FigClipRun.Make(clip, handoff, clip.LiftT, rate, 0f,
                            releaseAt, 1f, -1f,
                            releaseAt + (clip.Duration - clip.ReleaseT) + ContactMarkDur);
                        planned = true;
                    }
                }
            }
            if (!planned)
            {
                _pRunNext = default;   // a fresh pitch supersedes any old promotion
                // A pitch clip already on screen is reused only while it is at least
                // ContactMarkDur short of release; later than that it restarts.
                var usedNow = _pRun.Clip == clip && _pRun.Showing(now)
                    && _pRun.T(now) < clip.ReleaseT - ContactMarkDur;
                // With plenty of time (band × 1.3 at least ReleaseT) the clip starts from 0,
                // otherwise from its wind-up mark.
                var t0 = usedNow ? _pRun.T(now) : band * 1.3f >= clip.ReleaseT ? 0f : clip.WindupT;
                var rate2 = (clip.ReleaseT - t0) / band;    // clip-time / game-second
                var start = now;
                var fadeIn = usedNow ? 0f : 0.15f;
                if (rate2 > 1.6f)    // late arrival: cap the pace, start further in
                {
                    t0 = clip.ReleaseT - band * 1.6f; rate2 = 1.6f;
                    if (usedNow) { _fA[0].Cut(0.12f); fadeIn = 0f; }
                }
                else if (rate2 < 0.85f)
                {
                    // Don't let the pitch crawl to meet a slow arrival: clamp
                    // the rate and start later instead.
                    rate2 = 0.85f;
                    // Example: 0.6 clip-seconds to release at pace 0.85 starts about 0.71 s before
                    // the release.
                    start = releaseAt - (clip.ReleaseT - t0) / rate2;
                }
                _pRun = FigClipRun.Make(clip, start, t0, rate2, fadeIn, releaseAt, 1f, -1f,
                    releaseAt + (clip.Duration - clip.ReleaseT) + ContactMarkDur);
            }
        }
        var recv = Anim?.CatcherReceive;
        if (recv != null)
        {
            var start = arriveAt - recv.CatchT;
            var t = 0f;
            // If the catch should already have begun, the clip is entered part-way so CatchT still
            // lands on the arrival.
            if (start < now) { t = now - start; start = now; }
            _cRun = FigClipRun.Make(recv, start, t, 1f, 0.25f, float.MaxValue, 1f, -1f,
                arriveAt + (recv.Duration - recv.CatchT), true);
        }
        // The batter is fully loaded HbpConverge after the release.
        BatterLoad(releaseAt + HbpConverge);           // settle straight into the load
        // Quiet 1 s after the arrival; the animation window stays open through
        // the follow-through.
        _relaxAt = arriveAt + 1f;
        // The animation window stays open at least 2.4 s past release and 2.3 s past arrival,
        // whichever is later.
        _pitchEnd = Mathf.Max(releaseAt + 2.4f, arriveAt + 2.3f);
        Wake();
        return releaseAt;
    }

    /// <summary>Into the stance, then the load: the swing clip plays up to
    /// LaunchT so the batter is loaded at loadedAt. When that would mean
    /// starting in the past, the load starts now from the stance at a faster
    /// pace (at most 1.8).</summary>
    public void BatterLoad(float loadedAt)
    {
        var c = StyleSwing;
        if (c == null || _fp != null) return;
        var now = Now;
        var start = loadedAt - c.LaunchT;
        var t0 = 0f; var fade = 1f;
        // Starting in the past would skip the stance; instead the load is compressed into the time
        // remaining.
        if (start < now)
        {
            // Deliver FROM the stance over the window that remains.
            var longL = Mathf.Max(ContactMarkDur, loadedAt - now);
            // Example: LaunchT 1.2 with 0.5 s left asks for 2.4, capped at 1.8, so the clip starts
            // at 1.2 − 0.9 = 0.3.
            fade = Mathf.Min(1.8f, c.LaunchT / longL);
            start = now; t0 = Mathf.Max(0f, c.LaunchT - longL * fade);
        }
        _bRun = FigClipRun.Make(c, start, t0, fade, 0.2f, float.MaxValue, fade,
            c.LaunchT, -1f, true);
        Wake();
    }

    /// <summary>The swing clip for the batter's bat style, or the default swing.</summary>
    private FigAnimClip StyleSwing => Anim is { } a
        ? a.Swings[Mathf.Clamp(_oA[0].Kit?.BatStyle ?? 2, 0, 4)] ?? a.Swing
        : null;
    /// <summary>The stance clip for the batter's bat style, or the default stance.</summary>
    private FigAnimClip StyleStance => Anim is { } a
        ? a.Stances[Mathf.Clamp(_oA[0].Kit?.BatStyle ?? 2, 0, 4)] ?? a.BatStance
        : null;

    public float BatterLaunch(float contactAt) =>
        Launch(StyleSwing, contactAt, swung: true);

    public float BatterMiss(float contactAt) =>
        Launch(Anim?.SwingMiss, contactAt, swung: true);

    /// <summary>A taken pitch: the take clip plays for 0.65 s from 0.45.</summary>
    public void BatterTake()
    {
        var now = Now;
        _swingT0 = now;
        _swung = false;
        var c = Anim?.Take;
        if (c != null && _fp == null)
        {
            _bRun = FigClipRun.Make(c, now, 0.45f, 1f, 0.15f, float.MaxValue, 1f, -1f,
                now + 0.65000004f);
            Extend(now + 1.2f);
        }
        _relaxAt = Mathf.Max(_relaxAt, now + 0.9f);
        Wake();
    }

    /// <summary>The shared reaction mechanics: ride from the current frame to
    /// the clip's meet instant over the time left until contact (pace 0.6 to
    /// 2.2). Returns the time contact actually lands.</summary>
    private float Launch(FigAnimClip c, float contactAt, bool swung)
    {
        var now = Now;
        _swingT0 = now;
        // Drawing reads _swung, so it is set before the early return even when no clip will play.
        _swung = swung;              // drawing gates follow THIS reaction
        _relaxAt = Mathf.Max(_relaxAt, now + 0.9f);
        // Without a clip, or while the field plays, the requested contact time is returned
        // unchanged.
        if (c == null || _fp != null) { Wake(); return contactAt; }
        var style = StyleSwing;
        var usedSwing = _bRun.Clip == style && style != null && _bRun.Showing(now);
        float from, fadeIn;
        if (usedSwing && c == style)
        { from = Mathf.Min(_bRun.T(now), c.LaunchT); fadeIn = 0f; }   // continue the load
        else if (usedSwing)
        {
            // Another clip over the load: start as far into its own load as
            // the current one has come.
            from = Mathf.Max(0f, c.LaunchT - (style!.LaunchT - Mathf.Min(_bRun.T(now), style.LaunchT)));
            fadeIn = 0.08f;
        }
        else { from = c.LaunchT * 0.85f; fadeIn = 0.08f; }
        var meet = MeetT(c);
        var gameTil = meet - from;
        var contactTil = contactAt - now;    // game seconds until contact
        var rate = contactTil > 0.01f
            ? Mathf.Clamp(gameTil / contactTil, 0.6f, 2.2f) : 2.2f;
        // Contact lands when the clamped pace actually reaches the meet, which can differ from
        // contactAt; callers use this value.
        var contact = now + gameTil / rate;
        _bRun = FigClipRun.Make(c, now, from, rate, fadeIn, contact, 1f, -1f,
                                contact + (c.Duration - meet));
        Extend(contact + (c.Duration - meet) + 0.4f);
        Wake();
        return contact;
    }

    /// <summary>The bat's contact point in world coordinates. Null until the
    /// batter's bat has been baked.</summary>
    public Vector3? BatSweetSpot()
    {
        var o = _oA[0];
        if (!o.BatBaked) return null;
        // Blends knob to tip by 0.7 to get the contact point along the bat.
        return o.WorldOf(o.BatK.Lerp(o.BatT, 0.7f), _cam.S);
    }

    /// <summary>Starts the pitch-animation timeline at now, unless one is
    /// still running.</summary>
    private void BeginPitch(float now)
    {
        // A running timeline is kept; a new one starts only if none exists or the last has passed
        // its end.
        if (_pitchT0 < 0f || now > _pitchEnd)
        {
            _pitchT0 = now;
            _swingT0 = -1f;
            _relaxAt = now + 3f;       // safety: hold the loaded window if the
            _pitchEnd = now + 1f;      // play's release ever arrives late
        }
        // Clears _kAt on every pitch call, whether or not a new timeline started.
        _kAt = -1f;
    }
    /// <summary>Indefinite holds: settle and pitch-end stay parked until the
    /// release arrives.</summary>
    private void HoldOpen(float now)
    {
        // 600 s stands in for never; a later PlayPitch or Extend sets the real times.
        _relaxAt = now + 600f;
        _pitchEnd = now + 600f;
    }

    private void Extend(float t) { if (t > _pitchEnd) _pitchEnd = t; }

    private void Wake()
    {
        SetProcess(true);
        RedrawDyn();
    }

    private void EndPitch()
    {
        _pitchT0 = -1f; _swingT0 = -1f;
        // The settle time is never later than now, so an ended pitch is never taken as still
        // settling.
        if (_relaxAt >= 0f) _settleAt = Mathf.Min(_relaxAt, Now);
        _relaxAt = -1f; _pitchEnd = -1f;
        _pRun = default; _bRun = default; _cRun = default; _pRunNext = default;
    }

    /// <summary>When the pitch animation settles: the committed relax time
    /// with clips, else a fixed time after the swing or the release.</summary>
    private float PitchRelax => Anim == null
        ? (_swingT0 >= 0f ? _swingT0 : _pitchT0 + _pitchRel + 1.4f) + 0.7f   // no clips
        : _relaxAt;

    private bool PitchAnimating(float now) =>
        _pitchT0 >= 0f && now < Mathf.Max(PitchRelax + 1.2f, _pitchEnd);

    /// <summary>Procedural pitcher pose: the pitch phase runs to 0.65 at the
    /// release and to 1 one PlayLead later, then the follow-through, mixing
    /// into the standing pose over 0.6 s after a 0.25 s hold.</summary>
    private FigPose PitcherPose(float now)
    {
        if (_pitchT0 < 0f) return FigPose.Stand;
        var el = now - _pitchT0;
        var rel = _pitchRel;
        // Example: with rel 0.6 at el 0.3 the phase is 0.325; a release shorter than PlayLead
        // starts at 0.45 so the pose is already mid-pitch.
        var l = rel >= PlayLead
            ? el < rel ? 0.65f * el / rel : 0.65f + 0.35f * (el - rel) / PlayLead
            : el < rel ? 0.45f + 0.2f * el / rel : 0.65f + 0.35f * (el - rel) / PlayLead;
        if (l < 1f) return FigPose.Pitch(l);
        var rest = el - (rel + PlayLead);
        if (rest >= 0.25f)
            return FigPose.Mix(FigPose.Follow, FigPose.Stand,
                               FigPose.Ease((rest - 0.25f) / 0.6f));
        return FigPose.Follow;
    }

    /// <summary>The swing runs on its OWN clock from _swingT0 (not pitchT0+rel).</summary>
    private FigPose BatterPose(float now, FigActor bat)
    {
        if (_swingT0 >= 0f)
        {
            var d = now - _swingT0;
            if (_swung)
            {
                // The swing phase rises from 0.3 toward 0.6 over HbpConverge, then
                // runs 0.6 to 1 over 0.25 s.
                var k = d < HbpConverge ? 0.3f + 0.3f * d / HbpConverge
                    : 0.6f + 0.4f * Mathf.Min(1f, (d - HbpConverge) / 0.25f);
                if (d < 0.65f)
                {
                    // SwingK stays just under 1 during the swing.
                    bat.SwingK = Mathf.Min(k, 0.999f);
                    return FigPose.Swing(k);
                }
                var e = FigPose.Ease((d - 0.65f) / 0.5f);
                bat.SwingK = 0.999f * (1f - e);
                return FigPose.Mix(FigPose.Finish, FigPose.Stance, e);
            }
            // A taken pitch eases from the load back to the stance over 0.4 s, starting 0.35 s
            // after the take.
            var s = FigPose.Ease((d - 0.35f) / 0.4f);
            bat.SwingK = 0.3f * (1f - s);
            return FigPose.Mix(FigPose.Load, FigPose.Stance, s);
        }
        if (_pitchT0 >= 0f)
        {
            var k = 0.3f * FigPose.Ease((now - _pitchT0) / Mathf.Max(0.2f, _pitchRel + 0.15f));
            bat.SwingK = k;
            return FigPose.Swing(k);
        }
        bat.SwingK = 0f;
        return FigPose.Stance;
    }

    /// <summary>0 = standing, 1 = the ready stance: eases in from the pitch
    /// start, holds until PitchRelax, then eases out over 0.6 s.</summary>
    private float ReadyW(float now)
    {
        if (_pitchT0 < 0f) return 0f;
        var quiet = PitchRelax;
        if (now < quiet) return FigPose.Ease((now - _pitchT0) / PlayLead);
        return 1f - FigPose.Ease((now - quiet) / 0.6f);
    }

    /// <summary>Records one figure for Draw; the label is dropped under
    /// --qa-no-tags.</summary>
    private void Req(FigActor a, float alpha, string label, LabelAt at, FigTeam team)
    {
        // A full request buffer drops extra figures instead of growing it.
        if (a.Kit == null || _frN >= _fr.Length) return;
        _fr[_frN++] = new FigReq
        { A = a, Alpha = alpha, Label = QaFig.NoTags ? "" : label, At = at, Team = team };
    }

    /// <summary>Reads the QA args ONCE: --qa-no-tags, --qa-zoom and
    /// --qa-follow (0 = fielder, 1 = runner, 2 = auto, -1 = none). A malformed
    /// follow value is logged.</summary>
    private static QaFigArgs ReadQaFig()
    {
        var args = OS.GetCmdlineUserArgs();
        var noTags = Array.IndexOf(args, "--qa-no-tags") >= 0;
        var zoom = 43f;
        var zi = Array.IndexOf(args, "--qa-zoom");
        if (zi >= 0 && zi + 1 < args.Length
            && float.TryParse(args[zi + 1], NumberStyles.Float,
                              CultureInfo.InvariantCulture, out var z) && z > 0f)
            zoom = z;
        var kind = -1; var n = 0;
        var fi = Array.IndexOf(args, "--qa-follow");
        if (fi >= 0 && fi + 1 < args.Length)
        {
            var s = args[fi + 1];
            if (s == "auto") kind = 2;
            else if (s.StartsWith("fielder:") && int.TryParse(s[8..], out n) && n is >= 1 and <= 9) kind = 0;
            else if (s.StartsWith("runner:") && int.TryParse(s[7..], out n) && n is >= 0 and <= 3) kind = 1;
            else GD.PrintErr($"--qa-follow {s}: usa fielder:1-9, runner:0-3 o auto");
        }
        return new QaFigArgs(kind, n, zoom, noTags);
    }

    /// <summary>Centres the camera on the followed figure; without QA args
    /// nothing is written.</summary>
    private void QaCamera(ref Vector2 c)
    {
        if (QaFig.Kind < 0) return;
        // Fielder numbers are 1-based and mapped through ParkSlot; runner numbers index _oA
        // directly, with 0 being the batter.
        var a = QaFig.Kind == 0 ? _fA[ParkSlot[QaFig.N - 1]]
              : QaFig.Kind == 1 ? _oA[QaFig.N] : _qaAuto;
        if (a?.Kit == null) return;    // empty base: keep the established view
        _camZ = QaFig.Zoom;
        c = a.Pos + new Vector2(0f, FigS * 0.55f); // torso-ish: head+torso fits the zoom
    }

    /// <summary>auto = the first figure latched here is followed.</summary>
    private void QaLatch(FigActor a)
    {
        if (QaFig.Kind == 2 && _qaAuto == null)
        {
            _qaAuto = a;
            GD.Print($"QA --qa-follow auto: {a.Kit?.Name} ({a.Move}) frame {Engine.GetFramesDrawn()}");
        }
    }
    // ================================ actors ================================

    /// <summary>Once per process frame however many overlays ask, unless the
    /// figures were marked dirty.</summary>
    private void EnsureFigures()
    {
        var f = Engine.GetProcessFrames();
        // Several overlays can call this in one frame; the figures are stepped at most once per
        // frame unless marked dirty.
        if (f == _figFrame && !_figDirty) return;     // nothing stepped or moved
        _figFrame = f;
        _figDirty = false;
        var now = Now;
        // The first call uses dt = 1, which counts as a jump.
        var dt = _figLast < 0f ? 1f : now - _figLast;
        _figLast = now;
        // A gap over 0.25 s is taken as a discontinuity, so motion is reset and not stepped
        // across.
        var jump = dt > 0.25f;
        // Steps are clamped to at most HbpConverge so a single long frame cannot overshoot motion.
        dt = Mathf.Clamp(dt, 0f, HbpConverge);
        if (jump) ResetMotion();   // first frame / menu return
        _frN = 0;
        _fadeAlpha = 1f;
        var field = 1.7492001f * (Anim?.MetresPerUnit ?? 1.0957f) * FigScale * _camZ;
        // S is metres per unit times FigScale, because field divides back out the 1.7492001 and
        // _camZ factors.
        _cam = new FigCam { Half = Size / 2f, C = _camC, Z = _camZ, S = field / (1.7492001f * _camZ) };
        var raw = new Vector2(-_sunNow.X, _sunNow.Y);
        // Sunlight steers the figure light only by day and with a non-zero sun vector, tilted by
        // −0.7 in y; otherwise the default light is used.
        FigPainter.Light = _night < 0.5f && raw.LengthSquared() > 0.0001f
            ? (raw.Normalized() + new Vector2(0f, -0.7f)).Normalized()
            : DefaultLight;
        _dust.Step(dt);
        if (_geo == null || _def == null || _off == null) return;
        var fp = _fp;
        var defTeam = TeamKit(_def);
        var offTeam = TeamKit(_off);
        if (fp == null) RestFigures(now, dt, jump, defTeam, offTeam);
        else PlayFigures(fp, now - _t0, dt, jump, defTeam, offTeam);
        for (var i = 0; i < _frN; i++) _frOrd[i] = i;
        // Larger screen y sorts first here, so figures further down the screen are ordered ahead.
        for (var i = 1; i < _frN; i++)       // insertion sort by screen y: small N
        {                                     // and nearly sorted frame to frame
            var idx = _frOrd[i]; var key = _fr[idx].A.Pos.Y; var j = i - 1;
            for (; j >= 0 && _fr[_frOrd[j]].A.Pos.Y < key; j--) _frOrd[j + 1] = _frOrd[j];
            _frOrd[j + 1] = idx;
        }
        _fadeGroup.SelfModulate = new Color(1f, 1f, 1f, _fadeAlpha);
    }

    /// <summary>The bat box corner, mirrored for a left-handed batter.</summary>
    private Vector2 Box
    {
        get
        {
            if (!_batL) return BoxR;
            var b = BoxR; return new Vector2(-b.X, b.Y);
        }
    }

    /// <summary>The bat box corner for a right-handed batter, taken once from
    /// the swing clip's meet pose (dropped, lengthened bat); the fallback when
    /// there is no usable swing clip.</summary>
    private Vector2 BoxR
    {
        get
        {
            if (_boxR is Vector2 cached) return cached;
            var c = Anim?.Swing;
            // Without a swing clip carrying a bat and a contact mark, the fallback box is returned
            // and nothing is cached, so later calls try again.
            if (c == null || !c.Bat || c.ContactT < 0f) return BoxFallback;
            // Indices 18 and 19 are read as the bat's knob and tip.
            var sw = new Vector3[20];
            c.Sample(MeetT(c), sw, false, out _);
            var knob = sw[18]; var tip = DroppedTip(knob, sw[19], BarrelDrop);
            tip = knob + (tip - knob) * 1.15f; // longer wood
            var w = knob.Lerp(tip, 0.7f) * (Anim!.MetresPerUnit * FigScale);
            // The 0.432 offset and the 0.9 depth weight place the box relative to the ground
            // plane.
            var box = new Vector2(-w.X, 0.432f - w.Y - w.Z * 0.9f);
            _boxR = box;
            GD.Print($"Bateador: punto ({box.X:0.000}, {box.Y:0.000}) m · bate × {1.15f:0.00}");
            return box;
        }
    }

    /// <summary>The contact pose's time: swings meet a little before ContactT
    /// (never before LaunchT); other clips use ContactT.</summary>
    private float MeetT(FigAnimClip c) => Anim?.IsSwing(c) == true
        ? Mathf.Max(c.LaunchT, c.ContactT - SwingMeetLead) : c.ContactT;

    /// <summary>Drops the tip about the knob by `drop` radians (not below
    /// -1.2 rad elevation), keeping the bat's length.</summary>
    private static Vector3 DroppedTip(Vector3 knob, Vector3 tip, float drop)
    {
        var v = tip - knob;
        var len2 = System.MathF.Sqrt(v.X * v.X + v.Y * v.Y);
        var n = v.Length();
        // A zero drop, or a bat that points almost straight along Z, keeps the tip unchanged.
        if (drop <= 0f || len2 < 1e-4f) return tip;
        var a = System.MathF.Max(-1.2f, System.MathF.Atan2(v.Z, len2) - drop);
        // Scales the horizontal part so the bat's full length n is kept at the new elevation a.
        var s = System.MathF.Cos(a) * n / len2;
        return knob + new Vector3(v.X * s, v.Y * s, System.MathF.Sin(a) * n);
    }

    /// <summary>The bat longer: the tip moves out from the knob by 1.15.</summary>
    private static void LongBat(FigActor a)
    {
        if (!a.BatBaked) return;
        a.BatT = a.BatK + (a.BatT - a.BatK) * 1.15f;
    }

    /// <summary>During a swing the barrel drops around the meet instant:
    /// ramping in over 0.14 s before it and out over 0.16 s after.</summary>
    private void DropBarrel(FigActor a)
    {
        var c = a.Clip;
        if (c == null || Anim?.IsSwing(c) != true || !a.BatBaked) return;
        var age = a.ClipT - MeetT(c);
        // The drop reaches full strength at the meet, ramping in over 0.14 s before it and out
        // over 0.16 s after.
        var f = age < 0f ? FigPose.Ease(1f + age / 0.14f) : 1f - FigPose.Ease(age / 0.16f);
        if (f > 0f) a.BatT = DroppedTip(a.BatK, a.BatT, BarrelDrop * f);
    }

    /// <summary>Screen coverage at `p` (0 clear .. 1 over a figure's core),
    /// from the batter's and the catcher's bodies only.</summary>
    public float FigureCover(Vector2 p)
    {
        var f = 0f; var cam = _cam;
        foreach (var a in new[] { _oA[0], _fA[1] })
        {
            if (a.Kit == null) continue;
            var c = cam.ToS(a.Pos.X, a.Pos.Y);
            var s = cam.S * cam.Z;
            // Half-widths are 1.15 figure sizes for the batter and 0.55 for the catcher.
            var half = a == _oA[0] ? 1.15f * s : 0.55f * s;   // the batter's full reach
            var dx = System.Math.Abs(p.X - c.X) - half;
            var top = c.Y - 1.85f * s; // head top
            var bottom = c.Y + 0.15f * s; // below the feet (Y down)
            var dy = System.Math.Max(top - p.Y, p.Y - bottom);
            var d = System.Math.Max(dx, dy);
            // A signed distance outside the box; coverage is 0.5 at the edge and reaches 1 three
            // pixels inside or 0 three pixels outside.
            f = System.Math.Max(f, System.Math.Clamp(-d / 6f + 0.5f, 0f, 1f));
        }
        return f;
    }

    /// <summary>Snapshots every fielder's drawn position, releases its anchor
    /// and offset, and starts the return clock.</summary>
    private void BeginReturn()
    {
        // Returns start from where each fielder is drawn, with anchors and offsets cleared so
        // nothing pulls them back.
        for (var i = 0; i < 9; i++) { _retFrom[i] = _fA[i].Pos; _fA[i].Unanchor(); _fA[i].Off = Vector2.Zero; }
        _retT0 = Now;
    }

    /// <summary>Stops drawing the batter.</summary>
    public void HideBatter() { _batterOff = true; RedrawDyn(); }

    // ================== the trained-actor motion kernel ==================
    /// <summary>Figure size in world units: metres per unit times FigScale.</summary>
    private static float FigS => (Anim?.MetresPerUnit ?? 1.0957f) * FigScale;

    /// <summary>The hit-by-pitch clip's ImpactT, or 0 without one.</summary>
    public static float HbpLead => Anim?.HbpReact is { ImpactT: >= 0f } h ? h.ImpactT : 0f;

    /// <summary>Where the hit-by-pitch action ends: TrotT when it comes after
    /// ImpactT, else the clip's duration.</summary>
    private static float HbpHandoff(FigAnimClip h) => h.TrotT > h.ImpactT ? h.TrotT : h.Duration;

    /// <summary>The batter's flinch after the impact; 0.45 s without a clip.</summary>
    public static float BatterFlinchDur =>
        Anim?.HbpReact is { ImpactT: >= 0f } h
            ? (h.TrotT > h.ImpactT ? h.TrotT : h.Duration) - h.ImpactT
            : 0.45f;
}
