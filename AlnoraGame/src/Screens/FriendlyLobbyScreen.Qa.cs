/*
 * Runs a scripted, headless walkthrough of the friendly-match screens and saves a named snapshot
 * after each step. It preloads two team marks, waits for the main menu, then repeats one pattern:
 * load fixture records into Friendly through QaSet, open or steer a screen, wait a few frames, and
 * capture. Each QaSet call must come before the screen action that draws its data. A nested helper
 * class supplies polling predicates, timer waits and viewport captures, using the game instance,
 * scene tree, output folder, role and usernames held in its members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens
{
	public partial class FriendlyLobbyScreen : Control
	{
		public enum Mode { Lobby, Final, Error }

		/// <summary>QA headless (`--qa-friendly`).</summary>

		public static async Task Qa(Main main, string dir)
		{
			// Creating the folder first lets every later capture write into it. The call does
			// nothing if the folder already exists.
			System.IO.Directory.CreateDirectory(dir);
			_qa = main; _qaDir = dir;

			// Pre-cargar las marcas y esperar aquí.
			foreach (string sc in new[] { "MTZ", "IND" })
				Art.Request(Art.CapMarkPath(sc));
			Art.StartPending();
			// Waits one frame at a time while CollectStarted still returns true, so the first
			// captures do not show marks that are still loading.
			while (Art.CollectStarted(8, int.MaxValue))
				await WaitFrames(1);

			var uNew = U(10);
			var uNm = U(1);
			// First() throws when main has no OnlineOverlay child, so the overlay must already be
			// attached.
			var overlay = main.GetChildren().OfType<OnlineOverlay>().First();
			await WaitAs<MainMenuScreen>();
			await WaitFrames(1.0);

			// 1) Reto de guajiro_73 → toast.
			var challenge = new FriendlyChallengeDto(U(50), uNm, "guajiro_73", uNew,
				"chiqui_gm", 30, false, null, null, null, null);
			Friendly.QaSet(null, challenge, null, null, uNew);
			overlay.QaToast(challenge, "MTZ");
			await WaitFrames(6.2);
			await Snap("01_reto_menu");
			// The with-expression copies the first challenge and changes only the listed
			// properties, so both challenges keep the same sender and recipient.
			var challenge2 = challenge with {
				Id = U(51), Rematch = true, Park = null, Hour = "noche", FromTeam = "IND", ToTeam = "MTZ" };
			Friendly.QaSet(null, challenge2, null, null, uNew);
			overlay.QaToast(challenge2, "IND");
			await WaitFrames(0.8);
			await Snap("02_revancha_toast");
			// 2) Partido rápido → selector de amigos.
			Friendly.QaSet(null, null, null, null, uNew);
			main.ShowQuickGame();
			QuickGameScreen quick = await WaitAs<QuickGameScreen>();
			// If the quick-game screen never becomes current, the friend-picker capture is skipped
			// and the run moves on to the lobby.
			if (quick != null)
			{
				await WaitFrames(2.5);
				quick.QaPicker(new List<FriendDto> {
					new FriendDto(U(1), "guajiro_73", true, "MTZ", false),
					new FriendDto(U(2), "lapelota_vc", true, "VCL", false),
					new FriendDto(U(3), "tunero88", true, "LTU", true)
				});
				await WaitFrames(0.6);
				await Snap("03_partido_rapido_amigo");
			}

			// 3) Sala: anfitrión elige parque → guajiro se marca listo → anfitrión también → al juego.
			var lobby0 = new FriendlyLobbyDto(U(60), uNew, "chiqui_gm", uNm, "guajiro_73",
				null, "tarde", "local", "MTZ", "IND", false, true, false);
			Friendly.QaSet(lobby0, null, null, null, uNew);
			main.QaFriendlyScreen(Mode.Lobby);
			FriendlyLobbyScreen screen = await WaitAs<FriendlyLobbyScreen>();
			// The run stops here when no lobby screen appears, because every later step drives
			// that screen.
			if (screen == null) { GD.PushError("--qa-friendly: no lobby"); return; }
			await WaitFrames(1.0);
			screen.QaFocus(0, -1);
			await WaitFrames(0.4);
			await Snap("04_sala_anfitrion_rival_listo");
			// Keeps lobby0's id and players and sets only the park, the hour and both ready flags.
			var lobby1 = lobby0 with { Park = "PRI", Hour = "noche", HostReady = true, GuestReady = true };
			Friendly.QaSet(lobby1, null, null, null, uNew);
			screen.QaFocus(3, -1);
			screen.QaSay("¡Los dos listos! Abriendo el partido…", false);
			await WaitFrames(0.4);
			await Snap("05_sala_anfitrion_ambos_listos");
			// 4) Invitado: anfitrión toma IND → la sala rebota con guajiro listo y el equipo tomado.
			var lobby2 = new FriendlyLobbyDto(U(61), uNm, "guajiro_73", uNew, "chiqui_gm",
				null, "dia", "visitante", "IND", null, true, false, false);
			Friendly.QaSet(lobby2, null, null, null, uNew);
			// Array.IndexOf gives the team's position in Teams16, or -1 if the team is missing,
			// which is the same value the earlier QaFocus calls pass.
			screen.QaFocus(3, Array.IndexOf(Teams16, "IND"));
			screen.QaSay("guajiro_73 ya juega con IND: elige otro equipo.", true);
			await WaitFrames(0.4);
			await Snap("06_sala_invitado_equipo_tomado");
			// 5) Invitado elige MTZ y se marca listo, esperando.
			var invitado = lobby2 with { GuestTeam = "MTZ", GuestReady = true, HostReady = false };
			Friendly.QaSet(invitado, null, null, null, uNew);
			screen.QaFocus(3, Array.IndexOf(Teams16, "MTZ"));
			screen.QaSay("Listo. Esperando a guajiro_73…", false);
			await WaitFrames(0.4);
			await Snap("07_sala_invitado_listo");
			// 6) Final con revancha.
			var gs = new FriendlyStartDto(U(62), U(63), 900001, 2026, "", "MTZ", "tarde",
				9, 3, "MTZ", "IND", uNew, uNm, "chiqui_gm", "guajiro_73");
			// Reuses challenge2 under a new id, together with the start fixture and a score tuple,
			// so the final view has a rematch offer to show.
			Friendly.QaSet(null, challenge2 with { Id = U(52) }, gs, (4, 7), uNew);
			main.QaFriendlyScreen(Mode.Final);
			await WaitFrames(2);
			screen = await WaitAs<FriendlyLobbyScreen>();
			await WaitFrames(0.8);
			await Snap("08_final_revancha");

			// Clears every fixture slot and QaMe so that no test data stays in Friendly after the
			// run.
			Friendly.QaSet(null, null, null, null, uNew);
			Friendly.QaMe = null;
		}

		private sealed partial class DuoQa
		{
			/// <summary>
			/// Polls every 0.2 s and counts nominal time, not real time. With max = 1 it checks at
			/// t = 0, 0.2, 0.4, 0.6 and 0.8, then once more after the loop, for six checks in all.
			/// With max = 0 it checks only once.
			/// </summary>
			internal async Task<bool> WaitUntil(Func<bool> ok, double max)
			{
				double t = 0;
				while (t < max)
				{
					if (ok())
						return true;
					await Wait(0.2);
					t += 0.2;
				}
				return ok();
			}

			internal async Task Snap(string name)
			{
				await Wait(0.4);
				Image img = main.GetViewport().GetTexture().GetImage();
				// Scales the capture to a width of 1440 and keeps the aspect ratio, so a 1920×1080
				// frame becomes 1440×810.
				if (img.GetWidth() != 1440)
					img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
				// The role prefix keeps captures with the same step name apart.
				string path = System.IO.Path.Combine(shots, role + "_" + name + ".png");
				img.SavePng(path);
				Log("captura " + path);
			}

			internal async Task Wait(double s)
			{
				// Waits on a one-shot scene-tree timer by awaiting its Timeout signal through
				// main.
				await main.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
			}

			internal bool AtMainMenu()
			{
				return main.CurrentScreen is MainMenuScreen;
			}

			internal bool IsFromUserA(FriendRequestDto x)
			{
				return x.Username == ua;
			}

			internal bool IsOtherOnline(FriendDto x)
			{
				return x.Username == other && x.Online;
			}

			internal bool HasFriendB()
			{
				AccountScreen account = Current<AccountScreen>();
				// Passes only when the account screen is current, signed in, and lists ub when
				// QaHasFriend is called with false.
				return account != null && account.QaSignedIn && account.QaHasFriend(ub, false);
			}

			internal bool InLobby()
			{
				FriendlyLobbyScreen screen = Current<FriendlyLobbyScreen>();
				// Requires both the lobby mode and a non-null Friendly.Lobby. The screen alone is
				// not enough.
				return screen != null && screen.IsLobby && Friendly.Lobby != null;
			}

			internal bool InFriendlyDuel()
			{
				DuelScreen duel = Current<DuelScreen>();
				return duel != null && duel.IsFriendly;
			}

			internal bool InFinal()
			{
				FriendlyLobbyScreen screen = Current<FriendlyLobbyScreen>();
				return screen != null && !screen.IsLobby;
			}

			internal bool InRematchLobby()
			{
				FriendlyLobbyScreen screen = Current<FriendlyLobbyScreen>();
				if (screen != null && screen.IsLobby)
					return Friendly.Lobby?.Rematch == true;
				return false;
			}

			internal bool BackInFriendlyDuel()
			{
				DuelScreen duel = Current<DuelScreen>();
				return duel != null && duel.IsFriendly;
			}
		}
	}
}
