using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Alnora.Game.Online;
using HttpClient = System.Net.Http.HttpClient;
using HttpCompletionOption = System.Net.Http.HttpCompletionOption;

namespace Alnora.Game.App;

/// <summary>
/// La actualización dentro del juego, contra el servidor del juego (<see cref="OnlineClient.ServerUrl"/>).
/// <c>GET update/latest?platform=P&amp;version=V</c> responde con la última versión de la plataforma y la
/// dirección de su paquete (un zip con el juego exportado), o 204 si no hay ninguna.
/// Al actualizar, el paquete se baja con progreso a <c>user://update/</c>, se descomprime en su propia
/// carpeta y el juego se reinicia en el ejecutable nuevo; desde entonces cada arranque (<see cref="Boot"/>)
/// pasa directo a él. Si la descarga falla queda anotada y se reintenta en el próximo inicio.
/// </summary>
public static class Updater
{
    const string Dir = "user://update";

    /// <summary>Hay una versión nueva (<see cref="AvailableVersion"/>); se avisa en el hilo principal.</summary>
    public static event Action? Found;
    /// <summary>La última versión del servidor cuando es más nueva que esta; null si no hay.</summary>
    public static string? AvailableVersion { get; private set; }
    /// <summary>Cómo se abre el aviso: --qa-update dl|err|go; «go» también cuando la última descarga falló,
    /// así el aviso de este inicio arranca la descarga sin esperar.</summary>
    public static string? QaMode { get; private set; }
    /// <summary>Avance de la descarga en curso, 0–100.</summary>
    public static int Progress { get; private set; }
    /// <summary>«Más tarde»: el aviso no vuelve en esta sesión.</summary>
    public static bool Dismissed { get; set; }

    static string? _packageUrl;
    static bool _checked;

    /// <summary>Antes que nada: si ya hay instalada una versión más nueva, arranca esa y pide salir (true).</summary>
    public static bool Boot()
    {
        var args = OS.GetCmdlineUserArgs();
        int qa = Array.IndexOf(args, "--qa-update");
        if (qa >= 0 && qa + 1 < args.Length) QaMode = args[qa + 1];
        string dir = ProjectSettings.GlobalizePath(Dir);
        string installed = Path.Combine(dir, "installed.txt");
        try
        {
            // installed.txt holds the version and its executable, as written after the last update.
            if (File.Exists(installed) && File.ReadAllLines(installed) is [var ver, var exe, ..]
                && Newer(ver, AppVersion.Current) && File.Exists(exe) && exe != OS.GetExecutablePath())
            {
                GD.Print($"Actualización: arranca la versión {ver} instalada ({exe})");
                if (Launch(exe)) return true;
            }
        }
        catch (Exception e) { GD.PushWarning("Actualización: " + e.Message); }
        if (File.Exists(Path.Combine(dir, "retry.txt"))) QaMode ??= "go";
        return false;
    }

    /// <summary>Pregunta al servidor una vez por sesión, en segundo plano, cuando el cliente en línea ya
    /// tiene su dirección; si hay versión nueva lanza <see cref="Found"/>.</summary>
    public static void CheckOnce()
    {
        if (_checked) return;
        _checked = true;
        string query = $"update/latest?platform={Uri.EscapeDataString(OS.GetName())}&version={Uri.EscapeDataString(AppVersion.Current)}";
        string retry = Path.Combine(ProjectSettings.GlobalizePath(Dir), "retry.txt");
        _ = Task.Run(async () =>
        {
            // The server is the online client's; its address is read when the client boots, so the
            // check waits up to 10 s for that. QA runs that never boot the client never check.
            for (int i = 0; i < 100 && !OnlineClient.Booted; i++) await Task.Delay(100);
            if (!OnlineClient.Booted) return;
            try
            {
                using var http = NewHttp(TimeSpan.FromSeconds(15));
                using var res = await http.GetAsync(query);
                UpdateInfo? info = null;
                if (res.StatusCode == HttpStatusCode.OK)
                    info = JsonSerializer.Deserialize<UpdateInfo>(await res.Content.ReadAsStringAsync(), Json);
                else if (res.StatusCode != HttpStatusCode.NoContent)
                {
                    GD.Print($"Actualización: el servidor respondió {(int)res.StatusCode}");
                    return;
                }
                if (info is null || string.IsNullOrEmpty(info.Url) || !Newer(info.Version, AppVersion.Current))
                {
                    // Nothing newer: a pending retry has nothing left to fetch.
                    if (File.Exists(retry)) File.Delete(retry);
                    return;
                }
                _packageUrl = info.Url;
                AvailableVersion = info.Version;
                GD.Print($"Actualización: versión {info.Version} disponible (tienes {AppVersion.Current})");
                Callable.From(() => Found?.Invoke()).CallDeferred();
            }
            catch (Exception e) { GD.Print("Actualización: no se pudo consultar (" + e.Message + ")"); }
        });
    }

    /// <summary>Baja el paquete de <see cref="AvailableVersion"/>, lo instala junto al juego y reinicia en él.
    /// Devuelve null al reiniciar, "" si se canceló, o el error que se muestra.</summary>
    public static async Task<string?> DownloadAndRestart(CancellationToken ct)
    {
        if (AvailableVersion is not { } ver || _packageUrl is not { } url) return "No hay ninguna versión nueva.";
        string dir = ProjectSettings.GlobalizePath(Dir);
        string exeName = Path.GetFileName(OS.GetExecutablePath());
        string retry = Path.Combine(dir, "retry.txt");
        Progress = 0;
        try
        {
            string? exe = await Task.Run(async () =>
            {
                Directory.CreateDirectory(dir);
                string zip = Path.Combine(dir, ver + ".zip"), part = zip + ".part";
                using (var http = NewHttp(Timeout.InfiniteTimeSpan))
                using (var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    res.EnsureSuccessStatusCode();
                    long total = res.Content.Headers.ContentLength ?? -1, got = 0;
                    await using var src = await res.Content.ReadAsStreamAsync(ct);
                    await using var dst = File.Create(part);
                    var buf = new byte[81920];
                    for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        got += n;
                        // The download fills the bar up to 95 %; unpacking takes the rest.
                        if (total > 0) Progress = (int)(got * 95 / total);
                    }
                }
                File.Move(part, zip, true);
                string into = Path.Combine(dir, ver);
                if (Directory.Exists(into)) Directory.Delete(into, true);
                ZipFile.ExtractToDirectory(zip, into);
                File.Delete(zip);
                return Directory.EnumerateFiles(into, exeName, SearchOption.AllDirectories).FirstOrDefault();
            }, ct);
            if (exe is null) throw new InvalidDataException("el paquete no trae " + exeName);
            File.WriteAllLines(Path.Combine(dir, "installed.txt"), new[] { ver, exe });
            if (File.Exists(retry)) File.Delete(retry);
            Progress = 100;
            // Installed: if it cannot be started now, the next start (Boot) goes to it.
            if (!Launch(exe)) return "No se pudo abrir la versión nueva. Se abrirá en el próximo inicio.";
            AppShutdown.Quit((SceneTree)Engine.GetMainLoop());
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Progress = 0;
            return "";
        }
        catch (Exception e)
        {
            GD.PushWarning("Actualización: " + e.Message);
            try { Directory.CreateDirectory(dir); File.WriteAllText(retry, ver); } catch (Exception) { }
            return "No se pudo descargar. Se intentará en el próximo inicio.";
        }
    }

    /// <summary>Arranca el ejecutable con los mismos argumentos que este, los del juego (tras «--») incluidos.</summary>
    static bool Launch(string exe)
    {
        string[] user = OS.GetCmdlineUserArgs();
        return OS.CreateProcess(exe, user.Length == 0 ? OS.GetCmdlineArgs() : [.. OS.GetCmdlineArgs(), "--", .. user]) > 0;
    }

    /// <summary>a es una versión posterior a b («1.10.0» &gt; «1.9.2»); lo que no se lee como versión no lo es.</summary>
    static bool Newer(string? a, string b) =>
        Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    static HttpClient NewHttp(TimeSpan timeout)
    {
        var http = new HttpClient { BaseAddress = new Uri(OnlineClient.ServerUrl.TrimEnd('/') + "/"), Timeout = timeout };
        http.DefaultRequestHeaders.Add("X-Alnora-Version", AppVersion.Current);
        return http;
    }

    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>La respuesta de <c>update/latest</c>: la versión y la dirección de su paquete.</summary>
    sealed record UpdateInfo(string Version, string Url);
}
