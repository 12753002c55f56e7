/*
 * Holds testing hooks for the friendly lobby, a scripted two-account live test, and the lobby's
 * value stepping. Two game instances run QaLive with roles "a" and "b" and never talk to each
 * other directly; each polls shared online state (Friendly, OnlineClient) until the other side's
 * move shows up. The test signs in, makes the two accounts friends, sends and accepts a challenge,
 * and sets up the lobby through the QaPickTeam and QaSay hooks. It then plays the duel, checks the
 * final screen and record, and starts a rematch, saving a PNG at each stage. Step changes the
 * focused lobby setting; only the host may change park, hour and side.
 */
using System.Linq;
using Godot;
using QualeNix;
using QualeNix.Online;
using Alnora.Game.Online;

namespace Alnora.Game.Screens;

/// Sala del amistoso en línea: host y rival eligen juntos. El anfitrión (quien reta) elige
/// la casa, la hora y el lado; cada uno puede cambiar su equipo dentro de la casa elegida.
public partial class FriendlyLobbyScreen : Control
{
    /// <summary>
    /// Turns a number into a GUID whose last twelve digits are that number padded with zeros, so
    /// U(5) parses "00000000-0000-0000-0000-000000000005".
    /// </summary>
    private static System.Guid U(int n) => System.Guid.Parse($"00000000-0000-0000-0000-{n:D12}");

    /// <summary>
    /// Moves focus to a section and, when team is zero or more, also moves the team cursor, then
    /// redraws through Apply.
    /// </summary>
    internal void QaFocus(int section, int team = -1)
    {
        _sec = section;
        if (team >= 0) _teamCur = team;
        Apply();
    }

    internal void QaSay(string text, bool error) => Say(text, error);

    /// <summary>
    /// Focuses the team section (3), moves the cursor to the team's index in Teams16, sends the
    /// choice and redraws.
    /// </summary>
    internal void QaPickTeam(string team)
    {
        _sec = 3;
        _teamCur = System.Array.IndexOf(Teams16, team);
        SendTeam(true);
        Apply();
    }

    internal string QaStatus => _status.Text;

    /// QA en vivo entre dos cuentas (el rol «a» reta, el rol «b» acepta): amistad, sala,
    /// duelo, final y revancha, con una captura en cada paso.
    public static async System.Threading.Tasks.Task QaLive(Main main, string role, string run, string shots)
    {
        System.IO.Directory.CreateDirectory(shots);
        var tree = main.GetTree();
        // Both roles build the same pair of usernames from the run tag, so each instance knows its
        // rival's name without any exchange.
        var ua = "fr" + run + "a"; var ub = "fr" + run + "b";
        var me = role == "a" ? ua : ub;
        var other = role == "a" ? ub : ua;

        // Polls cond on a scene-tree timer every 0.05 s, so secs = 15 gives 300 polls. It checks
        // cond once more at the end and returns false on timeout instead of throwing, which is why
        // callers log its result rather than stop.
        async System.Threading.Tasks.Task<bool> Until(System.Func<bool> cond, double secs)
        {
            var limit = (int)(secs / 0.05);
            for (var i = 0; i < limit && !cond(); i++)
                await tree.ToSignal(tree.CreateTimer(0.05), SceneTreeTimer.SignalName.Timeout);
            return cond();
        }

        async System.Threading.Tasks.Task Wait(double secs) =>
            await tree.ToSignal(tree.CreateTimer(secs), SceneTreeTimer.SignalName.Timeout);

        void Log(string text) => GD.Print(text);

        // Saves the current viewport as a PNG in the shots folder. The 900 ms Task.Delay pause
        // runs in real time, not on a tree timer.
        async System.Threading.Tasks.Task Shot(string name)
        {
            var img = main.GetViewport().GetTexture()?.GetImage();
            img?.SavePng(System.IO.Path.Combine(shots, name + ".png"));
            await System.Threading.Tasks.Task.Delay(900);
        }

        T Screen<T>() where T : class => main.CurrentScreen as T;

        await Until(() => OnlineClient.Booted, 15);
        await Until(() => OnlineClient.ApiOnline, 30);
        // Registration fails with OnlineError when the account already exists from an earlier run
        // with the same tag, and the catch falls back to logging in.
        try { await OnlineClient.Register(me + "@ejemplo.cu", me, "pelota2026"); }
        catch (OnlineError e) { Log("crear cuenta: " + e.Message + " · entro"); await OnlineClient.Login(me, "pelota2026"); }
        Log($"cuenta {me}: verificada {OnlineClient.EmailVerified} · hub " + await Until(() => OnlineClient.HubConnected, 15));

        // Amistad: A pide, B acepta cuando le llega.
        if (role == "a")
        {
            // The request is retried every 2 s, up to 60 tries, until "b" exists on the server.
            // Only every fifth failure is logged, so the log stays short.
            for (var i = 0; i < 60; i++)
            {
                try { await OnlineClient.Post("friends/requests", new FriendRequestBody(ub)); Log("solicitud a " + ub); break; }
                catch (OnlineError e) { if (i % 5 == 0) Log("solicitud: " + e.Message); await Wait(2); }
            }
        }
        else
        {
            // "b" polls once a second, up to 90 times, for an incoming request from "a" and
            // accepts the first one it finds.
            for (var i = 0; i < 90; i++)
            {
                var f = await OnlineClient.Friends();
                var req = f.Incoming.FirstOrDefault(r => r.Username == ua);
                if (req != null) { await OnlineClient.Post($"friends/requests/{req.Id}/accept"); Log("amistad con " + ua + " aceptada"); break; }
                await Wait(1);
            }
        }
        // Both roles wait until the other name appears in their friend list before any challenge,
        // since the challenge comes after the friendship.
        var friends = false;
        for (var i = 0; i < 90 && !friends; i++)
        {
            var f = await OnlineClient.Friends();
            friends = f.Friends.Any(x => x.Username == other);
            if (!friends) await Wait(1);
        }
        Log("amigo " + other + " conectado → " + friends);

        if (role == "a")
        {
            main.ShowAccount();
            await Until(() => Screen<AccountScreen>() != null, 20);
            await Wait(0.8);
            var picked = Screen<AccountScreen>().QaChallenge(ub);
            Log($"Retar › a {ub} → {picked} · enviado " + await Until(() => Friendly.Outgoing != null, 10));
            await Shot("01_reto_enviado");
        }
        else
        {
            Log("reto recibido → " + await Until(() => Friendly.Incoming != null, 120) + " · de " + Friendly.Incoming?.From);
            await Wait(1.2);
            await Shot("01_reto_toast");
            // Enter acts on the challenge notice that is on screen and opens the lobby.
            TapKey(Key.Enter);
            Log("Enter en el aviso");
        }
        Log("sala abierta → " + await Until(() => Friendly.InLobby, 30) + " · anfitrión " + Friendly.IsHost);
        if (role == "a")
        {
            // Passing null as the park is logged as the home team's park.
            var error = await Friendly.Set(null, "noche", "local");
            Log("ajustes (casa del local, noche, local) → " + (error ?? "ok"));
            Screen<FriendlyLobbyScreen>().QaPickTeam("IND");
            await Until(() => Friendly.MyTeam == "IND", 10);
            await Shot("02_sala_anfitrion");
            Log("rival elige y queda listo → " + await Until(() => Friendly.RivalTeam != null && Friendly.RivalReady, 90) + " (" + Friendly.RivalTeam + ")");
            await Shot("03_sala_rival_listo");
            // Set before Ready so it is already in place when the duel opens; it is set back to 0
            // before the rematch.
            DuelScreen.AutoSimRest = 14;
            TapKey(Key.Enter);
            Log("Enter: Listo");
        }
        else
        {
            // El local ya eligió el IND: este equipo está tomado.
            await Until(() => Friendly.RivalTeam == "IND" && Friendly.Lobby?.Hour == "noche", 30);
            var sala = Screen<FriendlyLobbyScreen>();
            // Tries the team the host already holds. The returned message, or null, is logged and
            // shown as an error in the lobby before the guest picks VCL.
            var taken = await Friendly.Pick("IND");
            Log("el mismo equipo (IND) → «" + taken + "»");
            if (taken != null) sala.QaSay(taken, true);
            await Shot("02_sala_equipo_tomado");
            sala.QaPickTeam("VCL");
            await Until(() => Friendly.MyTeam == "VCL", 10);
            OnlineOverlay.AutoAccept = true;
            TapKey(Key.Enter);
            Log("Enter: Listo → " + await Until(() => Friendly.MyReady, 10));
            await Shot("03_sala_invitado_listo");
        }

        // Both instances log the park and teams from Friendly.Last, so the two logs can be
        // compared.
        Log("duelo abierto → " + await Until(() => main.CurrentScreen is DuelScreen, 60) +
            " · parque " + Friendly.Last?.Park + " · " + Friendly.Last?.Away + " en " + Friendly.Last?.Home +
            " · carrera abierta " + (GameState.Career != null));
        await Wait(8);
        await Shot("04_duelo");
        Log("final → " + await Until(() => Friendly.Score.HasValue, 240) +
            " · " + Friendly.Score + " · FriendlyEnded " + await Until(() => Friendly.Ended != null, 20));
        await Wait(3);
        await Shot("05_final_duelo");

        // After the forced finish, the same screen class shows the final face-to-face view, with
        // IsLobby false, and the test waits for its QaDeltaShown flag.
        Screen<DuelScreen>()?.DebugFinish();
        Log("Cara a cara final → " + await Until(() =>
            main.CurrentScreen is FriendlyLobbyScreen { IsLobby: false } f && f.QaDeltaShown, 20));
        Log("récord → " + await Until(() => OnlineClient.Profile is { } p && p.QuickWins + p.QuickLosses >= 1,
            20) + " · " + OnlineClient.Profile?.QuickWins + "-" + OnlineClient.Profile?.QuickLosses);
        await Wait(1.5);
        await Shot("06_final_cara_a_cara");

        DuelScreen.AutoSimRest = 0;
        if (role == "a")
        {
            TapKey(Key.Enter);
            Log("Revancha pedida → " + await Until(() => Friendly.RematchAsked, 10));
            await Shot("07_revancha_pedida");
        }
        else
        {
            Log("quiere revancha → " + await Until(() =>
                Friendly.Incoming is { Rematch: true }, 60) + " · parque " +
                (Friendly.Incoming?.Park ?? "casa del local"));
            await Wait(1);
            await Shot("07_quiere_revancha");
            TapKey(Key.Enter);
        }
        Log("sala de revancha → " + await Until(() => Friendly.InLobby, 30));

        // Logs the host, side, park and teams of the rematch lobby, so both logs show which side
        // is home.
        var lb = Friendly.Lobby;
        Log($"revancha: anfitrión {lb?.Host} · lado del anfitrión {lb?.HostSide} · parque {lb?.Park ?? "casa del local"} · equipos {lb?.HostTeam}/{lb?.GuestTeam} · soy local {Friendly.MeHome}");
        await Wait(1);
        await Shot("08_sala_revancha");
        TapKey(Key.Enter);
        Log("revancha empieza → " + await Until(() => main.CurrentScreen is DuelScreen, 60) +
            " · parque " + Friendly.Last?.Park + " · " + Friendly.Last?.Away + " en " + Friendly.Last?.Home);
        await Wait(8);
        await Shot("09_revancha_duelo");
        Log("fin");
    }

    /// <summary>
    /// Does nothing without a lobby. Cases 0 to 2 only change things for the host. Cases 1 and 2
    /// send Friendly.Set with the lobby's current values and change only one of them.
    /// </summary>
    private void Step(int d)
    {
        var l = Friendly.Lobby; if (l == null) return;
        switch (_sec)
        {
            // Adding 17 keeps the index non-negative before the modulo: from 0 with d = -1 gives
            // (0 - 1 + 17) % 17 = 16, and from 16 with d = +1 gives 0.
            case 0: if (Friendly.IsHost) { _parkCur = (_parkCur + d + 17) % 17; SendPark(false); } break;
            // An hour not found in HourKeys gives index -1, which Max turns into 0, so stepping
            // starts from the first key.
            case 1: if (Friendly.IsHost)
                { var i = System.Math.Max(0, System.Array.IndexOf(HourKeys, l.Hour)); Run(Friendly.Set(l.Park, HourKeys[(i + d + HourKeys.Length) % HourKeys.Length], l.HostSide)); } break;
            // Switches the host's side between "local" and "visitante"; d is not used.
            case 2: if (Friendly.IsHost) Run(Friendly.Set(l.Park, l.Hour, l.HostSide == "local" ? "visitante" : "local")); break;
            case 3: _teamCur = (_teamCur + d + Teams16.Length) % Teams16.Length; SendTeam(false); break;
        }
    }

    /// <summary>
    /// Only a press of the left mouse button counts; releases and other buttons are ignored.
    /// </summary>
    private static bool IsClick(InputEvent e) => e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left;
}
