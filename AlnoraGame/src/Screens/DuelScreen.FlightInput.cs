using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Audio;
using Alnora.Game.Duel;
using Alnora.Game.Ui;
using Seats = Alnora.Game.Seats;
using static Alnora.Game.Duel.DuelArt;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
	// ───────── Reproducción de vuelo ─────────

	private void TakeNow()
	{
		// _swingDone makes a take final: a later press, timer or deadline cannot also resolve the
		// pitch.
		if (_swingDone) return;
		_swingDone = true;
		if (!_takePosed) { _takePosed = true; _park.BatterTake(); }
		// Online the verdict comes from the network, so only a seated, non-spectating batter sends
		// the take, and nothing is resolved locally.
		if (_net != null)
		{
			if (UserBatting && !_netSpectate) NetSwing(null, 0);
			return;
		}
		if (HumanBats) _res = _live.Resolve(SwingInput.Take);
		if (HumanBats && LogSwing && _flight is { } tf) GD.Print($"QA swing: {tf.Type} {tf.SpeedMph:0} mph · sin swing · cruce x {tf.End.X:+0.00;-0.00} m · {(tf.InZone ? "en zona" : "fuera")} → {_res?.Outcome}");
	}

	private void StepFlight(float now)
	{
		if (_flight is not { } f) return;
		float rel = now - _relAt;
		_ov.PlanAlpha = 1f - Math.Clamp(rel / PlanFade, 0f, 1f);
		if (_phase == Phase.Armed)
		{
			// An AI pitcher that has lifted releases after AiLift unless the pitch was already
			// called; until the release time the screen stays armed.
			if (!_pitchCalled && _liftAt >= 0f && now >= _liftAt + AiLift) Release(_relAt);
			if (now < _relAt) return;
			// Flight actions are rebuilt here because the available keys change once the ball is
			// in the air.
			_phase = Phase.Flight; _qaSwung = false;
			if (_net != null) NetFlight();
			BuildActions();
		}
		if (_phase != Phase.Flight) return;
		if (_aiPressAt >= 0f && now >= _aiPressAt)
		{
			_aiPressAt = -1f; _swingDone = true; _pressAt = now;
			AnimateSwing(_res is { Kind: not ContactKind.Miss } || (_net != null && !UserBatting));
		}
		if (_takeAt >= 0f && now >= _takeAt) { _takeAt = -1f; TakeNow(); }
		if (HumanBats && !_swingDone && QaSwing is { } qs && !_qaSwung && rel >= qs) { _qaSwung = true; QaSeatKey(_offSeat.GetValueOrDefault(), Seats.SeatAction.Action); }
		if (HumanBats && !_swingDone) QaLecturaPress(f, rel);
		if (HumanBats && !_swingDone && QaGame && !_qaSwung && rel >= f.IdealPressTime + _qaErr) { _qaSwung = true; QaSeatKey(_offSeat.GetValueOrDefault(), Seats.SeatAction.Action); }
		// 0.12 s before contact time a batter who has not swung plants and poses, so the take pose
		// is ready when the ball arrives.
		if (HumanBats && !_swingDone && !_takePosed && rel >= f.ContactTime - 0.12) { _takePosed = true; _park.BatterTake(); }	// se para en el plato y posa
		// Past the press deadline a human batter who never pressed takes the pitch.
		if (HumanBats && !_swingDone && rel > ArcadeDuel.PressDeadline(f)) TakeNow();
		// The hit-by-pitch reaction starts HbpLead before the plate and stays possible until 0.12
		// s after it, so the batter flinches as the ball arrives; _hbpShown makes it fire once and
		// cancels any review already showing.
		if (!_hbpShown && rel >= f.FlightTime - Ballpark.HbpLead && rel < f.FlightTime + 0.12 && IsHbp())
		{
			_hbpShown = true;	// APA-N12 H6: el arrimón cancela la revisión
			_park.BatterHit(_relAt + (float)f.FlightTime, (float)f.End.X);
			if (_reviewAt >= 0f) { _reviewAt = -1f; _ov.ReviewAlpha = 0f; }
		}
		var c = Contact();
		// Only a confirmed no-contact (false, not null) gets the umpire call, and only once the
		// ball reaches the plate; a hit-by-pitch is never reviewed, and _reviewAt < 0 keeps it
		// from restarting every frame.
		if (c == false && (_swingDone || _net != null || HumanBats) && _reviewAt < 0f && !_hbpShown && rel >= f.FlightTime) StartReview(f, now);	// la llamada en grande sobre el plato (APA-N12); el arrimón no se revisa
		if (QaZone != null) QaZoneTrace(f, rel);
		// The flight clock is warped and capped at MittU, so after the ball crosses the plate it
		// slows into the glove instead of flying on; contact or a hit-by-pitch then clamps t to
		// 1.0, the plate crossing.
		double t = Math.Min(ArcadeDuel.TimeWarp(f, Math.Max(0f, rel)), MittU);			// el guante espera la bola: el tiempo se frena una vez cruzado el plato
		if (c != false || _hbpShown) t = Math.Min(t, 1.0);								// un bateo o un arrimón cortan el recorrido en el plato
		var q = ArcadeDuel.At(f, t);
		var worldPos = new Vector3((float)q.X, (float)q.Y, 0f);
		// For the first 0.2 s the ball is blended from the pitcher's hand toward the flight path,
		// so it visibly leaves the hand.
		if (rel < 0.2f) worldPos = _park.PitchFromHand(worldPos, new Vector3((float)ArcadeDuel.At(f, 0).X, (float)ArcadeDuel.At(f, 0).Y, 0f), rel, _relAt);		// APA-I1: la bola sale de la mano del lanzador
		_park.PitchBall = _hbpShown ? _park.HbpBallAt(worldPos) : worldPos;
		// The pitch speed goes on the board once, at the plate or at contact, whichever the pitch
		// reaches.
		if (!_speedOnBoard && (rel >= f.FlightTime || c == true && _contactAt >= 0f && now >= _contactAt)) { _speedOnBoard = true; _park.SetPitchSpeed(f.SpeedMph); }
		if (c == true && _contactAt >= 0f && now >= _contactAt) { OnContact(); return; }
		// After a hit-by-pitch the ball is held HbpHold past the plate so the plunk reads;
		// otherwise the pitch ends at the swing deadline.
		float deadline = _hbpShown ? (float)f.FlightTime + HbpHold : (float)ArcadeDuel.PressDeadline(f);
		if (c == false && _swingDone && rel >= deadline)
		{
			// No mitt sound when the ball struck the batter.
			if (!_hbpShown && !IsHbp()) GameSounds.Mitt();
			_park.PitchBall = null;
			OnPitchDone();
		}
	}

	/// <summary>
	/// APA-H9: la muchedumbre solo reacciona en la tregua.
	/// </summary>
	private bool CrowdGap
	{
		get
		{
			bool ok = !CoverUp && !PauseOpen
				&& (_phase is Phase.Pick or Phase.Set or Phase.Reveal or Phase.SideChange
					|| (_phase == Phase.Wait && _flight is null)
					|| (_net is not null && _phase == Phase.Armed && _flight is null));
			return ok;
		}
	}

	private bool IsHbp() => _res is { Outcome: PaOutcome.HitByPitch } || (_netPending?.Arcade?.Outcome == PaOutcome.HitByPitch);

	/// <summary>
	/// APA-N12: la llamada en grande sobre el plato cuando la bola no se batea.
	/// </summary>
	private void StartReview(PitchFlight f, float now)
	{
		_reviewAt = now;
		_ov.ReviewX = f.End.X;
		_ov.ReviewFlight = f;				// APA-N32: la llamada la da el ojo de árbitro
		_ov.ReviewStrike = ReviewCall(f);
		_ov.ReviewAlpha = 0;
	}

	/// <summary>
	/// APA-W6: la llamada sale de si hubo swing, de dónde cruza la bola respecto a la zona y del arrimón.
	/// </summary>
	private bool ReviewCall(PitchFlight f)
	{
		bool swung = _pressAt >= 0f;
		bool zone = ArcadeDuel.InZone(f.End.X);
		bool hit = _res is { Outcome: PaOutcome.HitByPitch } || _netPending?.Arcade?.Outcome == PaOutcome.HitByPitch;
		return ArcadeDuel.ReviewStrike(swung, zone, hit);
	}

	private void StepReview(float now)
	{
		if (_reviewAt >= 0f)
		{
			float t = now - _reviewAt;
			// The call is recomputed every frame, so a late result such as a hit-by-pitch verdict
			// from the network changes it while on screen.
			if (_flight is { } rf) _ov.ReviewStrike = ReviewCall(rf);	// APA-N32: el árbitro corrige en directo
			// Fade-in over ReviewIn, full until 0.9 s, then fade-out over 0.25 s; at 1.15 s the
			// review ends. Example: t = 1.0 gives alpha 0.6.
			_ov.ReviewAlpha = t < ReviewIn ? t / ReviewIn : t < 0.9f ? 1f : Math.Max(0f, 1f - (t - 0.9f) / 0.25f);
			_ov.ReviewT = t;
			if (t >= 1.15f) _reviewAt = -1f;
		}
		if (_openAt >= 0f && now >= _openAt)
		{
			_openAt = -1f;
			if (_phase == Phase.Reveal) _park.FrameWalk();
		}
	}

	/// <summary>APA-N12 H6: con una revisión en pantalla el paseo de cámara espera a que la llamada se vea;
	/// sin ella, sale ya.</summary>
	private void WalkAfterReview()
	{
		// The camera walk waits until the call has been fully visible, 0.9 s after the review
		// began; StepReview fires it only if still in Reveal.
		if (_reviewAt >= 0f) _openAt = _reviewAt + 0.9f;
		else _park.FrameWalk();
	}

	/// <summary>Hay contacto, no lo hay o aún no se sabe (null). En red lo decide el veredicto.</summary>
	private bool? Contact()
	{
		if (_net != null) return NetContact();
		// Locally, a swing with no result yet is unknown (null); no swing means no contact.
		if (_res == null) return _swingDone ? null : false;
		// A hit-by-pitch carries no contact even with a batted ball.
		return _res.Batted != null && _res.Outcome != PaOutcome.HitByPitch;
	}

	private void OnContact()
	{
		var f = _flight!;
		// Contact position is capped at the plate crossing even if the contact time runs later.
		var at = ArcadeDuel.AtTime(f, Math.Min(_contactAt - _relAt, f.FlightTime));
		var kind = _net != null ? NetKind() : _res!.Kind;
		double quality = _net != null ? NetQuality() : _res!.Quality;
		var launch = HomeLens.MapPitch(at.X, at.Y, f.End.X);
		if ((QaZone ?? QaShots) is { } && _park.BatSweetSpot() is { } sweet)	// APA-N34: el punto dulce del bate frente a la bola, en pantalla
		{
			var at2 = _park.WorldToView(sweet);
			var b2 = _ov.GP(at.X, at.Y, f.End.X);
			GD.Print($"QA zona: bate contra bola · cruce x {f.End.X:+0.000;-0.000} m · punto dulce ({at2.X:0.0}, {at2.Y:0.0}) px · bola ({b2.X:0.0}, {b2.Y:0.0}) px · distancia {(at2 - b2).Length():0.0} px");
		}
		var batted = _net == null ? _res!.Batted : (_netPendingPlay?.Item1.Arcade?.Batted ?? _netPendingPlay?.Item1.Duel.Batted);
		bool cleared = batted is { } cb && _park.FieldGeo is { } cg && HrCarry.Clears(cb, cg);
		if (Sfx.Log && batted is { } log) GD.Print($"AUDIO: contacto · {kind} · {log.Mph:0} mph · {log.LaunchDeg:0}° · dirección {log.SprayDeg:+0;-0}° · se va: {(cleared ? "sí" : "no")}");
		// The mark's strength is at least 0.75 for a home run and at most 0.7 otherwise, so a home
		// run always reads stronger.
		_park.ShowContactMark(new Vector3(launch.X, launch.Y, 0f), (float)(cleared ? Math.Max(0.75, quality) : Math.Min(0.7, quality)), cleared);
		_park.PitchBall = null;
		if (_net != null) NetConclude();
		else SubmitPitch();
	}

	private void OnPitchDone()
	{
		if (_net != null) NetConclude();
		else SubmitPitch();
	}

	// ───────── Jugada resuelta: al campo o de golpe al desenlace ─────────

	private void SubmitPitch()
	{
		var res = _res!;
		_req.HitAndRun = _hnr;
		_req.Pitchout = _pitchout;
		var req = _req;
		// The request is captured before Submit, whose result decides whether a manual field play
		// follows or the outcome is revealed at once.
		var report = _live.Submit();
		_revealAt = Now;
		if (_live.Current?.Play is { } fp)
		{
			_field = fp;
			_pendingRes = res;
			_beforeReq = req;
			_playStarted = false;
			StartManual(fp);
			// Live score and outs start from the request, the state before the play, and are
			// updated as the manual play runs.
			_liveAway = req.AwayRuns; _liveHome = req.HomeRuns; _liveOuts = req.Outs;
			_phase = Phase.Play;
			BuildActions();
			return;
		}
		_next = _live.Current;
		Reveal(res, req, report, false);
	}

	/// <summary>El último lanzamiento del set se acabó: en red lo cierra la red; si no, entrega la IA.</summary>
	private void SetDone()
	{
		_setDone = true;
		if (_net != null) NetSetDone();
		else AiDelivery();
	}

	/// <summary>El set se retiene con la cortina, el cajón, el banquillo o la ayuda abiertos, o con la red en pausa.</summary>
	private bool SetHeld => CoverUp || _box.Visible || _bench.Visible || Help.IsOpen || _net?.Status?.State == "pausa";

	/// <summary>APA-W4: el valor de un argumento QA de línea de comandos, o null si no viene.</summary>
	private static string? QaArg(string k)
	{
		int i = Array.IndexOf(QaArgs, k);
		// A key given as the last argument, with no value after it, counts as absent.
		return i < 0 || i + 1 >= QaArgs.Length ? null : QaArgs[i + 1];
	}

	/// <summary>APA-W4: una pulsación colada (down + up) por el mismo canal que los botones
	/// del jugador —`Input.ParseInputEvent`, así que la cola interna los respeta.</summary>
	private static void QaKey(Key k)
	{
		// Down then up through ParseInputEvent, so the fake press takes the same input path as a
		// real key.
		Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
		Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
	}

	/// <summary>El botón de un mando por su posición real (BRIEF_F5_B C5): la tecla que figura en su tira,
	/// no un cableado aparte.</summary>
	private static void QaSeatKey(Seats.Seat seat, Seats.SeatAction a)
	{
		var b = Seats.SeatKeys.MapOf(seat).Primary(seat, a);
		// A seat with no key bound to that action sends nothing.
		if (b.Key == 0) return;								// sin acción en ese botón
		QaKey(Seats.SeatKeys.GodotKey(b.Key));
	}

	// ───────── Entrada ─────────

	private void OnStageInput(InputEvent e)
	{
		if (e is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
		if (_bench.Visible || _box.Visible || Help.IsOpen) return;
		switch (_phase)
		{
			case Phase.Pick:
				// El clic apunta además de tirar: fuera del plato, o en pitchout, tira sin mover la mira.
				if (_pitchout || !HumanPitches || !AimFromClick(mb.Position)) { if (_pitchout) ThrowPitchout(); else LockAim(); }
				break;
			case Phase.Meter:
				if (_meter.Running) _meter.Press();
				break;
			case Phase.Flight:
				if (HumanBats) Swing();
				break;
			case Phase.Reveal:
			case Phase.SideChange:
				SkipSoon();
				break;
		}
		AcceptEvent();
	}

	// ───────── Entrada de teclado ─────────

	private bool AimFromClick(Vector2 at)
	{
		float ppm = _park.PxPerMetre;
		var platePos = _park.WorldToView(new Vector3(0f, 0.432f, 0f));
		double xm = (at.X - platePos.X) / ppm;
		// The click counts only within 0.9 m of the plate's centre sideways and one metre's worth
		// of pixels vertically.
		if (ppm <= 0f || Math.Abs(xm) > 0.9 || Math.Abs(at.Y - platePos.Y) > ppm) return false;
		bool snap = SnapClick(ref xm);
		_target = xm;
		Replan();
		Hint();
		return snap;
	}

    public override void _Input(InputEvent e)
	{
		if (QaKeyLog && e is InputEventKey kl && !kl.Echo) QaLogKey(kl);
		if (_bench.Visible)										// hermético: con el banquillo abierto las teclas son suyas
		{
			// With the bench open it takes every key; echoes pass only for up/down so lists scroll
			// when held.
			if (e is InputEventKey bk && bk.Pressed && (!bk.Echo || BenchRepeats(bk))) _bench.OnKey(bk);	// el eco solo de las teclas que repiten (APA-L1)
			if (e is InputEventKey) GetViewport().SetInputAsHandled();
			return;
		}
		if (e is InputEventKey bx && bx.Pressed && !bx.Echo)
		{
			// With the box open only Escape or Tab close it, and every other new key press is
			// swallowed.
			if (_box.Visible) { if (bx.Keycode is Key.Escape or Key.Tab) CloseBox(); GetViewport().SetInputAsHandled(); return; }
			if (bx.Keycode == Key.Tab && BoxAllowed) { OpenBox(); GetViewport().SetInputAsHandled(); return; }	// el cajón, por Tab
			if (bx.Keycode == Key.F1 && PrePitch && !Help.IsOpen) { Help.Open("duelo", this); GetViewport().SetInputAsHandled(); return; }	// la guía, antes de tirar (BRIEF_AYUDAS §4)
		}
		if (Help.IsOpen) return;
		if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
		var mapped = Seats.SeatKeys.Resolve(k);
		bool resolved = mapped != null;
		var (seat, acts) = mapped ?? (Seats.Seat.Solo, Seats.SeatActs.None);
		// A seat's open signature strip takes that seat's keys before the phase handler.
		if (resolved && FanKey(seat, acts)) { GetViewport().SetInputAsHandled(); return; }
		bool handled = _phase switch
		{
			Phase.Meter => MeterKey(seat, acts, resolved),
			Phase.Armed or Phase.Flight => FlightKey(seat, acts, resolved),
			Phase.Set => SetKey(acts),
			Phase.Pick => PickKey(seat, acts, resolved),
			Phase.Play => PlayKey(k, seat, acts, resolved),
			Phase.Reveal or Phase.SideChange => NextKey(k, acts, resolved),
			_ => false,
		};
		if (handled) GetViewport().SetInputAsHandled();
	}

	/// <summary>APA-L1: en el banquillo solo repiten las teclas de subir y bajar.</summary>
	private static bool BenchRepeats(InputEventKey k) =>
		Seats.SeatKeys.Resolve(k) is { } r && (r.Item2.Has(Seats.SeatAction.RunUp) || r.Item2.Has(Seats.SeatAction.RunDown));

	private bool MeterKey(Seats.Seat seat, Seats.SeatActs acts, bool resolved)
	{
		if (!resolved || !acts.Has(Seats.SeatAction.Action) || seat != _defSeat) return false;
		if (_meter.Running) _meter.Press();
		return true;
	}

	/// <summary>El swing lo da la acción del mando que batea (APA-V3).</summary>
	private bool FlightKey(Seats.Seat seat, Seats.SeatActs acts, bool resolved)
	{
		if (!HumanBats || !resolved || seat != _offSeat || !acts.Has(Seats.SeatAction.Action)) return false;
		{
			Swing();
			return true;
		}
	}

	/// <summary>APA-C3: en el set la acción de cualquier mando arranca el lanzamiento.</summary>
	private static bool SetKey(Seats.SeatActs acts) => acts.Has(Seats.SeatAction.Action);

	private bool PickKey(Seats.Seat seat, Seats.SeatActs acts, bool resolved)
	{
		if (!resolved || seat != _defSeat) return false;						// el mando del pitcher manda
		if (acts.Has(Seats.SeatAction.Action)) { if (_pitchout) ThrowPitchout(); else LockAim(); return true; }
		int pitch = acts.Pitch;
		if (pitch >= 0) { PickIndex(pitch); return true; }
		if (acts.Aim != 0 && !_pitchout) { AimTap(acts.Aim); return true; }
		return false;
	}

	private bool NextKey(Godot.InputEventKey k, Seats.SeatActs acts, bool resolved)
	{
		if (Seats.SeatKeys.IsEnter(k)) { NextOrSkip(); return true; }
		if (resolved && acts.Has(Seats.SeatAction.Action)) { SkipSoon(); return true; }
		return false;
	}

	/// <summary>La rúbrica de cada mando (APA-D1): con ella abierta, las teclas de ese mando son suyas.</summary>
	private bool FanKey(Seats.Seat seat, Seats.SeatActs acts)
	{
		if (acts.Has(Seats.SeatAction.Bench))
		{
			if (_phase is not (Phase.Pick or Phase.Set)) return false;
			if (_strip.BenchOpen && _fanSeat == seat) { _strip.Close(); return true; }
			_strip.Close();
			if (_hot) { _fanSeat = seat; _strip.SetSeat(seat, SeatColor(seat)); UpdateStrip(); }	// cada mando con su rúbrica (BRIEF_F5_B)
			_strip.Toggle();
			return true;
		}
		return _strip.BenchOpen && seat == _fanSeat && _strip.FanKey(acts);
	}

	/// <summary>Juego manual: el equipo que ataca manda a los corredores y el que defiende a su fildeador.</summary>
	private bool PlayKey(Godot.InputEventKey k, Seats.Seat seat, Seats.SeatActs acts, bool resolved)
	{
		if (Seats.SeatKeys.IsEnter(k)) { Next(); return true; }
		if (_field is not { } fp || !_playStarted) return false;				// los mandos solo cuentan con el campo en juego
		// During a short grace window after the hit, offense keys are swallowed so a held swing
		// press does not send runners.
		var rec = Now - _revealAt < 0.45000002f;									// un margen de gracia tras el bateo para el que ataca
		if (fp.UserOffense && (_net != null || seat == _offSeat) && rec) return true;
		if (_net != null) return NetPlayKey(k, fp);
		if (!resolved) return false;
		int b = acts.Base;
		if (fp.UserOffense && seat == _offSeat)
		{
			// The command is still sent when the closed infield refuses it; the hint only warns.
			if (b > 0) { if (CuadroRefuses(fp, b)) CuadroHint(seat); fp.CmdSend(b); _qaCmd = QaSendCmd[b]; return true; }			// APA-H13: con el cuadro cerrado avisa
			if (acts.Has(Seats.SeatAction.SendAll)) { if (fp.CuadroClosed) CuadroHint(seat); fp.CmdSendAll(); _qaCmd = "manda"; return true; }
			if (acts.Has(Seats.SeatAction.Brake)) { fp.CmdHoldAll(); _qaCmd = "frena"; return true; }
		}
		if (fp.UserDefense && seat == _defSeat)
		{
			if (b > 0) { fp.CmdThrow(b); _qaCmd = QaThrowCmd[b]; return true; }
			if (acts.Has(Seats.SeatAction.Cutoff)) { FieldCutoff(fp); _qaCmd = "relevo"; return true; }
			if (acts.Has(Seats.SeatAction.Switch)) { FieldSwitch(fp); _qaCmd = "cambia"; return true; }
		}
		return false;
	}

	/// <summary>APA-V4: un rechazo deja aviso.</summary>
	private static bool CuadroRefuses(FieldPlay fp, int b) => fp.CuadroClosed && (fp.ReturnMask() & (1 << b)) == 0;
	private void CuadroHint(Seats.Seat seat) => (_hot && seat == Seats.Seat.P2 ? _deck.Play2 : _deck.Play).SetHint(CuadroText);

	// ───────── El juego manual ─────────

	/// <summary>Cada toque de dirección vale un paso fino de la mira (APA-U2).</summary>
	private void AimTap(int dir)
	{
		if (_holdT == 0f) _deck.EndResult();
		_holdDir = dir;
		// A tiny positive hold time marks a hold in progress without yet passing the 0.15 s ramp
		// threshold.
		_holdT = 0.0001f;
		_target = SnapSlide(_target + dir * AimFine, dir);
		Replan();
	}

	/// <summary>Sostenida, la dirección rampa el avance de la mira (APA-F6); al soltar la rampa se reinicia.</summary>
	private void MoveTarget(float dt)
	{
		int held = Seats.SeatKeys.HeldAimX(_defSeat.GetValueOrDefault());
		if (held == 0)
		{
			if (_holdT > 0f) { _holdT = 0f; _holdDir = 0; _slideHinted = false; Hint(); }
			return;
		}
		if (held != _holdDir)
		{
			if (_holdT == 0f) _deck.EndResult();
			_holdDir = held;
			_holdT = 0.0001f;
		}
		_holdT += dt;
		if (_holdT <= 0.15f) return;
		// After 0.15 s held, the aim speed ramps from 0.15 to 0.9 per second over AimRamp.
		float rate = 0.15f + 0.75f * Math.Clamp((_holdT - 0.15f) / AimRamp, 0f, 1f);
		_target = SnapSlide(_target + held * rate * dt, held);
		Replan();
	}

	/// <summary>El fildeador del mando que defiende: su carrera y el resalte del controlado; en pausa no se mueve.</summary>
	private void FeedFielder(FieldPlay fp)
	{
		Seats.Seat s;
		if (fp.UserDefense && _defSeat is { } def && !PauseOpen) s = def;
		else return;
		if (QaManualField || QaSoakField) QaSteer(fp, s);					// al mando virtual lo mueve el mismo QA
		int dir = Seats.SeatKeys.HeldRun(s);
		// Fielder movement is sent only when the held direction changes, not every frame.
		if (dir != _runDir) { _runDir = dir; FieldMove(fp, dir); }
		int ver = fp.ControlledVersion;								// cada mando con su color
		if (ver != _ctlShown) { _ctlShown = ver; _park.SetControlled(FieldControlled(fp), SeatColor(s)); }
	}

	private void StartManual(FieldPlay fp)
	{
		_runDir = -1;														// sentido del mando: -1 = ninguno
		// int.MinValue guarantees the first controlled-fielder version differs, so the highlight
		// is drawn at once.
		_ctlShown = int.MinValue;
		_qaThrowAt = -1f;
		// Online the fielders are not set up as manual here.
		if (_net == null) FieldManual(fp, fp.UserDefense);
	}
}
