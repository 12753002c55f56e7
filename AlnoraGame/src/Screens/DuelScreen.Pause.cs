using System;
using System.Linq;
using Godot;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game;
using Alnora.Game.Seats;
using Alnora.Game.Ui;
using Alnora.Game.Duel;
using Alnora.Game.Online;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
	// -- modo QA · fildeo a mano: un bot aporreando el teclado --------------------------------
	// `ALNORA_QA_MANUAL_BOT=1`: en cada jugada toma el control del fildeador, corre hacia la bola y,
	// con la pelota ya suya, tira. Mide el lag de control y los cuadros que faltan, y con
	// `ALNORA_QA_SHOT=<dir>` guarda capturas de la jugada.

	/// <summary>Arranca las mediciones de una jugada en juego.</summary>
	private void QaMbStart(NetPlayStart s)
	{
		if (!QaManualBot) return;
		_qaMbSeq = s.Seq; _qaMbPlays++;
		_qaMbDrawn = _qaMbStarve = 0;
		// -2 differs from every controller value, including -1, so the first frame always logs who
		// controls.
		_qaMbCtlLast = -2; _qaMbLagCtl = -1; _qaMbLagT0 = 0; _qaMbShot = 0;
		_qaMbHeldAt = _qaMbStallAt = -1f; _qaMbStallMax = 0f;
		_qaMbSwitched = _qaMbThrown = _qaMbProbed = _qaMbManual = false;
		_qaMbCtl = ""; _qaMbBallT = -1; _qaMbBallV = default;
	}

	/// <summary>
	/// Manda la tecla de este intervalo al control (SeatKeys.QaRun): correr hacia la bola, cambiar de
	/// fildeador (Q) en jugadas alternas y, con la bola en la mano, tirar (E el relevo, I a segunda, L a primera).
	/// </summary>
	private void QaMbSteer(FieldPlay fp, float now)
	{
		SeatKeys.QaRun ??= [-1, -1, -1];
		int c = fp.ControlledFielder;
		int key = 0;
		// Steering waits 0.6 s into the play so the ball has left the bat.
		if (c >= 0 && fp.Ball == BallState.Batted && fp.T >= 0.6)
		{
			bool fly = fp.FlyLandT > fp.T;
			V2 ball = new(fp.BX, fp.BY);
			// hacia donde cae si es un batazo al aire; si no, un poco por delante de la bola
			double lead = fly ? 0 : Math.Min(2.0, fp.F[c].P.Dist(ball) / 7.0);
			key = ManualFieldAi.Toward(fp.F[c].P, fly ? new V2(fp.FlyLandX, fp.FlyLandY) : ball + _qaMbBallV * lead, 0.3);
			// Switches fielder with Q only on odd-numbered plays, so switching and not switching
			// are both exercised.
			if (!_qaMbSwitched && fp.T > 1.3 && _qaMbPlays % 2 == 1)
			{
				_qaMbSwitched = true;
				GD.Print($"QA fildeo en línea: jugada {_qaMbSeq} · Q (cambio de fildeador) con el {c} a t {fp.T:0.00} s");
				QaKey(SeatKeys.GodotKey(PhysKey.Q));
			}
		}
		else if (c >= 0 && fp.Ball == BallState.Held && fp.Holder == c && !_qaMbThrown)
		{
			// ya la tiene y todavía no ha tirado
			if (_qaMbHeldAt < 0) _qaMbHeldAt = now;
			else if (now - _qaMbHeldAt > 0.25f)
			{
				_qaMbThrown = true;
				// Fielders 6 and up throw to the relay man, fielder 2 throws to second, and the
				// rest throw to first.
				PhysKey k = c >= 6 ? PhysKey.E : (c == 2 ? PhysKey.I : PhysKey.L);
				GD.Print($"QA fildeo en línea: jugada {_qaMbSeq} · {k switch { PhysKey.I => "I (a segunda)", PhysKey.E => "E (relevo)", _ => "L (a primera)" }} con el {c} a t {fp.T:0.00} s");
				QaKey(SeatKeys.GodotKey(k));
			}
		}
		SeatKeys.QaRun[0] = key;
	}

	/// <summary>Marca el instante del pulso para la medida del lag de control.</summary>
	private void QaMbPressed(FieldPlay fp)
	{
		if (!QaManualBot || _qaMbProbed || fp.ControlledFielder < 0) return;
		_qaMbProbed = true;   // un pulso por jugada
		_qaMbLagCtl = fp.ControlledFielder;
		_qaMbLagPos = fp.F[_qaMbLagCtl].P;
		_qaMbLagT0 = Time.GetTicksUsec();
	}

	/// <summary>Un cuadro dibujado: velocidad de la bola, cuadros que faltan, quién controla, el lag y las capturas.</summary>
	private void QaMbFrame(FieldPlay fp, FieldFrame a, FieldFrame b, double t, float now)
	{
		_qaMbDrawn++;
		// Resampling at most every 0.05 s of play time keeps the velocity estimate from dividing
		// by tiny gaps. A negative _qaMbBallT marks the first sample, which only records the
		// position.
		if (fp.T > _qaMbBallT + 0.05)   // velocidad de la bola, para anticipar el alcance
		{
			V2 ball = new(fp.BX, fp.BY);
			if (_qaMbBallT >= 0) _qaMbBallV = (ball - _qaMbBall) * (1 / (fp.T - _qaMbBallT));
			_qaMbBall = ball; _qaMbBallT = fp.T;
		}
		// cuadros que faltan: la interpolación se queda sin siguiente cuadro frente al reloj
		if (b is null && a.End is null && t > a.T)
		{
			if (_qaMbStallAt < 0f) _qaMbStallAt = now;
			_qaMbStarve++;
		}
		else if (_qaMbStallAt >= 0f)
		{ _qaMbStallMax = Math.Max(_qaMbStallMax, now - _qaMbStallAt); _qaMbStallAt = -1f; }
		// quién controla: la secuencia de fildeadores con el control
		int ctl = fp.ControlledFielder;
		if (ctl != _qaMbCtlLast)
		{
			// Records each change of controller once, for example "-1>3>6".
			_qaMbCtlLast = ctl; _qaMbCtl += (_qaMbCtl.Length > 0 ? ">" : "") + ctl;
			if (ctl >= 0) _qaMbManual = true;
		}
		// lag de control: del pulso a que el fildeador controlado se mueve
		if (_qaMbLagT0 > 0 && _qaMbLagCtl >= 0 && fp.F[_qaMbLagCtl].P.Dist(_qaMbLagPos) > 0.03)
		{
			double ms = (Time.GetTicksUsec() - _qaMbLagT0) / 1000.0;
			_qaMbLagT0 = 0;
			QaMbLags.Add(ms);
			// The median is the element at Count/2 of the sorted copy; with 4 measurements that is
			// the third one.
			var s = QaMbLags.OrderBy(x => x).ToList();
			GD.Print($"QA fildeo en línea: retardo tecla → pantalla {ms:0} ms (jugada {_qaMbSeq}, retardo de cuadros {_netDelay * 1000f:0} ms) · {s.Count} medidas: mín {s[0]:0} · mediana {s[s.Count / 2]:0} · máx {s[^1]:0} ms");
		}
		// dos capturas por jugada con control, en las dos primeras jugadas
		if (QaMbDir is null || ctl < 0 || _qaMbShotPlays >= 2 || _qaMbShot >= 2) return;
		// Screenshots are taken at 1.0 s and 2.4 s of play, on two plays at most.
		double want = _qaMbShot == 0 ? 1.0 : 2.4;
		if (fp.T < want) return;
		string path = QaMbDir.PathJoin($"{(fp.UserDefense ? "fildea" : "batea")}_{_qaMbSeq:00}_{_qaMbShot}.png");
		DirAccess.MakeDirRecursiveAbsolute(QaMbDir);
		((Texture2D)GetViewport().GetTexture()).GetImage().SavePng(path);
		GD.Print($"QA fildeo en línea: captura {path} · t {fp.T:0.00} s · controla {ctl}");
		if (++_qaMbShot == 2) _qaMbShotPlays++;
	}

	private void QaMbEnd()
	{
		if (SeatKeys.QaRun is not null) SeatKeys.QaRun[0] = -1;
		if (_qaMbStallAt >= 0f)
			_qaMbStallMax = Math.Max(_qaMbStallMax, DuelArt.Now - _qaMbStallAt);
		var last = _netFrames.Count > 0 ? _netFrames[^1] : null;
		GD.Print($"QA fildeo en línea: jugada {_qaMbSeq} · {(_field?.UserDefense == true ? "yo fildeo" : "yo bateo")} · manual {_qaMbManual} · retardo {_netDelay * 1000f:0} ms · {_qaMbDrawn} cuadros dibujados · sin siguiente {_qaMbStarve} (máx {_qaMbStallMax * 1000f:0} ms) · servidor {_netFrames.Count} cuadros, fin t {last?.T:0.000} bola ({last?.BX:0.00},{last?.BY:0.00}) {last?.End?.Mark} · control {_qaMbCtl}");
	}

	// -- pausa -----------------------------------------------------------------------------
	private bool PauseOpen => _pause.IsOpen;
	public bool IsFriendly => _net is not null && _setup.Practice;
	public bool NoticeMayFocus => _phase == Phase.Over || _pause.IsOpen;
	public void LeaveForFriendly()
	{
		// Shares the _leaving flag with PauseExit, so whichever path runs first wins.
		if (_leaving) return;
		_leaving = true;
		ReleaseFaces();
		if (_net is not null)
		{
			_net.Close();
			return;
		}
		// Outside the net branch, practice games end without closing the game state.
		if (!_setup.Practice)
			GameState.Close();
	}

	/// <summary>
	/// Monta el menú de pausa con lo que necesita saber del duelo: cuándo puede abrirse, qué pasa al pausar,
	/// al simular el resto y al salir, y el texto de salir según el tipo de juego.
	/// </summary>
	private void BuildPause()
	{
		var net = _net;
		Ui.PauseMenu.Host h = new()
		{
			Online = net is not null,
			VsHuman = net?.VsHuman == true,
			HotSeat = _hot,
			CanOpen = () => _phase != Phase.Over && !_leaving && !_box.Visible && !_bench.Visible && !Help.IsOpen,
			Paused = OnPaused,
			SimRest = PauseSimRest,
			Exit = PauseExit,
			AskPause = net is { VsHuman: true } ? () => net.Request("pausa") : null,
			PauseBlocked = () => net?.Status is { } st
				? st.State == "pausa" ? "pausa acordada"
				: st.Pending == "pausa" && st.PendingBy == net.MyTeam ? "pedida · esperando al rival"
				: null : null,
			SimRestBlocked = () => CoverUp ? "después de la presentación" : null,
			State = PauseState,
			ExitBody = net is not null
				? _setup.Practice
					? "El amistoso sigue en el servidor y la IA dirige tu equipo hasta el final. El resultado cuenta en tu récord."
					: net.VsHuman
						? "El juego sigue en el servidor y la IA dirige tu equipo. Puedes volver desde la liga y recuperarlo en el próximo turno al bate."
						: "El juego queda suspendido. Vuelve con Jugar, o la IA lo termina cuando el comisionado avance."
				: _setup.Event is not null
					? $"El {_setup.Event} sigue pendiente: lo juegas o lo simulas al volver. Tu carrera queda guardada tal como estaba antes del juego."
				: _setup.Practice
					? "El partido rápido termina aquí. No se guarda nada."
					: $"Este juego no cuenta: sigue pendiente en la Jornada {Jornada} y lo juegas o lo simulas al volver. Tu carrera queda guardada tal como estaba antes del juego.",
		};
		_pause = new PauseMenu(h);
		// Added last so it draws above the duel.
		AddChild(_pause);   // encima del juego
		if (QaArg("--pause-shot") is { } qps)
			QaPauseShot(qps);
		if (Array.IndexOf(QaArgs, "--qa-pause-test") >= 0)
			QaPauseTest();
		if (Array.IndexOf(QaArgs, "--qa-pause-volume") >= 0)
			QaPauseVolume();
		if (QaHrCut is not null)
			_park.PlayEvent += QaHrCutEvent;
	}

	private void OnPaused(bool on)
	{
		// Online the game keeps running on the server, so nothing freezes here. Resetting the key
		// to int.MinValue, which PauseTrack never builds, makes its next call refresh the menu.
		if (_net is not null) { _pauseKey = int.MinValue; return; }
		// The duel clock freezes together with the node, so flight time measured against _relAt
		// resumes where it stopped.
		DuelArt.Freeze(on);
		// Disabling processing stops this screen's input and per-frame logic while paused. Inherit
		// hands control back to the parent on resume.
		ProcessMode = on ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
	}

	/// <summary>
	/// Refresca el menú de pausa cuando cambia lo que enseña: marcador, entrada, outs, presentación en
	/// pantalla o fin del juego.
	/// </summary>
	private void PauseTrack()
	{
		var req = LatestReq;
		bool play = _phase == Phase.Play;
		int a = play ? _liveAway : req.AwayRuns, h = play ? _liveHome : req.HomeRuns, o = play ? _liveOuts : req.Outs;
		// Packs the shown state into one int so Refresh runs only when something changes. Each
		// factor must exceed its field's range: away runs times 128 leaves room for home runs
		// 0..127, inning times 64 allows 0..63, then one bit each for bottom, cover and over, and
		// outs 0..3. For example away 3, home 2, inning 5 top, 1 out, no cover, not over packs to
		// ((((3*128+2)*64+5)*2+0)*4+1)*2*2*2 = 790616.
		int key = (((((a * 128 + h) * 64 + req.Inning) * 2 + (req.Bottom ? 1 : 0)) * 4 + o)
			* 2 + (CoverUp ? 1 : 0)) * 2 + (_phase == Phase.Over ? 1 : 0);
		if (key == _pauseKey) return;
		_pauseKey = key;
		_pause.Refresh();
	}

	private string PauseState()
	{
		var req = LatestReq;
		int a = _phase == Phase.Play ? _liveAway : req.AwayRuns, h = _phase == Phase.Play ? _liveHome : req.HomeRuns;
		int o = _phase == Phase.Play ? _liveOuts : req.Outs;
		string stage = _net is null
			? _setup.Practice ? _setup.Event ?? "Partido rápido" : $"Jornada {Jornada}"
			: "En línea";
		return $"{stage} · {req.Away.Abbr} {a} · {req.Home.Abbr} {h} · {DuelScreenText.Inning(req.Inning, req.Bottom)} · {o} {(o == 1 ? "out" : "outs")}";
	}

	/// <summary>
	/// Simular el resto: el pitcheo pendiente se resuelve y se entrega sin mostrarse, y el resto del juego se
	/// simula. En línea lo lleva el servidor.
	/// </summary>
	private void PauseSimRest()
	{
		if (_net is not null) { NetSimRest(); return; }
		// Simulating is refused while the presentation covers the field, which matches
		// SimRestBlocked.
		if (CoverUp) return;
		// A pitch is still pending in these phases and must be resolved and submitted before the
		// sim, or it would be lost. The ??= keeps a result that was already resolved.
		if (_phase is Phase.Armed or Phase.Flight)
		{
			// el pitcheo pendiente, resuelto y entregado sin mostrarse
			_park.PitchBall = null;   // la bola no llega a verse
			_res ??= _live.Resolve(null);
			_req.HitAndRun = _hnr;
			_req.Pitchout = _pitchout;
			_live.Submit();
			_phase = Phase.Reveal;
		}
		SimulateRest();
	}

	private void PauseExit()
	{
		// Guards against a double exit, since Close and the deferred navigation must run only
		// once.
		if (_leaving) return;
		_leaving = true;
		if (_net is not null)
		{
			_net.Close();
			// Deferred so the screen change happens after the current input callback has unwound,
			// not while the pause menu is still handling the key.
			Callable.From(_main.FinishOnlineGame).CallDeferred();
			return;
		}
		Callable.From(_main.ShowMenu).CallDeferred();
	}

	/// <summary>
	/// Autoprueba de la pausa (`--pause-shot=<etapa>`): abre el menú durante la presentación («intro»), antes
	/// del siguiente pitcheo («simular» y el nombre de cualquier panel) o con el lanzamiento en vuelo
	/// («simular-vuelo», que sigue como «simular»), mide los cuadros al abrir, entra en el panel pedido y mide
	/// sus cuadros. Con «salir-si» confirma además la salida y comprueba que el duelo deja el árbol.
	/// </summary>
	private async void QaPauseShot(string what)
	{
		SceneTree tree = (SceneTree)Engine.GetMainLoop();
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);   // un cuadro: el juego en marcha
		if (what == "intro")
			await ToSignal(tree.CreateTimer(4.0), SceneTreeTimer.SignalName.Timeout);
		else if (what == "simular-vuelo")
		{
			// Waits until the pitch has been in flight for longer than FieldFrameDelay, so the
			// pause lands mid-flight. Each loop checks IsInstanceValid because the screen can be
			// freed meanwhile.
			while (IsInstanceValid(this) && (_phase != Phase.Flight || _relAt < 0f || DuelArt.Now - _relAt <= FieldFrameDelay))
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
			what = "simular";   // con el lanzamiento en vuelo, el resto como «simular»
		}
		else
		{
			while (IsInstanceValid(this) && (CoverUp || _phase is not (Phase.Pick or Phase.Set)))
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);   // a la espera del siguiente pitcheo, sin presentación
			await ToSignal(tree.CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
		}
		if (!IsInstanceValid(this)) return;
		QaKey(Key.Escape);
		var ms = new double[4];
		ulong u0 = Time.GetTicksUsec();
		for (int i = 0; i < ms.Length; i++)
		{
			await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
			ulong u1 = Time.GetTicksUsec();
			ms[i] = (u1 - u0) / 1000.0;
			u0 = u1;
		}
		GD.Print($"QA pausa: menú abierto {PauseOpen} · fase {_phase} · reloj {DuelArt.Now:0.000} · cuadros al abrir {string.Join(" / ", ms.Select(m => m.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)))} ms");
		bool confirm = what == "salir-si";
		if (confirm) what = "salir";
		// For the menu and intro stages the test only opens the pause menu. IndexOf at or below 0
		// also stops here.
		int n = what is "menu" or "intro" ? 0 : _pause.IndexOf(what);   // menú e intro: solo abrir
		if (n <= 0) return;
		for (int i = 0; i < 3; i++) await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		// One key per frame, so the menu handles every Down press.
		for (int i = 0; i < n; i++) { QaKey(Key.Down); await ToSignal(tree, SceneTree.SignalName.ProcessFrame); }   // una tecla por cuadro
		QaKey(Key.Enter);   // abrir el panel
		if (what == "simular") ms = new double[30];   // simular: más cuadros que medir
		u0 = Time.GetTicksUsec();
		for (int i = 0; i < ms.Length; i++)
		{
			await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
			ulong u1 = Time.GetTicksUsec();
			ms[i] = (u1 - u0) / 1000.0;
			u0 = u1;
		}
		if (what == "simular") GD.Print($"QA pausa: simular · peor cuadro {ms.Max():0.0} ms · fase {_phase}");
		GD.Print($"QA pausa: panel «{what}» abierto · cuadros {string.Join(" / ", ms.Select(m => m.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)))} ms");
		if (!confirm) return;
		QaKey(Key.Right);   // al botón de confirmar
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		QaKey(Key.Enter);   // confirmar la salida
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);   // el panel cerrándose
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);   // y la llegada al menú
		GD.Print($"QA pausa: salir confirmado · duelo en el árbol {IsInstanceValid(this) && IsInsideTree()} · reloj del duelo congelado {DuelArt.Frozen}");
	}
	// -- autoprueba paso a paso (`--qa-pause-test`) ----------------------------------------
	// Pausa con la pelota en el aire y con la jugada en marcha: con el menú abierto el reloj del
	// duelo, el vuelo y la jugada se quedan quietos y las teclas no llegan al juego; al cerrarlo
	// todo sigue desde donde estaba.
	private async void QaPauseTest()
	{
		bool okAll = true;
		SceneTree tree = (SceneTree)Engine.GetMainLoop();
		static string t(double v) => v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
		async System.Threading.Tasks.Task WaitRealSeconds(double s)
			=> await ToSignal(tree.CreateTimer(s, processAlways: true, processInPhysics: false, ignoreTimeScale: true), SceneTreeTimer.SignalName.Timeout);
		while (IsInstanceValid(this) && (_phase != Phase.Flight || _relAt < 0f || DuelArt.Now - _relAt <= FieldFrameDelay))
			await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!IsInstanceValid(this)) return;
		float c0 = DuelArt.Now, t0 = DuelArt.Now - _relAt;
		var b0 = _park.PitchBall;
		Phase ph0 = _phase;
		QaKey(Key.Escape);   // con la pelota en el aire
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		float c1 = DuelArt.Now;
		bool open = PauseOpen;
		var b1 = _park.PitchBall;
		float t1 = DuelArt.Now - _relAt;
		// These keys would swing or open panels if they reached the game. The test checks that
		// none of that happened.
		QaKey(Key.K); QaKey(Key.Tab); QaKey(Key.A); QaKey(Key.B);   // teclas que no han de llegar al juego
		await WaitRealSeconds(1.5);
		float c2 = DuelArt.Now;
		float t2 = DuelArt.Now - _relAt;
		var b2 = _park.PitchBall;
		var ph2 = _phase;
		bool swung = _swingDone && _pressAt >= c0;
		QaKey(Key.Escape);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		float b = DuelArt.Now;
		float c = DuelArt.Now - _relAt;
		// Passes only if the clock, phase and ball stayed still while paused, and resuming
		// advanced the clock by less than PlayDelay.
		var passV = open && c2 == c1 && ph2 == ph0
			&& b2 == b1 && !swung && !_box.Visible && !_bench.Visible && b - c2 < PlayDelay;
		okAll &= passV;
		GD.Print($"QA pausa: vuelo · abierto {open} · reloj al pausar {t(c0)} → {t(c1)}, tras 1.5 s {t(c2)} (quieto: {c2 == c1}) · t de vuelo {t(t0)} → {t(t1)} (al abrir) → {t(t2)} → al seguir {t(c)} (+{t(c - t2)} s, un cuadro) · bola quieta {b2 == b1} · fase {ph0} → {ph2} · teclas filtradas: swing {swung}, box {_box.Visible}, banca {_bench.Visible} · {(passV ? "OK" : "FALLA")}");
		// Waits for a field play that has started, has not ended, and has no pitch in flight.
		while (IsInstanceValid(this) && (_field is null || !_playStarted || _field.Done || _relAt >= 0f))
			await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!IsInstanceValid(this)) return;
		double f0 = _field.T;
		float c3 = DuelArt.Now;
		QaKey(Key.Escape);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		double f1 = _field.T;
		float pc1 = DuelArt.Now;
		QaKey(Key.L); QaKey(Key.Kp6); QaKey(Key.Q);   // teclas de fildeo con el menú abierto
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		await WaitRealSeconds(1.5);
		double f2 = _field.T;
		float pc2 = DuelArt.Now;
		var pph = _phase;
		bool stillOpen = PauseOpen;
		if (stillOpen) { QaKey(Key.Escape); await ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
		double f3 = _field?.T ?? f2;
		float c4 = DuelArt.Now;
		// Play time must not move while paused, and once resumed it must advance less than 0.1 s
		// in one frame.
		bool passA = f2 == f1 && pc2 == pc1 && pph == Phase.Play && f3 - f2 < 0.1;
		okAll &= passA;
		GD.Print($"QA pausa: jugada · T {f0:0.0000} → {f1:0.0000} (2 cuadros hasta abrir), tras 1.5 s {f2:0.0000} (quieta: {f2 == f1}) → " +
			$"al seguir {f3:0.0000} " +
			$"(+{f3 - f2:0.0000} s de jugada) · reloj {t(pc1)} → {t(pc2)} → {t(c4)} · menú seguía abierto {stillOpen} · {(passA ? "OK" : "FALLA")}");
		GD.Print("QA pausa: " + (okAll ? "todo OK" : "HAY FALLAS"));
		await WaitRealSeconds(0.3);
		AppShutdown.Quit(tree, 0);
	}
}
