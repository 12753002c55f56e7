using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// El duelo en turnos: recorridos de QA (robot) que prueban la ayuda, la banca, los cambios, el revelado y el pitchout, e imprimen en la consola lo que ven.
/// </summary>
public partial class DuelScreen : Control
{
	/// <summary>QA (robot): entra a un juego online privado (tope de un minuto) y recorre la ronda de captura de punta a punta, imprimiendo en la consola lo que ve:
	/// la ayuda (F1), el cambio en el turno del que batea, el cambio de lanzador en el mismo turno, el revelado con clic y con tecla, y el <i>pitchout</i>.
	/// Después deja el juego seguir solo con latidos periódicos.</summary>
	public async Task QaOnline(double maxSecs = 1500)
	{
		QaHold = true;
		// The one-minute deadline covers both gaining the toss and entering the match. The loop
		// ends on whichever comes first, so later steps may run without having gained it.
		var end = NetDuel.Clock + 60; // un minuto para ganar el tiro Y entrar
		while (NetDuel.Clock < end && !QaGain(_net)) await WaitFrames(1);
		Log($"empieza · mi equipo {UserTeam.Abbr} · alineación {QaNombres(MyLineup(_req))}");

		QaKey(Key.F1); await WaitFrames(4);
		Log($"F1 en Pick → ayuda abierta {Help.IsOpen}"); QaKey(Key.Enter);
		await WaitFrames(4);
		Log($"Enter cierra la ayuda → abierta {Help.IsOpen} · fase {_phase} · fijado {_myLocked}");

		await WaitSecs(0.5);
		Log($"medio segundo después: fase {_phase} · fijado {_myLocked} (no salió ningún pick)");
		QaPlayBall();
		await WaitFrames(3);

		QaKey(Key.F1); await WaitFrames(4);
		Log($"F1 con el pick fijado (fase {_phase}) → ayuda abierta {Help.IsOpen}");
		if (Help.IsOpen) Help.Close();

		// Only waits for a pick turn where the user is batting. If it doesn't come within 400,
		// both substitutions and the pitcher change are skipped.
		if (await QaWait(() => _phase == Phase.Pick && UserBatting, 400))
		{
			await WaitSecs(3);
			// cambio 1: en la columna del que batea (B › Cambios abre el abanico y elige sustituto)
			double seg0 = NetDuel.Clock;
			// The first bench player is remembered so the poll below can tell when that player has
			// entered the lineup.
			var inP = MyLineup(_req).Bench[0];
			bool fan1 = await QaFan(BenchAct.Subs, Seat.Solo);
			QaSeatKey(Seat.Solo, SeatAction.RunRight); await WaitFrames(1);
			QaSeatKey(Seat.Solo, SeatAction.Action);
			// SlotOf returns a negative value while the player is not in the lineup. The poll
			// stops as soon as the player gets a slot, or after 300 frames.
			for (int fr = 0; fr < 300 && MyLineup(_req).SlotOf(inP.Id) < 0; fr++) await WaitFrames(1);
			Log($"cambio 1 (B › Cambios {(fan1 ? "abrió" : "NO abrió")}): {inP.LastName} en la alineación {MyLineup(_req).SlotOf(inP.Id) >= 0} · reloj {seg0:0.0} → {NetDuel.Clock:0.0} s · SubUsed {MyLineup(_req).SubUsed} · banca «{_bench.DebugStatus}»");
			QaKey(Key.Escape); await WaitFrames(3);
			if (QaShot != "")
			{
				// captura tras unos cuadros dibujados, en el tamaño de la pantalla del móvil
				int fr0 = Engine.GetFramesDrawn();
				// Waits until six more frames have been drawn, capped at 300 iterations, so a
				// renderer that draws nothing cannot hang the walk.
				for (int c = 0; c < 300 && Engine.GetFramesDrawn() - fr0 < 6; c++) await WaitFrames(1);
				Image si = GetViewport().GetTexture().GetImage();
				// Only downsizes and keeps the aspect ratio. For example, 2880×1800 becomes
				// 1440×900. Narrower images are saved as they are.
				if (si.GetWidth() > 1440) si.Resize(1440, (int)Math.Round(si.GetHeight() * 1440.0 / si.GetWidth()), Image.Interpolation.Lanczos);
				si.SavePng(QaShot);
				Log("captura tras el cambio: " + QaShot);
			}
			// cambio 2, en la BANCA misma: abrir y elegir el sustituto con el teclado, igual que hace el jugador con el mando
			var inB = MyLineup(_req).Bench.FirstOrDefault();
			await QaFan(BenchAct.Subs, Seat.Solo);
			Log($"cambio 2 (Banca, B › Cambios): abierta {_bench.Visible} · aviso «{_bench.DebugStatus}»");
			QaSeatKey(Seat.Solo, SeatAction.RunRight); await WaitFrames(1);
			QaSeatKey(Seat.Solo, SeatAction.Action); await WaitFrames(20);
			Log($"cambio 2 (Banca) tras Enter: {inB?.LastName} entró {inB != null && MyLineup(_req).SlotOf(inB.Id) >= 0} · aviso «{_bench.DebugStatus}»");
			QaKey(Key.Escape); await WaitFrames(3);
			// el mismo cambio, directo al servidor: se registra el rechazo, si lo hay
			if (inB != null)
			{
				string refused = null;
				// The handler is kept in a variable so the same delegate can be unsubscribed
				// afterwards.
				Action<string> alRef = m => refused = m;
				_net.Refused += alRef;
				_net.Substitute(new LineupSub(UserTeamId, SubKind.Replace, 0, inB.Id, -1));
				// If no refusal arrives within 300 frames, refused stays null and is logged as
				// "ninguno".
				for (int fr = 0; fr < 300 && refused == null; fr++) await WaitFrames(1);
				_net.Refused -= alRef;
				Log($"cambio 2 (directo al servidor): rechazo «{refused ?? "ninguno"}» · {inB.LastName} entró {MyLineup(_req).SlotOf(inB.Id) >= 0}");
			}
			await WaitFrames(10);

			// cambio de lanzador en el mismo turno (B › Lanzador, ↓, Enter)
			int p0 = _req.Pitcher.Id; string pn0 = _req.Pitcher.LastName;
			bool fanL = await QaFan(BenchAct.Pitcher, Seat.Solo); await WaitFrames(1);
			// Takes the last PopupMenu child as the one the fan just opened. It stays null when
			// the fan did not open.
			var menu = fanL ? GetChildren(false).OfType<PopupMenu>().LastOrDefault() : null;
			if (menu != null)
			{
				// Press and release are sent as separate events with frames between them, so the
				// menu handles each one as a real keystroke.
				Input.ParseInputEvent(new InputEventKey { Keycode = Key.Down, PhysicalKeycode = Key.Down, Pressed = true }); await WaitFrames(2);
				Input.ParseInputEvent(new InputEventKey { Keycode = Key.Down, PhysicalKeycode = Key.Down, Pressed = false }); await WaitFrames(2);
				Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = true }); await WaitFrames(2);
				Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = false });
			}
			// Polls until the pitcher id changes, for at most 300 frames.
			for (int fr = 0; fr < 300 && _req.Pitcher.Id == p0; fr++) await WaitFrames(1);
			Log($"cambio de lanzador en el mismo turno (B › Lanzador, ↓, Enter; menú {(menu != null ? "abierto" : "NO")}): {pn0} → {_req.Pitcher.LastName} · hecho {_req.Pitcher.Id != p0} · reloj {NetDuel.Clock:0.0} s");
			// The menu may already have been freed after the choice. IsInstanceValid also returns
			// false for null.
			if (GodotObject.IsInstanceValid(menu) && menu.Visible) menu.Hide();
		}
		else Log("no llegó un turno lanzando con banca y bullpen");

		// turno siguiente: otro cambio del que batea
		int batter0 = _req.Batter.Id;
		// The next turn is recognised by a change of batter id, not by a phase change alone.
		if (await QaWait(() => _phase == Phase.Pick && _req.Batter.Id != batter0, 300))
		{
			var inS = MyLineup(_req).Bench[0];
			Log($"turno siguiente: SubUsed {MyLineup(_req).SubUsed}");
			await QaFan(BenchAct.Subs, Seat.Solo); QaSeatKey(Seat.Solo, SeatAction.RunRight); await WaitFrames(1);
			QaSeatKey(Seat.Solo, SeatAction.Action);
			for (int fr = 0; fr < 300 && MyLineup(_req).SlotOf(inS.Id) < 0; fr++) await WaitFrames(1);
			Log($"cambio en el turno siguiente: {inS.LastName} entró {MyLineup(_req).SlotOf(inS.Id) >= 0} · reloj {NetDuel.Clock:0.0} s");
			QaKey(Key.Escape); await WaitFrames(3);
		}

		// The first pass advances the reveal with the key, the second with a click.
		foreach (bool conClic in new[] { false, true })
		{
			double seg = NetDuel.Clock + 240;
			PaRequest visto = null; double enVisto = 0;
			while (NetDuel.Clock < seg && _phase != Phase.Reveal)
			{
				if (QaGain(_net))
				{
					// Reference comparison means each new request object restarts the one-second
					// count. Clearing visto after playing the ball starts the count over.
					if (!ReferenceEquals(_req, visto)) { visto = _req; enVisto = NetDuel.Clock; }     // cuenta cuánto lleva el turno ya listo para pelotear
					else if (NetDuel.Clock - enVisto > 1) { QaPlayBall(); visto = null; }             // pasado un segundo, el robot arranca la pelota
				}
				await WaitFrames(1);
			}
			if (_phase != Phase.Reveal) { Log("no llegó un reveal"); break; }
			// Read before advancing, so the elapsed time is measured from the moment the reveal
			// was shown.
			float shown = _shownAt, due = _nextAt;
			if (conClic) ClickAt(_stage.GetGlobalRect().GetCenter());   // clic (o toque) en el campo = «avanzar»
			else QaSeatKey(Seat.Solo, SeatAction.Action);
			while (_phase == Phase.Reveal) await WaitFrames(1);
			// For example, shown 10.0 and Now 10.8 log 0.80 s.
			Log($"{(conClic ? "clic" : "K")} en el reveal → pasó a los {DuelArt.Now - shown:0.00} s (mínimo {MinShow}, sin tocar {due - shown:0.0} s) · fase {_phase}");
		}
		// Requires a pitching turn with a runner on first only, the spot for a pitchout.
		if (await QaWait(() => _phase == Phase.Pick && new QaNetDriver { screen = this, net = _net }.RunnerOnFirstOnly(), 420))
		{
			bool fanP = await QaFan(BenchAct.Pitchout, Seat.Solo);
			Log($"B › Pitchout (abanico {(fanP ? "sí" : "NO")}) → pitchout pedido {_pitchout}");
			ClickAt(_stage.GetGlobalRect().GetCenter()); await WaitFrames(3);
			Log($"clic en la zona → fase {_phase} · fijado {_myLocked}");
			double seg1 = NetDuel.Clock + 40;
			while (NetDuel.Clock < seg1 && (_phase == Phase.Reveal || _phase == Phase.SideChange || _phase == Phase.Set || _phase == Phase.Wait)) await WaitFrames(1);
			Log($"el pitchout salió: fase {_phase}");
		}
		else Log("no llegó un turno lanzando con corredor solo en primera");

		QaHold = false; Log("robot terminado; sigue el juego");

		// el resto de la ronda va solo, con latidos de lo que ve la pantalla
		double stop = NetDuel.Clock + maxSecs;
		// Starting at zero makes the first heartbeat immediate; later ones follow every 30 s.
		double beat = 0;
		// Also stops if the screen leaves the tree, since awaiting frames on it would no longer
		// make sense.
		while (NetDuel.Clock < stop && _phase != Phase.Over && IsInsideTree())
		{
			if (NetDuel.Clock >= beat)
			{
				beat = NetDuel.Clock + 30;
				Log($"latido · {DuelScreenText.Inning(_req.Inning, _req.Bottom)} · {_req.AwayRuns}-{_req.HomeRuns} · fase {_phase} · líneas de log {_logTotal} (visibles {Math.Min(_logTotal, 2)}) · cuadros dibujados {Engine.GetFramesDrawn()}");
			}
			await WaitFrames(1);
		}
		Log($"fin · fase {_phase} · {_req.AwayRuns}-{_req.HomeRuns} · líneas de log {_logTotal} (visibles {Math.Min(_logTotal, 2)})");
	}


	/// <summary>QA: si la banca está abierta en esta pantalla.</summary>
	public bool DebugBenchOpen => _bench.Visible;
	/// <summary>QA: avanza hasta un punto en que el jugador pueda elegir estando al bate o en defensa, para probar la banca fuera del juego normal.</summary>
	public void DebugToPick(bool batting)
	{
		// At most 80 steps, and it stops early when the live game has finished.
		for (int i = 0; i < 80 && !_live.Finished; i++)
		{
			if (_phase == Phase.Reveal) Next();
			if (_phase == Phase.SideChange) Next();
			// Stops once it is before the pitch with the user on the requested side.
			if (PrePitch && UserBatting == batting) break;
			DebugReveal(false, 0, false);
		}
	}
	/// <summary>QA: lleva el juego al punto en que el usuario puede cambiar la alineación y prueba la banca como la usa el jugador:
	/// las teclas de banca (RunRight/RunDown/Action) y el arrastre de filas. Devuelve lo que hizo y lo que vio.</summary>
	public async Task<string> QaSub(bool batting, bool close = false)
	{
		var log = new List<string>();
		// Waits up to 1200 frames for Pick or SideChange before forcing the walk forward.
		for (int i = 0; i < 1200 && _phase != Phase.Pick && _phase != Phase.SideChange; i++) await WaitFrames(1);
		DebugToPick(batting);
		// Returns early with only this line when the requested side is not reached.
		if (!PrePitch || UserBatting != batting) { log.Add($"no llegó a {(batting ? "batear" : "lanzar")} en Set/Pick (fase {_phase})"); return string.Join("\n", log); }
		await WaitFrames(3);
		bool fan = await QaFan(BenchAct.Subs, Seat.Solo);   // el jugador abre la banca con «Cambios» (B)
		log.Add($"B › Cambios abre la banca: {fan && _bench.Visible}");
		int bench0 = MyLineup(_req).Bench.Count;
		QaSeatKey(Seat.Solo, SeatAction.RunRight); await WaitFrames(1);
		QaSeatKey(Seat.Solo, SeatAction.RunDown); await WaitFrames(1);
		QaSeatKey(Seat.Solo, SeatAction.Action);
		await WaitFrames(4);
		log.Add($"teclado: banca {bench0} → {MyLineup(_req).Bench.Count} · {_bench.DebugStatus}");
		// un cambio por arrastre: de la banca al puesto seis
		var xf = GetViewport().GetFinalTransform(); log.Add($"escala {xf.X.X:0.00}");
		var probe = new QaProbe { screen = this, tree = GetTree(), log = log, xf = xf };
		// The drag is attempted only when someone is left on the bench.
		if (_bench.BenchAvailable > 0)
		{
			await probe.Drag(_bench.RowCenter(1, 0), _bench.RowCenter(0, 5));
			log.Add("arrastre banca → puesto 6: " + _bench.DebugStatus);
		}
		if (!batting)
		{
			// en defensa: dos titulares cambian de sitio y el BD pasa a la defensa
			var lu = MyLineup(_req);
			int bdSlot = lu.Pos.IndexOf(QualeNix.Models.Position.DH);
			// Picks two slots that are never the DH slot. If the DH is in slot 0, a becomes 1; if
			// it is in slot 2, b becomes 3.
			int a = bdSlot == 0 ? 1 : 0, b = bdSlot == 2 ? 3 : 2;
			await probe.Drag(_bench.RowCenter(0, a), _bench.RowCenter(0, b));   // dos titulares de sitio en la defensa
			log.Add($"arrastre puesto {a + 1} → {b + 1} (cambio de posiciones): {_bench.DebugStatus}");
			// The DH is then dragged into slot a, which the previous drag changed.
			await probe.Drag(_bench.RowCenter(0, bdSlot), _bench.RowCenter(0, a));
			log.Add("arrastre del BD a la defensa: " + _bench.DebugStatus);
		}
		if (close) { QaKey(Key.Escape); await WaitFrames(3); }
		log.Add($"banca abierta: {_bench.Visible} · fase {_phase}");
		return string.Join("\n", log);
	}
}
