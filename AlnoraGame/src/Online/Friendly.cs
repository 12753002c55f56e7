using QualeNix.Online;

namespace Alnora.Game.Online;

/// <summary>
/// Duelo amistoso. El estado vive aquí, no en el control de pantalla: de él
/// dependen un aviso, la campana y el flash del menú a la vez, y un reto
/// pendiente sobrevive a cambiar de pestaña.
/// </summary>
public static class Friendly
{
    /// <summary>Elección previa al reto, a la espera de que se abra la sala.</summary>
    public static Prefill? Pending;

    /// <param name="Side">Si el retador elige: qué plantilla ocupa el lado local.</param>
    /// <param name="Team">Equipo que el retador deja elegido nada más abrir la sala.</param>
    public sealed record Prefill(string? Park, string? Hour, string? Side, string? Team);

    static bool _hooked;

    // El reto que el usuario acaba de rechazar y la sala que acaba de dejar.
    // El eco del servidor no debe avisarle de lo que ya sabe.
    static Guid? _declined;
    static Guid? _leftLobby;

    public static FriendlyChallengeDto? Incoming { get; private set; }
    public static double IncomingEndsAt { get; private set; }
    public static FriendlyChallengeDto? Outgoing { get; private set; }
    public static double OutgoingEndsAt { get; private set; }
    public static FriendlyLobbyDto? Lobby { get; private set; }
    public static FriendlyStartDto? Game { get; private set; }
    public static FriendlyStartDto? Last { get; private set; }
    public static FriendlyEndedDto? Ended { get; private set; }
    /// <summary>Marcador del último duelo amistoso, registrado o recibido en vivo.</summary>
    public static (int Away, int Home)? Score { get; private set; }

    /// <summary>
    /// Has pedido revancha y el reto sigue pendiente.
    /// <para/>
    /// El estado no basta por sí solo: sólo significa un reto de revancha mientras
    /// es tuyo. Recibido hay un banner de Aceptar y enviado uno de Esperar, y un
    /// botón "Revancha" encima de cualquiera de los dos mentiría.
    /// </summary>
    public static bool RematchAsked => Outgoing is { Rematch: true };

    /// <summary>
    /// La revancha se pacta sin abandonar la mesa. Lo pone la escena.
    /// </summary>
    public static bool InlineRematch { get; private set; }

    /// <summary>Activa o desactiva la revancha en la mesa y avisa si cambia.</summary>
    public static void SetInlineRematch(bool on)
    {
        // An unchanged value raises no event.
        if (InlineRematch == on) return;
        InlineRematch = on;
        Raise();
    }

    /// <summary>Lo que ha cambiado: para pintar lo que muestre quien escuche.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Un aviso breve para el usuario: reto denegado con motivo o sala cerrada.
    /// </summary>
    public static event Action<string>? Notice;
    /// <summary>La sala de duelo se ha abierto: que la escena salte a ella.</summary>
    public static event Action? LobbyOpened;
    /// <summary>Sala cerrada por el otro lado o por el servidor: la mesa ya no existe.</summary>
    public static event Action? LobbyGone;
    /// <summary>Todos listos: la escena abre el juego.</summary>
    public static event Action<FriendlyStartDto>? Starting;

    // QA: los escenarios se montan sin transporte, con identidad postiza.
    internal static Guid? QaMe;
    internal static void QaSet(FriendlyLobbyDto? lobby, FriendlyChallengeDto? incoming = null,
        FriendlyStartDto? last = null, (int Away, int Home)? score = null, Guid? me = null)
    {
        QaMe = me;
        Lobby = lobby;
        Incoming = incoming;
        if (incoming is not null) IncomingEndsAt = NetDuel.Clock + incoming.Seconds;
        Last = last;
        Score = score;
        Raise();
    }

    /// <summary>
    /// QA identity first, then the session. With neither it is Guid.Empty.
    /// </summary>
    public static Guid Me => QaMe ?? OnlineClient.Session?.UserId ?? Guid.Empty;
    public static bool IsHost => Lobby is not null && Lobby.HostId == Me;
    /// <summary>Hay una sala de duelo abierta.</summary>
    public static bool InLobby => Lobby is not null;

    /// <summary>Equipo que elegiste tú y el que eligió el rival, según la sala.</summary>
    public static string? MyTeam => Lobby is null ? null : IsHost ? Lobby.HostTeam : Lobby.GuestTeam;
    public static string? RivalTeam => Lobby is null ? null : IsHost ? Lobby.GuestTeam : Lobby.HostTeam;
    public static string Rival => Lobby is null ? "" : IsHost ? Lobby.Guest : Lobby.Host;
    public static bool MyReady => Lobby is not null && (IsHost ? Lobby.HostReady : Lobby.GuestReady);
    public static bool RivalReady => Lobby is not null && (IsHost ? Lobby.GuestReady : Lobby.HostReady);

    /// <summary>Juegas de local. El lado lo fija la sala.</summary>
    public static bool MeHome => Lobby is not null && (Lobby.HostSide == "local") == IsHost;

    public static void Init()
    {
        // Subscribing twice would double every handler, so later calls do nothing.
        if (_hooked) return;
        _hooked = true;

        OnlineClient.ChallengeArrived += OnChallenge;
        OnlineClient.ChallengeResult += OnResult;
        OnlineClient.LobbyState += OnLobby;
        OnlineClient.LobbyClosed += OnClosed;
        OnlineClient.FriendlyStart += OnStart;
        OnlineClient.FriendlyEnded += OnEnded;
        OnlineClient.Live += OnLive;
        // Signing out clears challenges, lobby and game. Last, Score and Ended stay.
        OnlineClient.AccountChanged += () => { if (!OnlineClient.SignedIn) Reset(); };
    }

    static void Raise() => Changed?.Invoke();

    static void Reset()
    {
        Outgoing = Incoming = null;
        Lobby = null;
        Game = null;
        Pending = null;
        OnlineClient.SetPendingChallenges(0);
        Raise();
    }

    static void OnChallenge(FriendlyChallengeDto c)
    {
        // With no identity yet (Me empty) every challenge is accepted. Once signed in, only those
        // addressed to this user are.
        if (c.ToUserId != Me && Me != Guid.Empty) return;
        Incoming = c;
        // The deadline is at least one second past the current clock, so a challenge sent with
        // Seconds 0 still shows for a second: at Clock 100 it ends at 101. QaSet adds Seconds
        // without this floor.
        IncomingEndsAt = NetDuel.Clock + Math.Max(1d, c.Seconds);
        OnlineClient.SetPendingChallenges(1);
        Raise();
    }

    /// <summary>El pedido subió: ya hay Id y plazo que mostrar.</summary>
    internal static void Sent(FriendlyChallengeDto c)
    {
        Outgoing = c;
        OutgoingEndsAt = NetDuel.Clock + Math.Max(1d, c.Seconds);
        Raise();
    }

    static void OnResult(FriendlyChallengeResult r)
    {
        // With no challenge stored the comparison is false, so unknown results only repaint.
        var sent = Outgoing?.Id == r.ChallengeId;
        var rx = Incoming?.Id == r.ChallengeId;
        if (sent) Outgoing = null;
        if (rx)
        {
            Incoming = null;
            OnlineClient.SetPendingChallenges(0);
        }
        // Mi propia respuesta (un reto no se contesta dos veces)
        var declined = _declined == r.ChallengeId;
        if (declined) _declined = null;
        // Mi propio rechazo no avisa; cualquier otra negativa con motivo sí se muestra.
        if ((sent || rx) && !r.Accepted && r.Reason is not null && !declined) Notice?.Invoke(r.Reason);
        // Only a refusal of the user's own challenge drops the prefill. An accepted one keeps it
        // for the lobby that follows.
        if (!r.Accepted && sent) Pending = null;
        Raise();
    }

    static void OnLobby(FriendlyLobbyDto l)
    {
        // Any lobby with a different Id counts as newly opened, including the first one after
        // having none. Later updates of the same lobby only repaint.
        var opened = Lobby?.Id != l.Id;
        Lobby = l;
        // La sala ya existe: el reto del que salió deja de estar pendiente.
        Outgoing = null;
        if (Incoming is not null)
        {
            Incoming = null;
            OnlineClient.SetPendingChallenges(0);
        }
        if (opened)
        {
            // Sólo en la sala nueva y si soy el anfitrión: se aplica lo elegido
            // antes de retar.
            if (Pending is { } p && l.HostId == Me && !l.Rematch)
            {
                Set(p.Park, p.Hour, p.Side);
                if (p.Team is not null) Pick(p.Team);
            }
            Pending = null;
            LobbyOpened?.Invoke();
        }
        Raise();
    }

    static void OnClosed(FriendlyLobbyClosed c)
    {
        // A close for any lobby other than the current one is ignored. This includes one arriving
        // after Leave already cleared it.
        if (Lobby?.Id != c.LobbyId) return;
        Lobby = null;
        // A quien lo pidió no le avisa nadie del eco del servidor: ya sabía.
        var mine = _leftLobby == c.LobbyId;
        // The mark is cleared on every matching close, so it silences only one echo.
        _leftLobby = null;
        if (!mine)
        {
            Notice?.Invoke(c.Reason);
            LobbyGone?.Invoke();
        }
        Raise();
    }

    static void OnStart(FriendlyStartDto s)
    {
        // Raise runs before Starting, so listeners of Starting see the lobby cleared and Game
        // already set.
        Lobby = null;
        Last = Game = s;
        // Partido nuevo: el resultado del anterior no vale para este.
        Ended = null;
        Score = null;
        InlineRematch = false;
        Raise();
        Starting?.Invoke(s);
    }

    static void OnEnded(FriendlyEndedDto e)
    {
        // An end for any game other than the last started one is ignored.
        if (Last?.GameId != e.GameId) return;
        Ended = e;
        Score = (e.AwayRuns, e.HomeRuns);
        // El récord del usuario acaba de cambiar: se vuelve a pedir.
        _ = RefreshRecord();
        Raise();
    }

    static async Task RefreshRecord()
    {
        try { await OnlineClient.Me(); }
        catch (OnlineError) { }
        Raise();
    }

    /// <summary>El resultado final recibido en vivo, por si el registro aún no ha llegado.</summary>
    static void OnLive(Guid game, string method, object payload)
    {
        // Only a final "Result" for the last started game counts. Any other method, game or
        // payload is ignored.
        if (method != "Result" || Last?.GameId != game || payload is not NetResult { Final: { } g }) return;
        // Nunca por encima de lo que ya se registró.
        var s = Score ?? (g.Away.Runs, g.Home.Runs);
        Score ??= s;
        Raise();
    }

    /// <summary>El usuario ha salido del partido.</summary>
    public static void LeftGame()
    {
        Game = null;
        Raise();
    }

    // ── Acciones (el resultado vuelve a pintarlo el evento) ───────────────

    static async Task<string?> Call(string method, params object[] args)
    {
        try { return await OnlineClient.Invoke<string?>(method, args); }
        catch (OnlineError e) { return e.Message; }
    }

    /// <summary>Responde al reto entrante. Nulo si fue bien; si no, el motivo.</summary>
    public static async Task<string?> Respond(bool accept)
    {
        // The challenge is cleared locally before the server answers, so a second press gets the
        // "no longer exists" message instead of answering twice.
        var c = Incoming;
        if (c is null) return "El reto ya no existe.";
        Incoming = null;
        OnlineClient.SetPendingChallenges(0);
        // Mi propio rechazo: su eco no debe mostrarme aviso.
        if (!accept) _declined = c.Id;
        Raise();
        return await Call(c.Rematch ? "RespondRematch" : "RespondChallenge", c.Id, accept);
    }

    public static async Task<string?> Cancel()
    {
        if (Outgoing is null) return null;
        Pending = null;
        return await Call("CancelChallenge");
    }

    /// <summary>
    /// Null values are sent to the server unchanged.
    /// </summary>
    public static Task<string?> Set(string? park, string? hour, string? side) => Call("LobbySet", park!, hour!, side!);
    public static Task<string?> Pick(string? team) => Call("LobbyPickTeam", team!);
    public static Task<string?> Ready(bool ready) => Call("LobbyReady", ready);

    public static async Task<string?> Leave()
    {
        var l = Lobby;
        if (l is null) return null;
        // The lobby Id is remembered before clearing it and before the call, so OnClosed can tell
        // this close apart from one made by the rival or the server.
        _leftLobby = l.Id;
        Lobby = null;
        Raise();
        return await Call("LobbyLeave");
    }

    /// <summary>Pide revancha del último duelo, o acepta la que ya te han pedido.</summary>
    public static async Task<string?> Rematch()
    {
        // An incoming rematch is accepted rather than answered with a new request.
        if (Incoming is { Rematch: true }) return await Respond(true);
        var last = Last;
        if (last is null) return "Ese partido ya no admite revancha.";
        try
        {
            var r = await OnlineClient.Invoke<FriendlyChallengeResponse>("Rematch", last.GameId);
            // A missing challenge with no error still fails, with a generic message.
            if (r.Error is not null || r.Challenge is null) return r.Error ?? "No se pudo pedir la revancha.";
            Sent(r.Challenge);
            return null;
        }
        catch (OnlineError e) { return e.Message; }
    }
}
