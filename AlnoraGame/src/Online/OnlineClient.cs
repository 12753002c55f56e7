using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using QualeNix;
using Godot;
using QualeNix.Online;
using HttpClient = System.Net.Http.HttpClient;

namespace Alnora.Game.Online;

/// <summary>Cliente del servidor online (design/16.md §5): sesión con refresco automático y hub
/// de SignalR. La UI nunca bloquea por la red.</summary>
public static partial class OnlineClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Ligas a las que se ha unido la sesión en el hub.</summary>
    private static readonly HashSet<Guid> _joined = [];

    /// <summary>URL del servidor: por argumento, por server.txt o, en la versión exportada, la pública.</summary>
    public static string ServerUrl { get; private set; } = "http://localhost:5000";
    public const string PublicServer = "https://game-server.example";

    /// <summary>Carpeta de la sesión, el perfil y las copias de las ligas online.</summary>
    private const string Dir = "user://online";
    private static string _sessionFile = "session.json";
    private static string _profileFile = "profile.json";
    private static volatile HttpClient? _http;
    private static HubConnection? _hub;
    private static volatile AuthResponse? _session; // tras resume/login; lectura sin bloquear
    public static AuthResponse? Session => _session;
    public static bool SignedIn => _session is not null;
    public static bool EmailVerified => _session?.EmailVerified == true;
    public static bool HubConnected => _hub?.State == HubConnectionState.Connected;
    public static MeResponse? Profile { get; private set; }

    /// <summary>El perfil ya está leído (sesión restablecida; sin sesión, nada que leer).</summary>
    public static bool Booted { get; private set; }

    /// <summary>El servidor ha contestado (con cualquier estado HTTP). Mientras no, leerlo lanza
    /// una sonda, una a la vez.</summary>
    public static bool ApiOnline
    {
        get
        {
            if (!_apiOnline && _http is not null && _probe is not { IsCompleted: false }) _probe = Probe();
            return _apiOnline;
        }
    }
    private static volatile bool _apiOnline;
    private static Task? _probe;

    private static async Task Probe()
    {
        try { using var r = await _http!.GetAsync("me"); _apiOnline = true; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Solicitudes de amistad entrantes de la cuenta. Sin sesión verificada es 0, y
    /// ningún error de red lo toca.</summary>
    public static int IncomingRequests { get; private set; }

    /// <summary>Retos entrantes todavía sin responder — los fija
    /// <see cref="SetPendingChallenges"/>.</summary>
    public static int PendingChallenges { get; private set; }

    public static int Notices => IncomingRequests + PendingChallenges;
    public static event Action? AccountChanged;
    public static event Action? NoticesChanged;
    /// <summary>La cuenta no tiene el correo verificado y ha pedido algo que lo exige
    /// (un 403 con <c>verify: true</c>). design/16.md §3.2.</summary>
    public static event Action? VerifyRequired;

    /// <summary>Cambio del estado de listo de un miembro de la liga. design/15.md §7.3.</summary>
    public static event Action<Guid, int, bool>? ReadyChanged;

    /// <summary>La liga ha avanzado. design/13.md §2.3.</summary>
    public static event Action<Guid, int, string, int>? Advanced;

    /// <summary>Un miembro ha aplicado un comando en la liga. design/15.md §2.3.</summary>
    public static event Action<Guid, int, int>? CommandApplied;
    public static event Action<Guid, int>? MembersChanged;
    public static event Action<Guid, bool>? PresenceChanged;
    /// <summary>Las invitaciones pendientes de la cuenta han cambiado.</summary>
    public static event Action? InvitesChanged;
    public static event Action? FriendsChanged;
    public static event Action<GameInviteDto>? GameInvite;
    public static event Action<GameInviteResult>? GameInviteResult;
    public static event Action<Guid, List<LiveGameDto>>? LiveGames;
    public static event Action<Guid, int, int>? LiveEnded;
    /// <summary>Sucesos en directo de una partida: id, tipo de suceso y dato.</summary>
    public static event Action<Guid, string, object>? Live;
    public static event Action<Guid, DraftClockDto>? DraftClock;
    public static event Action<Guid, DraftPickDto>? DraftPick;
    public static event Action<Guid, int>? DraftDone;
    public static event Action<Guid>? DraftClosed;
    public static event Action<FriendlyChallengeDto>? ChallengeArrived;
    public static event Action<FriendlyChallengeResult>? ChallengeResult;
    public static event Action<FriendlyLobbyDto>? LobbyState;
    public static event Action<FriendlyLobbyClosed>? LobbyClosed;
    public static event Action<FriendlyStartDto>? FriendlyStart;
    public static event Action<FriendlyEndedDto>? FriendlyEnded;

    internal static void MockInvite(GameInviteDto i) => GameInvite?.Invoke(i);
    internal static void MockChallenge(FriendlyChallengeDto c) => ChallengeArrived?.Invoke(c);
    /// <summary>Carpeta local de la sesión, el perfil y las copias de las ligas.</summary>
    public static string LocalDir => _dir.Length > 0 ? _dir : ProjectSettings.GlobalizePath(Dir);

    private static readonly object _gate = new();
    private static string _dir = "";

    // ---- sesión (startup design/16.md §5.3) -------------------------------------

    /// <summary>Carga la sesión guardada en segundo plano y la valida con el servidor; avisa con
    /// <see cref="AccountChanged"/>.</summary>
    public static void Boot()
    {
        // Boot runs at most once; later calls return while the first task is still running or
        // after it has finished.
        if (_bootTask is not null) return;
        string dir = ProjectSettings.GlobalizePath(Dir); // user:// aquí, antes del hilo
        string[] args = OS.GetCmdlineUserArgs();
        HookTree();
        _bootTask = Task.Run(async () =>
        {
            try
            {
                InitCore(dir, args);
                Booted = true;
                RaiseAccount();
                if (_session is not null)
                {
                    bool ok = await Resume();
                    string who = _session?.Username ?? "-";
                    Main(() => GD.Print($"En línea: sesión al arrancar · {who} · {(ok && _session is not null ? (EmailVerified ? "verificada" : "sin verificar") : "cerrada")} · hub {(HubConnected ? "conectado" : "no")}"));
                }
            }
            catch (Exception ex)
            {
                GD.PushWarning("En línea: arranque · " + ex.Message);
            }
        });
    }

    /// <summary>Inicialización en el hilo llamador, si no se ha hecho ya.</summary>
    public static void Init()
    {
        if (_http is not null) return;
        InitCore(ProjectSettings.GlobalizePath(Dir), OS.GetCmdlineUserArgs());
        Booted = true;
    }

    private static void InitCore(string dir, string[] args)
    {
        // Boot and Init can race; the lock and the second null check make the configuration run
        // only once.
        lock (_gate)
        {
            if (_http is not null) return;
            _dir = dir;
            Directory.CreateDirectory(dir);

            int i = Array.IndexOf(args, "--server");
            string cfg = Path.Combine(dir, "server.txt");
            // Server choice order: the --server argument, then a non-empty server.txt, then the
            // public server in exported builds, otherwise the localhost default.
            if (i >= 0 && i + 1 < args.Length) ServerUrl = args[i + 1];
            else if (File.Exists(cfg) && File.ReadAllText(cfg).Trim() is { Length: > 0 } c) ServerUrl = c;
            else if (OS.HasFeature("template")) ServerUrl = PublicServer;
            // Otra sesión en la misma carpeta: --online-session x usa sus propios ficheros.
            int su = Array.IndexOf(args, "--online-session");
            if (su >= 0 && su + 1 < args.Length)
            {
                // For example, --online-session b gives session-b.json and profile-b.json, so two
                // instances can share the folder without overwriting each other's sign-in.
                _sessionFile = "session-" + args[su + 1] + ".json";
                _profileFile = "profile-" + args[su + 1] + ".json";
            }
            var http = new HttpClient
            {
                BaseAddress = new Uri(ServerUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(30),
            };
            http.DefaultRequestHeaders.Add("X-Alnora-Version", App.AppVersion.Current);

            string sessionPath = Path.Combine(dir, _sessionFile);
            string profilePath = Path.Combine(dir, _profileFile);
            if (File.Exists(sessionPath))
            {
                try { _session = JsonSerializer.Deserialize<AuthResponse>(File.ReadAllText(sessionPath), Json); }
                catch { _session = null; }
            }
            if (_session is not null && File.Exists(profilePath))
            {
                try
                {
                    // El de la cuenta de la sesión, o ninguno: el de otra cuenta pintaría su correo
                    // si algo falla antes de cargar /me.
                    MeResponse? p = JsonSerializer.Deserialize<MeResponse>(File.ReadAllText(profilePath), Json);
                    // A profile left by another account is discarded, so its e-mail is never shown
                    // for the current session if /me fails before loading.
                    Profile = p is not null && p.UserId == _session.UserId ? p : null;
                }
                catch { Profile = null; }
            }
            // _http is assigned last, so Init's unlocked check only sees it once the session and
            // profile have been loaded.
            _http = http;
        }
    }

    private static void SaveSession()
    {
        string path = Path.Combine(LocalDir, _sessionFile);
        try
        {
            // Without a session, both the session file and the profile file are removed, so a
            // later start does not restore the old account.
            if (_session is null)
            {
                if (File.Exists(path)) File.Delete(path);
                string p = Path.Combine(LocalDir, _profileFile);
                if (File.Exists(p)) File.Delete(p);
            }
            else File.WriteAllText(path, JsonSerializer.Serialize(_session, Json));
        }
        catch (IOException ex)
        {
            GD.PushWarning("En línea: no se pudo guardar la sesión · " + ex.Message);
        }
    }

    private static void SetProfile(MeResponse? me)
    {
        Profile = me;
        // Si /me dice que el correo no está verificado, la sesión lo refleja.
        if (me is not null && _session is not null && me.EmailVerified != _session.EmailVerified && !me.EmailVerified)
            _session = _session with { EmailVerified = false };
        string prof = Path.Combine(LocalDir, _profileFile);
        // The profile is written off the calling thread; I/O errors are ignored because the file
        // is only a cache that /me refreshes.
        _ = Task.Run(() =>
        {
            try
            {
                if (me is null) { if (File.Exists(prof)) File.Delete(prof); }
                else File.WriteAllText(prof, JsonSerializer.Serialize(me, Json));
            }
            catch (IOException) { }
        });
        RaiseAccount();
    }

    private static void RaiseAccount() => Main(() => AccountChanged?.Invoke());
    private static void RaiseNotices() => Main(() => NoticesChanged?.Invoke());

    /// <summary>Retos pendientes para el aviso (design/23.md §4): con <see cref="IncomingRequests"/>
    /// forma <see cref="Notices"/>; en 0, se apaga.</summary>
    public static void SetPendingChallenges(int n)
    {
        // Negative counts are clamped to 0, and the event fires only when the value actually
        // changes.
        n = Math.Max(0, n);
        if (n == PendingChallenges) return;
        PendingChallenges = n;
        RaiseNotices();
    }

    // ---- transporte -------------------------------------------------------------

    /// <summary>Un envío autenticado: un 401 refresca el token y repite una vez; un error de red
    /// sale como <see cref="OnlineError"/>.</summary>
    private static async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? body, bool retried = false)
    {
        Init();
        var req = new HttpRequestMessage(method, path.TrimStart('/')) { Content = body };
        var s = _session;
        if (s is not null) req.Headers.Authorization = new("Bearer", s.AccessToken);
        HttpResponseMessage res;
        try { res = await _http!.SendAsync(req); }
        catch (HttpRequestException) { throw new OnlineError("No hay conexión con el servidor (" + ServerUrl + ").", false); }
        catch (TaskCanceledException) { throw new OnlineError("El servidor no responde.", false); }
        // A 401 triggers one token refresh and a single retry; retried stops a second loop, and
        // auth/ paths are excluded (except verify, resend and logout-all, which use the access
        // token) because a 401 there means the credentials themselves were rejected, not that
        // the access token expired.
        if (res.StatusCode == HttpStatusCode.Unauthorized && _session is not null && !retried
            && (!path.StartsWith("auth/") || path.StartsWith("auth/verify") || path == "auth/logout-all"))
        {
            if (await Refresh())
                return await Send(method, path, body is null ? null : await Clone(body), retried: true);
        }
        return res;
    }

    private static async Task<HttpContent> Clone(HttpContent c)
    {
        var copy = new ByteArrayContent(await c.ReadAsByteArrayAsync());
        foreach (var h in c.Headers) copy.Headers.TryAddWithoutValidation(h.Key, h.Value);
        return copy;
    }

    private static async Task<string> ErrorOf(HttpResponseMessage res) => (await Fail(res)).Message;
    /// <summary>El error de una respuesta fallida; un 403 con <c>verify: true</c> marca la cuenta
    /// sin verificar.</summary>
    private static async Task<OnlineError> Fail(HttpResponseMessage res)
    {
        string? msg = null;
        bool verify = false;
        try
        {
            var body = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (body.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } s) msg = s;
            verify = body.RootElement.TryGetProperty("verify", out var v) && v.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { }
        // The account is marked unverified only when the flag comes with a 403; the same flag on
        // any other status is just passed along in the error.
        if (verify && res.StatusCode == HttpStatusCode.Forbidden) MarkUnverified();
        return new OnlineError(msg ?? (res.StatusCode == HttpStatusCode.Unauthorized
            ? "Inicia sesión otra vez."
            : $"Error del servidor ({(int)res.StatusCode})."), verify);
    }

    /// <summary>La cuenta ha pedido algo con el correo sin verificar: la sesión lo guarda y las
    /// pantallas se enteran por <see cref="VerifyRequired"/>.</summary>
    private static void MarkUnverified()
    {
        // The session file is rewritten only when the flag actually changes, but screens are
        // always told, so a repeated 403 still shows the verify prompt.
        if (_session?.EmailVerified == true)
        {
            _session = _session with { EmailVerified = false };
            SaveSession();
        }
        RaiseAccount();
        Main(() => VerifyRequired?.Invoke());
    }

    private static async Task<T> Read<T>(HttpResponseMessage res)
    {
        if (!res.IsSuccessStatusCode) throw await Fail(res);
        return (await res.Content.ReadFromJsonAsync<T>(Json))!;
    }

    private static async Task Ok(HttpResponseMessage res)
    {
        if (!res.IsSuccessStatusCode) throw await Fail(res);
    }

    private static JsonContent Body(object o) => JsonContent.Create(o, o.GetType(), options: Json);

    // ---- peticiones ------------------------------------------------------------

    public static async Task<T> Get<T>(string path) => await Read<T>(await Send(HttpMethod.Get, path, null));
    public static async Task<T> Post<T>(string path, object body) => await Read<T>(await Send(HttpMethod.Post, path, Body(body)));
    public static async Task Post(string path, object? body = null) => await Ok(await Send(HttpMethod.Post, path, body is null ? null : Body(body)));
    public static async Task<T> Patch<T>(string path, object body) => await Read<T>(await Send(HttpMethod.Patch, path, Body(body)));
    public static async Task Delete(string path) => await Ok(await Send(HttpMethod.Delete, path, null));

    // ---- auth (design/16.md §3) ---------------------------------------------------

    public static async Task Register(string email, string username, string password)
        => await SignedInAs(await Post<AuthResponse>("auth/register", new RegisterRequest(email, username, password)));

    public static async Task Login(string login, string password)
        => await SignedInAs(await Post<AuthResponse>("auth/login", new LoginRequest(login, password)));

    public static async Task Verify(string code)
        => await SignedInAs(await Post<AuthResponse>("auth/verify", new VerifyRequest(code.Trim())));

    public static Task ResendCode() => Post("auth/verify/resend");

    public static Task Forgot(string email) => Post("auth/forgot", new ForgotRequest(email.Trim()));

    public static async Task Reset(string email, string code, string newPassword)
        => await SignedInAs(await Post<AuthResponse>("auth/reset", new ResetRequest(email.Trim(), code.Trim(), newPassword)));

    public static async Task<MeResponse> Me()
    {
        var me = await Get<MeResponse>("me");
        SetProfile(me);
        return me;
    }

    public static async Task<MeResponse> SetFavorite(string? team)
    {
        var me = await Patch<MeResponse>("me", new UpdateMeRequest(team));
        SetProfile(me);
        return me;
    }

    /// <summary>Retar por presencia (design/22.md §2.4): al server, que valida y avisa al retado.</summary>
    public static async Task<FriendlyChallengeDto> Challenge(Guid userId)
    {
        var r = await Invoke<FriendlyChallengeResponse>("ChallengeFriend", userId);
        if (r.Error is not null || r.Challenge is null)
            throw new OnlineError(r.Error ?? "No se pudo enviar el reto.", false);
        Friendly.Sent(r.Challenge);
        return r.Challenge;
    }

    public static bool ChallengesReady => true;

    /// <summary>Token nuevo y datos al día — el camino común de registro, login, verificación y reset.</summary>
    private static async Task SignedInAs(AuthResponse a)
    {
        _session = a;
        SaveSession();
        RaiseAccount();
        // A failed /me does not undo the sign-in; the token has already been saved.
        try { await Me(); } catch (OnlineError) { }
        // Sin verificar no se conecta el hub ni se piden avisos.
        if (a.EmailVerified) { await ConnectHub(); RefreshNotices(); }
    }

    private static Task<bool>? _refreshing;
    private static Task<bool>? _resume;

    /// <summary>Un refresco a la vez: las peticiones en paralelo con el token caducado esperan
    /// al mismo.</summary>
    private static Task<bool> Refresh()
    {
        lock (_gate)
        {
            var r = _refreshing;
            if (r is not null && !r.IsCompleted) return r;
            // Concurrent callers that hit an expired token share this one task, so the refresh
            // token is sent once instead of once per request.
            return _refreshing = RefreshCore();
        }
    }

    /// <summary>Para las pruebas: el refresco tal cual.</summary>
    internal static Task<bool> DebugRefresh() => Refresh();

    private static async Task<bool> RefreshCore()
    {
        var s = _session;
        if (s is null) return false;
        HttpResponseMessage res;
        try { res = await _http!.PostAsync("auth/refresh", Body(new RefreshRequest(s.RefreshToken))); }
        catch (HttpRequestException) { throw new OnlineError("No hay conexión con el servidor (" + ServerUrl + ").", false); }
        catch (TaskCanceledException) { throw new OnlineError("El servidor no responde.", false); }
        // 426: el cliente está viejo, pero la sesión no se pierde.
        if (res.StatusCode == HttpStatusCode.UpgradeRequired) throw new OnlineError(await ErrorOf(res), false);
        if (!res.IsSuccessStatusCode)
        {
            // Any other refresh failure means the refresh token is no longer accepted, so the
            // session, its file, the profile and the notice count are all cleared.
            _session = null;
            SaveSession();
            SetProfile(null);
            ClearNotices();
            return false;
        }
        _session = await res.Content.ReadFromJsonAsync<AuthResponse>(Json);
        SaveSession();
        return true;
    }

    public static async Task Logout()
    {
        var s = _session;
        if (s is not null)
        {
            // Logout still clears the local session when the server cannot be reached; the network
            // error is ignored.
            try { await _http!.PostAsync("auth/logout", Body(new RefreshRequest(s.RefreshToken))); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        await SignOutLocally();
    }

    public static async Task LogoutAll()
    {
        // Unlike Logout, a failed logout-all throws before anything local is cleared, so the
        // session stays.
        await Post("auth/logout-all");
        await SignOutLocally();
    }

    private static async Task SignOutLocally()
    {
        _session = null;
        SaveSession();
        SetProfile(null);
        ClearNotices();
        if (_hub is not null)
        {
            var hub = _hub;
            _hub = null;
            try { await hub.DisposeAsync(); }
            catch (Exception) { }
        }
        _joined.Clear();
        RaiseAccount();
    }

    /// <summary>Valida la sesión guardada contra /me, una vez a la vez. Sin red o con el cliente
    /// viejo la sesión sigue; con el token rechazado se cierra.</summary>
    public static Task<bool> Resume()
    {
        lock (_gate)
        {
            var r = _resume;
            if (r is not null && !r.IsCompleted) return r;
            return _resume = ResumeCore();
        }
    }

    private static async Task<bool> ResumeCore()
    {
        Init();
        if (_session is null) return false;
        try
        {
            var res = await Send(HttpMethod.Get, "me", null);
            // With an outdated client the saved session is kept and treated as valid, so the
            // player is not signed out just for needing an update.
            if (res.StatusCode == HttpStatusCode.UpgradeRequired) return true;
            if (!res.IsSuccessStatusCode)
            {
                _session = null;
                SaveSession();
                SetProfile(null);
                ClearNotices();
                return false;
            }
            var me = (await res.Content.ReadFromJsonAsync<MeResponse>(Json))!;
            // Verificado desde otro sitio: el token nuevo lo lleva.
            if (me.EmailVerified && _session is { EmailVerified: false }) await Refresh();
            SetProfile(me);
            if (EmailVerified)
            {
                await ConnectHub();
                await RefreshNotices();
            }
            // The refresh above may have ended the session, so the result reflects the current
            // session rather than the /me success.
            return _session is not null;
        }
        catch (OnlineError) { return true; }
    }

    /// <summary>Vuelve a contar las solicitudes de amistad entrantes; sin verificar, 0.</summary>
    public static async Task RefreshNotices()
    {
        // Without verification the count is forced to 0 rather than fetched, since the request
        // would fail.
        if (!EmailVerified) { ClearNotices(); return; }
        try
        {
            var friends = await Get<FriendsResponse>("friends");
            // Network errors leave the current count unchanged, so a failed request never clears
            // the badge.
            if (friends.Incoming.Count != IncomingRequests)
            {
                IncomingRequests = friends.Incoming.Count;
                RaiseNotices();
            }
        }
        catch (OnlineError) { }
    }

    private static void ClearNotices()
    {
        if (IncomingRequests == 0) return;
        IncomingRequests = 0;
        RaiseNotices();
    }

    /// <summary>Pasa la acción al hilo del juego; tras cerrar la ventana, nada.</summary>
    private static void Main(Action a)
    {
        // After the window starts closing, no more callbacks are queued on the game thread,
        // because the scene tree is going away.
        if (_closing) return;
        try { Callable.From(a).CallDeferred(); }
        catch (Exception) { }
    }

    // ---- SignalR (hub §5.4) ---------------------------------------------------------

    private static Task? _bootTask;
    /// <summary>Se cierra la ventana: nada más a la red ni a la UI (el servidor ve al socket
    /// caer y marca la presencia; design/16.md §6).</summary>
    private static volatile bool _closing;
    private static bool _treeHooked;

    private static void HookTree()
    {
        if (_treeHooked || Engine.GetMainLoop() is not SceneTree tree) return;
        _treeHooked = true;
        // Closing the window stops the hub, so the server sees the socket drop right away instead
        // of waiting for the heartbeat.
        tree.Root.TreeExiting += () => { _closing = true; _hub?.StopAsync(); };
    }

    /// <summary>El juego se cierra sin dejar el socket: el servidor ve a miembros y amigos
    /// fuera ya, no al cabo del heartbeat.</summary>
    public static Task Shutdown()
    {
        _closing = true;
        try { return _hub?.StopAsync() ?? Task.CompletedTask; }
        catch (Exception) { return Task.CompletedTask; }
    }

    private static Task? _connecting;

    /// <summary>Conecta el hub ({ServerUrl}/hub) con el token de la sesión, sólo con el correo
    /// verificado; una conexión a la vez. Tras conectar (o reconectar) vuelve a unirse a las ligas
    /// de <see cref="_joined"/>. Un fallo no se lanza: queda <see cref="HubConnected"/> en falso.</summary>
    public static Task ConnectHub()
    {
        lock (_gate)
        {
            var c = _connecting;
            if (c is not null && !c.IsCompleted) return c;
            return _connecting = ConnectHubCore();
        }
    }

    private static async Task ConnectHubCore()
    {
        Init();
        if (_closing || !EmailVerified) return;
        var hub = _hub;
        if (hub is null)
        {
            hub = new HubConnectionBuilder()
                .WithUrl(ServerUrl.TrimEnd('/') + "/hub", o =>
                {
                    o.Headers["X-Alnora-Version"] = App.AppVersion.Current;
                    // El hub no repite tras un 401 como Send: un token a punto de caducar se
                    // refresca antes de conectar.
                    o.AccessTokenProvider = async () =>
                    {
                        if (_session is { } s && s.AccessExpiresAt.ToUniversalTime() <= DateTime.UtcNow.AddSeconds(30))
                            await Refresh();
                        return _session?.AccessToken;
                    };
                })
                .AddJsonProtocol(o => o.PayloadSerializerOptions = new(LiveJson.Options))
                .WithAutomaticReconnect()
                .Build();
            _hub = hub;
            Listen(hub);
            hub.Reconnected += _ => Rejoin(hub);
        }
        if (hub.State != HubConnectionState.Disconnected) return;
        try { await hub.StartAsync(); }
        catch (Exception e)
        {
            GD.PushWarning("En línea: hub sin conectar · " + e.Message);
            return;
        }
        await Rejoin(hub);
    }

    /// <summary>Vuelve a unirse a las ligas que la sesión pidió.</summary>
    private static async Task Rejoin(HubConnection hub)
    {
        foreach (var id in _joined.ToArray())
        {
            try { await hub.InvokeAsync<bool>("JoinLeague", id); }
            catch (Exception e) { GD.PushWarning("En línea: liga sin unir en el hub · " + e.Message); }
        }
    }

    /// <summary>Los mensajes del servidor, cada uno a su evento en el hilo del juego.</summary>
    private static void Listen(HubConnection h)
    {
        h.On<Guid, int, bool>("ReadyChanged", (l, t, r) => Main(() => ReadyChanged?.Invoke(l, t, r)));
        h.On<Guid, int, string, int>("Advanced", (l, v, p, j) => Main(() => Advanced?.Invoke(l, v, p, j)));
        h.On<Guid, int, int>("CommandApplied", (l, v, t) => Main(() => CommandApplied?.Invoke(l, v, t)));
        h.On<Guid, int>("MembersChanged", (l, v) => Main(() => MembersChanged?.Invoke(l, v)));
        h.On<Guid, bool>("PresenceChanged", (u, on) => Main(() => PresenceChanged?.Invoke(u, on)));
        h.On("InvitesChanged", () => Main(() => InvitesChanged?.Invoke()));
        // Una solicitud nueva también cambia el aviso de la cuenta.
        h.On("FriendsChanged", () => { _ = RefreshNotices(); Main(() => FriendsChanged?.Invoke()); });
        h.On<GameInviteDto>("GameInvite", i => Main(() => GameInvite?.Invoke(i)));
        h.On<GameInviteResult>("GameInviteResult", r => Main(() => GameInviteResult?.Invoke(r)));
        h.On<Guid, List<LiveGameDto>>("LiveGames", (l, g) => Main(() => LiveGames?.Invoke(l, g)));
        h.On<Guid, int, int>("LiveEnded", (l, v, g) => Main(() => LiveEnded?.Invoke(l, v, g)));
        h.On<Guid, DraftClockDto>("DraftClock", (l, c) => Main(() => DraftClock?.Invoke(l, c)));
        h.On<Guid, DraftPickDto>("DraftPick", (l, p) => Main(() => DraftPick?.Invoke(l, p)));
        h.On<Guid, int>("DraftDone", (l, v) => Main(() => DraftDone?.Invoke(l, v)));
        h.On<Guid>("DraftClosed", l => Main(() => DraftClosed?.Invoke(l)));
        h.On<FriendlyChallengeDto>("ChallengeArrived", c => Main(() => ChallengeArrived?.Invoke(c)));
        h.On<FriendlyChallengeResult>("ChallengeResult", r => Main(() => ChallengeResult?.Invoke(r)));
        h.On<FriendlyLobbyDto>("LobbyState", l => Main(() => LobbyState?.Invoke(l)));
        h.On<FriendlyLobbyClosed>("LobbyClosed", c => Main(() => LobbyClosed?.Invoke(c)));
        h.On<FriendlyStartDto>("FriendlyStart", s => Main(() => FriendlyStart?.Invoke(s)));
        h.On<FriendlyEndedDto>("FriendlyEnded", e => Main(() => FriendlyEnded?.Invoke(e)));
        ListenLive<NetPa>("Pa");
        ListenLive<int>("Locked");
        ListenLive<NetPitch>("Pitch");
        ListenLive<NetResult>("Result");
        ListenLive<NetPlayStart>("PlayStart");
        ListenLive<NetFrames>("Frames");
        ListenLive<NetStatus>("Status");
        ListenLive<string>("Declined");
    }

    /// <summary>Escucha en el hub los sucesos en directo <c>"Live" + m</c> y los pasa a <see cref="Live"/>.</summary>
    internal static void ListenLive<T>(string m)
        => _hub!.On<Guid, T>("Live" + m, (g, x) => Main(() => Live?.Invoke(g, m, x!)));

    /// <summary>
    /// The league is recorded even while the hub is disconnected, so the set keeps the leagues the
    /// session has asked to join.
    /// </summary>
    public static async Task JoinLeague(Guid id) { _joined.Add(id); if (HubConnected) await _hub!.InvokeAsync<bool>("JoinLeague", id); }
    public static async Task LeaveLeague(Guid id) { _joined.Remove(id); if (HubConnected) await _hub!.InvokeAsync("LeaveLeague", id); }
    public static async Task<T> Invoke<T>(string method, params object[] args)
    {
        // One reconnect attempt is made before the call; if it still fails, a plain connection
        // error is thrown.
        if (!HubConnected) await ConnectHub();
        if (!HubConnected) throw new OnlineError("No hay conexión con el servidor (" + ServerUrl + ").", false);
        try { return await _hub!.InvokeCoreAsync<T>(method, args); }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or Microsoft.AspNetCore.SignalR.HubException)
        { throw new OnlineError("Se perdió la conexión con el servidor.", false); }
    }

    /// <summary>Sin esperar respuesta ni quejarse; sin hub conectado no se envía.</summary>
    public static void Fire(string method, params object[] args)
    {
        if (!HubConnected) return;
        // The call is not awaited; reading the exception marks it as observed, so a failed send is
        // dropped quietly.
        _hub!.InvokeCoreAsync<string>(method, args).ContinueWith(
            t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    public static async Task<TodayGameDto?> Today(Guid id)
    {
        // Sin jornada el server responde con el cuerpo vacío o "null": Read no sabría parsearlo.
        HttpResponseMessage r = await Send(HttpMethod.Get, $"leagues/{id}/today", null);
        if (!r.IsSuccessStatusCode) throw new OnlineError(await ErrorOf(r), false);
        string t = await r.Content.ReadAsStringAsync();
        // An empty body or the literal null means no game today and gives a null result.
        return string.IsNullOrWhiteSpace(t) || t.Trim() == "null" ? null : JsonSerializer.Deserialize<TodayGameDto>(t, Json);
    }

    public static Task<List<LeagueSummary>> Leagues() => Get<List<LeagueSummary>>("leagues");
    public static Task<LeagueDetail> League(Guid id) => Get<LeagueDetail>($"leagues/{id}");
    public static Task<FriendsResponse> Friends() => Get<FriendsResponse>("friends");
    public static Task<List<InviteDto>> Invites() => Get<List<InviteDto>>("invites");
    /// <summary>Vista previa de una liga por su código, antes de solicitar la entrada.</summary>
    public static Task<LeaguePreview> Preview(string code)
        => Get<LeaguePreview>("leagues/code/" + Uri.EscapeDataString(code.Trim()));

    /// <summary>Bajar la copia local de una liga online. Devuelve la ruta del *.db y su versión.
    /// <c>release</c> suelta el *.db local antes de sustituirlo.</summary>
    public static async Task<(string Path, int Version)> Snapshot(Guid id, Action? release = null)
    {
        var r = await Send(HttpMethod.Get, $"leagues/{id}/snapshot", null);
        if (!r.IsSuccessStatusCode) throw new OnlineError(await ErrorOf(r), false);
        // A missing or unreadable X-League-Version header gives version 0.
        int v = r.Headers.TryGetValues("X-League-Version", out var vs) && int.TryParse(vs.FirstOrDefault(), out int n) ? n : 0;
        // The file name includes both the league and user ids, so different accounts on one
        // machine keep separate copies.
        string dir = LocalDir, path = Path.Combine(dir, $"{id:N}-{_session?.UserId:N}.db");
        // The snapshot is decompressed into a uniquely named .part file first, so the current .db
        // stays in place until the download has fully arrived.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".part";
        var stream = await r.Content.ReadAsStreamAsync();
        await using (var gz = new GZipStream(stream, CompressionMode.Decompress))
        await using (var f = File.Create(tmp)) await gz.CopyToAsync(f);
        // The caller closes its handle on the old database before the files are deleted and
        // replaced.
        release?.Invoke();
        foreach (string side in new[] { path, path + "-wal", path + "-shm" })
            await DeleteSoon(side);    // los -wal y -shm viejos no deben mezclarse con la copia nueva
        File.Move(tmp, path);
        return (path, v);
    }

    /// <summary>Borra el fichero, reintentando un rato mientras otro lo tenga abierto.</summary>
    private static async Task DeleteSoon(string file)
    {
        // It retries up to 40 times at 50 ms each, about two seconds in all; after that the
        // IOException escapes to the caller.
        for (int i = 0; ; i++)
        {
            try { if (File.Exists(file)) File.Delete(file); break; }
            catch (IOException) when (i < 40) { await Task.Delay(50); }
        }
    }

    public static async Task<CommandResponse> Command(Guid id, CareerCommand cmd)
    {
        var r = await Send(HttpMethod.Post, $"leagues/{id}/commands",
            new StringContent(cmd.ToJson(), Encoding.UTF8, "application/json"));
        // A 422 still carries a CommandResponse body, which is returned to the caller instead of
        // being thrown as an error.
        if (r.StatusCode == HttpStatusCode.UnprocessableEntity)
            return (await r.Content.ReadFromJsonAsync<CommandResponse>(Json))!;
        return await Read<CommandResponse>(r);
    }
}
