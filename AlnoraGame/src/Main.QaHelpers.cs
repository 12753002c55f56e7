using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using Alnora.Game.Screens;
using Alnora.Game.Seats;

namespace Alnora.Game;

/// <summary>Las ayudas de los pases de QA de Main: esperar frames, capturar la ventana, los pases en vivo
/// de amistoso y cuenta, y el robot de lanzamientos del duelo.</summary>
public partial class Main : Control
{
    int _videoFrame;

    /// <summary>Espera n frames del árbol (ninguno con n ≤ 0).</summary>
    Task WaitFrames(int n) => new TreeWaiter { owner = this }.WaitFrames(n);

    /// <summary>Guarda la ventana como PNG en <paramref name="path"/>, tras dos frames para que esté pintada.</summary>
    async Task SaveWindow(string path)
    {
        await WaitFrames(2);
        var err = GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print(err == Error.Ok ? "Captura: " + path : $"Captura: no se pudo guardar {path} ({err})");
    }

    /// <summary>--menu-shots DIR: la captura NOMBRE.png de esa carpeta.</summary>
    Task Shot(string name) => SaveWindow(Path.Combine(ArgValue("--menu-shots", OS.GetCmdlineUserArgs()), name + ".png"));

    /// <summary>--menu-keys-dir DIR: la captura tras la tecla i (00 = antes de la primera); sin carpeta no captura.</summary>
    Task Capturar(int i)
    {
        string dir = ArgValue("--menu-keys-dir", OS.GetCmdlineUserArgs());
        return dir.Length > 0 ? SaveWindow(Path.Combine(dir, $"{i:00}.png")) : Task.CompletedTask;
    }

    /// <summary>n frames seguidos del cambio que dejó la tecla, numerados como una secuencia de vídeo
    /// (video_0000.png…) en --menu-keys-dir; sin carpeta solo deja pasar esos frames.</summary>
    async Task CapturarVideo(int n)
    {
        string dir = ArgValue("--menu-keys-dir", OS.GetCmdlineUserArgs());
        for (int k = 0; k < n; k++)
        {
            await WaitFrames(1);
            if (dir.Length > 0) GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, $"video_{_videoFrame++:0000}.png"));
        }
    }

    /// <summary>--qa-friendly-live ROL: el pase del amistoso contra el servidor real, y sale.</summary>
    Task QaFriendlyLive()
    {
        var args = OS.GetCmdlineUserArgs();
        new FriendlyQa { args = args, owner = this, flagIndex = Array.IndexOf(args, "--qa-friendly-live") }.Run();
        return Task.CompletedTask;
    }

    /// <summary>--qa-account-live ROL: el pase de la cuenta contra el servidor real, en el hilo principal, y sale.</summary>
    static class QaDriveAccount
    {
        public static Task Run(Main main, string role)
        {
            Callable.From(() => new AccountQa { role = role, outer = new FriendlyQa { args = OS.GetCmdlineUserArgs(), owner = main } }.Run()).CallDeferred();
            return Task.CompletedTask;
        }
    }

    /// <summary>--qa-pitch S: durante S segundos un robot juega el lado del usuario en el duelo con teclas
    /// sintéticas del asiento (elige y suelta lanzamientos, fija el medidor, batea en vuelo y pasa las jugadas);
    /// --qa-seed fija sus elecciones.</summary>
    async void QaPitchRobot(DuelScreen duel, double seconds, int seed)
    {
        var rnd = new Random(seed);
        var qa = new QaHelpers { args = OS.GetCmdlineUserArgs(), owner = this };
        Key K(SeatAction a) => SeatKeys.GodotKey(SeatMap.Solo.Primary(Seat.Solo, a).Key);
        double Now() => Time.GetTicksMsec() / 1000.0;
        async Task Tap(Key k) { SendKey(k, true); await qa.WaitFrames(2); SendKey(k, false); }
        double end = Now() + seconds, since = Now();
        string last = "";
        int pitches = 0, swings = 0;
        while (GodotObject.IsInstanceValid(duel) && duel.IsInsideTree() && Now() < end)
        {
            await qa.WaitFrames(1);
            var (ph, batting, _, box) = duel.DebugState;
            if (ph != last) { last = ph; since = Now(); }
            if (box) { await Tap(Key.Escape); continue; }
            // Each phase is acted on after a short, seeded pause; a phase that lingers is acted on again.
            if (Now() - since < 0.3 + rnd.NextDouble() * 0.3) continue;
            since = Now();
            switch (ph)
            {
                case "Pick" when !batting:
                    await Tap(K(SeatAction.Pitch1 + rnd.Next(3)));
                    await Tap(K(SeatAction.Action));
                    pitches++;
                    break;
                case "Meter":
                    await Tap(K(SeatAction.Action));
                    break;
                case "Flight" when batting:
                    await Tap(K(SeatAction.Action));
                    swings++;
                    break;
                case "Reveal" or "SideChange":
                    await Tap(Key.Enter);
                    break;
            }
        }
        GD.Print($"QA robot de lanzamientos: {pitches} lanzamientos, {swings} swings en {seconds:0.#} s (semilla {seed})");
    }
}
