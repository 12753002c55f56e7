using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using Alnora.Game.Staff;

namespace Alnora.Game.Online;

// La liga online en pantalla. Lee el estado SIEMPRE de GameState.Career; guarda aparte
// sólo la identidad del cliente (id, teams, versión, miembros). Todo cambio pasa por
// aquí: se envía al servidor y la confirmación llega por SignalR.
public sealed class OnlineLeague
{
	// Permite simular un usuario sin cuenta real (depuración / pruebas) cuando no hay sesión.

	internal static Guid? MockUser;

	private static Guid? MeId => OnlineClient.Session?.UserId ?? MockUser;

	public Guid Id { get; }
	public LeagueDetail Detail { get; private set; }
	public int TeamId { get; }
	public int Version { get; private set; }

	public bool Commissioner => Detail.CommissionerId == MeId;

	public bool Busy { get; private set; }			// recargando o avanzando
	private bool _reloadAgain;					// llegó otra confirmación mientras recargaba
	private PlateDay _plate;

	// Partidos VIVOS (el servidor los calcula bateo a bateo).
	public event Action<string> Notice;
	public List<LiveGameDto> Live { get; private set; } = [];

	// Games already seen by this client; handed to the plate replay on reload.
	private readonly HashSet<int> _liveSeen = [];

	private OnlineLeague(LeagueDetail detail, int teamId)
	{
		Id = detail.Id;
		Detail = detail;
		TeamId = teamId;
		Version = detail.Version;
		// Desde aquí toda acción de staff viaja al servidor por la factoría online.
		StaffActions.OnlineFactory ??= () => OnlineStaffActions.Instance;
	}

	// Partida de prueba: rellena GameState sin red.

	internal static OnlineLeague Mock(Career career, LeagueDetail detail, int teamId)
	{
		var league = new OnlineLeague(detail, teamId);
		career.SetViewer(teamId);
		GameState.UseOnline(career, league);
		return league;
	}

	public MemberDto Me => Detail.Members.FirstOrDefault(m => m.UserId == MeId);
	public int ReadyCount => Detail.Members.Count(m => m.Ready);
	public int LiveRunning => Live.Count(g => g.State == "vivo" || g.State == "pausa");
	public event Action Changed;

	// ---- Entrada desde el menú ------------------------------------------------

	// Entrada a una liga: trae detalle y partida y arma el estado local.
	public static async Task<OnlineLeague> Open(Guid id)
	{
		var detail = await OnlineClient.League(id);
		// Throws if the session user is not a member of the league. Open requires a live session.
		var me = detail.Members.First(m => m.UserId == OnlineClient.Session.UserId);

		string path;
		int version;
		(path, version) = await OnlineClient.Snapshot(id, null);

		var career = await Task.Run(() => QualeNix.Persistence.SqliteCareerStore.Load(path));
		// The member's team is found by abbreviation. Throws if the career has no team with that
		// abbreviation.
		var teamId = career.League.Teams.First(t => t.Abbr == me.Team).Id;
		career.SetViewer(teamId);

		// The snapshot and the detail may be at different versions, and the higher one becomes the
		// watermark.
		var league = new OnlineLeague(detail, teamId) { Version = Math.Max(version, detail.Version) };
		GameState.UseOnline(career, league);
		league.Live = detail.Live ?? [];
		// Handlers are attached before joining the group, so no hub event is missed between the
		// two steps.
		league.Subscribe();
		await OnlineClient.JoinLeague(id);
		await league.RefreshToday();
		return league;
	}

	// ---- Eventos en vivo ------------------------------------------------------

	private void Subscribe()
	{
		OnlineClient.ReadyChanged += OnReady;
		OnlineClient.Advanced += OnAdvanced;
		OnlineClient.CommandApplied += OnCommand;
		OnlineClient.MembersChanged += OnMembers;
		OnlineClient.PresenceChanged += OnPresence;
		OnlineClient.LiveGames += OnLiveGames;
		OnlineClient.LiveEnded += OnLiveEnded;
		OnlineClient.DraftClock += OnDraftClock;
		OnlineClient.DraftPick += OnDraftPick;
		OnlineClient.DraftDone += OnDraftDone;
		OnlineClient.DraftClosed += OnDraftClosed;
	}

	// El jugador sale de la pantalla: suelta los canales para no recibir el resto de la liga.
	public void Leave()
	{
		OnlineClient.ReadyChanged -= OnReady;
		OnlineClient.Advanced -= OnAdvanced;
		OnlineClient.CommandApplied -= OnCommand;
		OnlineClient.MembersChanged -= OnMembers;
		OnlineClient.PresenceChanged -= OnPresence;
		OnlineClient.LiveGames -= OnLiveGames;
		OnlineClient.LiveEnded -= OnLiveEnded;
		OnlineClient.DraftClock -= OnDraftClock;
		OnlineClient.DraftPick -= OnDraftPick;
		OnlineClient.DraftDone -= OnDraftDone;
		OnlineClient.DraftClosed -= OnDraftClosed;
		OnlineClient.LeaveLeague(Id);
	}

	/// <summary>
	/// Also drops events when another league has become the active one in GameState.
	/// </summary>
	private bool Mine(Guid league) => league == Id && GameState.Online == this;

	
	private void OnReady(Guid league, int team, bool ready)
	{
		if (!Mine(league)) return;
		// Team is a 1-based index into Provinces. Team 1 maps to Provinces[0].Abbr, and members
		// are matched by that abbreviation.
		var abbr = QualeNix.Generation.LeagueData.Provinces[team - 1].Abbr;
		// Members is rebuilt as a new record rather than mutated, so anything holding the old
		// Detail does not see the change.
		Detail = Detail with { Members = [.. Detail.Members.Select(m => m.Team == abbr ? m with { Ready = ready } : m)] };
		Changed?.Invoke();
	}

	private void OnPresence(Guid user, bool online)
	{
		// Sólo cuenta si el usuario es miembro de esta liga.
		if (GameState.Online != this || Detail.Members.All(m => m.UserId != user)) return;
		// Presence carries no league id, so membership is checked instead of using Mine.
		Detail = Detail with { Members = [.. Detail.Members.Select(m => m.UserId == user ? m with { Online = online } : m)] };
		Changed?.Invoke();
	}

	private void OnAdvanced(Guid league, int version, string phase, int jornada)
	{
		if (Mine(league) && version > Version) _ = Reload();
	}

	private void OnCommand(Guid league, int version, int team)
	{
		if (!Mine(league)) return;
		// Mi propio comando: sólo sube el tope de versión. Los de otros equipos
		// recargan para traer lo que cambió fuera.
		if (team == TeamId) { Version = Math.Max(Version, version); return; }
		if (version > Version) _ = Reload();
	}

	private void OnMembers(Guid league, int version)
	{
		if (!Mine(league)) return;
		// Si ya no soy miembro no hay nada que recargar.
		if (Detail.Members.All(m => MeId == null || m.UserId != MeId)) return;
		_ = Reload();
	}

	// ---- Partidos vivos (Fase B) ----------------------------------------------
	// El aviso trae la lista completa: sólo repinto si cambió algo visible.
	private void OnLiveGames(Guid league, List<LiveGameDto> games)
	{
		if (!Mine(league)) return;
		// The key covers id, score, inning, half and state. The list and the seen-set are always
		// updated, but a repaint happens only if one of those fields changed.
		var same = Key(games) == Key(Live);
		Live = games;
		foreach (var g in games) _liveSeen.Add(g.GameId);
		if (!same) Changed?.Invoke();

		string Key(List<LiveGameDto> l) =>
			string.Join("|", l.Select(g => $"{g.Id}:{g.HomeRuns}-{g.AwayRuns}:{g.Inning}{g.Bottom}:{g.State}"));
	}

	// Al terminar un partido vivo: recarga si hay versión nueva y refresca el modo "Hoy".
	
	private void OnLiveEnded(Guid league, int version, int gameId)
	{
		if (!Mine(league)) return;
		if (version > Version) _ = Reload();
		_ = RefreshToday();
	}

	// ---- Draft en vivo (Fase C) -----------------------------------------------
	// El reloj llega del servidor (NetDuel.Clock).

	public event Action<DraftPick, bool> DraftPicked;

	public DraftClockDto DraftClock { get; private set; }
	public double DraftClockEndsAt { get; private set; }				// NetDuel.Clock-space
	public event Action DraftClockChanged;
	public bool MyDraftTurn => DraftClock is { Human: true } k && k.TeamId == TeamId;

	private void OnDraftClock(Guid league, DraftClockDto k)
	{
		if (!Mine(league)) return;
		DraftClock = k;
		// The server sends seconds remaining. They are turned into an absolute end on
		// NetDuel.Clock, so if the server says 30 at clock 100.0, the clock ends at 130.0.
		DraftClockEndsAt = NetDuel.Clock + k.Seconds;
		DraftClockChanged?.Invoke();
		Changed?.Invoke();
	}

	private void OnDraftPick(Guid league, DraftPickDto k)
	{
		if (!Mine(league) || GameState.Career is not { } c) return;
		var d = c.State.Draft;
		// Si la selección encaja en el siguiente hueco, sólo sube la versión y avisa;
		// si no, recarga.
		if (d is not null && d.Picks.Count + 1 == k.Number && c.DraftPickFor(k.TeamId, k.PlayerId) is null)
		{
			Version = Math.Max(Version, k.Version);
			// Reports the last local pick, on the assumption that it is the one that just matched.
			DraftPicked?.Invoke(d.Picks[^1], k.Auto);
		}
		else if (k.Version > Version) _ = Reload();
	}

	private void OnDraftDone(Guid league, int version)
	{
		if (!Mine(league)) return;
		DraftClock = null;
		DraftClockChanged?.Invoke();
		if (version > Version) _ = Reload();
		else Changed?.Invoke();
	}

	// Draft cerrado: se apaga el reloj.
	private void OnDraftClosed(Guid league)
	{
		if (!Mine(league)) return;
		DraftClock = null;
		DraftClockChanged?.Invoke();
		Changed?.Invoke();
	}

	public async Task OpenLiveDraft()
	{
		try
		{
			// Si el servidor devuelve un aviso, se muestra.
			if (await OnlineClient.Invoke<string>("OpenLiveDraft", Id) is { } info) Notice?.Invoke(info);
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	// Devuelve null si el turno avanzó; el mensaje si el pick no vale.
	public async Task<string> DraftPick(int playerId)
	{
		try { return await OnlineClient.Invoke<string>("DraftPick", Id, playerId); }
		catch (OnlineError e) { return e.Message; }
	}

	// ---- Modo "Hoy" -----------------------------------------------------------

	public TodayGameDto Today { get; private set; }
	public GameInviteDto Sent { get; private set; }
	public double SentEndsAt { get; private set; }
	public async Task RefreshToday()
	{
		try { Today = await OnlineClient.Today(Id); Changed?.Invoke(); }
		catch (Exception e) when (e is OnlineError or System.Text.Json.JsonException) { Today = null; }
	}

	// "Jugar": el servidor decide; si ya hay partida, llevo al duelo; si deja una
	// invitación pendiente, espero la respuesta.
	public async Task Play(Main main)
	{
		try
		{
			var k = await OnlineClient.Invoke<PlayTodayResult>("PlayToday", Id);
			if (k.Error != null) { Notice?.Invoke(k.Error); return; }
			if (k.Game != null) { main.ShowOnlineDuel(k.Game.Id); return; }
			if (k.Invite != null) { Sent = k.Invite; SentEndsAt = NetDuel.Clock + k.Invite.Seconds; Changed?.Invoke(); }
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	public async Task CancelSent()
	{
		if (Sent is not { } g) return;
		// Local state is cleared before the server call. A failure means the invite was no longer
		// pending, so it is ignored.
		ClearSent();
		try { await OnlineClient.Invoke<string>("CancelGameInvite", g.Id); }
		catch (OnlineError) { /* ya no pendiente: tanto da */ }
	}

	public void ClearSent()
	{
		if (Sent == null) return;
		Sent = null;
		Changed?.Invoke();
	}

	// Pruebas: fija el reloj del draft sin pasar por el hub.
	internal void MockDraftClock(DraftClockDto k)
	{ DraftClock = k; DraftClockEndsAt = NetDuel.Clock + k.Seconds; }

	internal void MockLive(List<LiveGameDto> live, TodayGameDto today, GameInviteDto sent)
	{
		Live = live;
		Today = today;
		Sent = sent;
		if (sent != null) SentEndsAt = NetDuel.Clock + sent.Seconds;
	}

	// ---- Estado --------------------------------------------------------------

	// Un único flujo de recarga. Si llega otro cambio entre medias, reintenta al final.
	public async Task Reload()
	{
		// Only one reload runs at a time. Overlapping calls just set a flag and return at once, so
		// callers that await this do not wait for the newest state.
		if (Busy) { _reloadAgain = true; return; }
		Busy = true;
		var disposed = false;
		try
		{
			Detail = await OnlineClient.League(Id);
			if (Detail.Members.All(m => MeId == null || m.UserId != MeId))
			{
				// El comisionado me reabrió la plaza: no hay nada que leer, pero se ve.
				Notice?.Invoke("El comisionado reabrió tu plaza.");
				// Returns without touching Career or Version. Changed still fires after the
				// finally block.
				return;
			}

			// The previous position is only taken while this league is the active one. Otherwise
			// season -1, jornada 0 and Playoffs stand in, and no plate is built.
			var old = GameState.Online == this ? GameState.Career?.State : null;
			var ps = old?.SeasonNumber ?? -1; var pj = old?.Jornada ?? 0; var pp = old?.Phase ?? SeasonPhase.Playoffs;
			if (old != null)
				foreach (var g in old.Schedule)
					if (g.Played && g.Jornada == pj) _liveSeen.Add(g.Id);

			// Version means "the snapshot is applied", not merely "the blob was fetched". The incoming
			// aggregate is built first; if building or awaiting fails, the old context keeps UI,
			// version and watermarks as one unit.
			var live = new HashSet<int>(_liveSeen);
			// The snapshot is downloaded before anything local changes; the callback disposes the
			// current store first so the file can be replaced. If this await throws, Career,
			// Version and _liveSeen stay as they were; a failure after that release (replacing or
			// loading the file) reloads again, since the old store is already closed.
			var (path, version) = await OnlineClient.Snapshot(Id,
				() => { disposed = true; GameState.Career?.Store?.Dispose(); });   // suelta el almacén actual antes de bajar el archivo
			(Career c, PlateDay d) = await Task.Run(() =>
			{
				var target = QualeNix.Persistence.SqliteCareerStore.Load(path);
				target.SetViewer(TeamId);
				// Loading and building the plate run off the main thread. The plate is only built
				// when an earlier career existed, from its season, phase and jornada, and from a
				// copy of the seen games so the later Clear cannot touch it.
				return (target, old is not null ? PlateDay.FromCopy(target, ps, pp, pj, live) : null);
			});
			// The new career is only swapped in after loading has succeeded, so Version below
			// never gets ahead of the state on screen.
			GameState.UseOnline(c, this);
			disposed = false;

			// Parte de la jornada para el escritorio; los vistos vuelven a empezar.
			if (d is not null) { _plate = d; _liveSeen.Clear(); }

			// Tope de versión: el mayor entre el snapshot y el detalle.
			Version = Math.Max(version, Detail.Version);
			// Live is replaced only when the detail carries a list, and otherwise keeps its
			// current value.
			Live = Detail.Live ?? Live;
			// Fire-and-forget, so a failed refresh just leaves Today as null.
			_ = RefreshToday();   // no bloquea el pintado del aterrizaje
		}
		catch (Exception e) when (e is OnlineError || disposed) { Notice?.Invoke(e.Message); if (disposed) _reloadAgain = true; }
		finally { Busy = false; }

		Changed?.Invoke();
		// A confirmation that arrived during the reload triggers one more pass. Because Busy has
		// already been cleared, that pass is not coalesced again.
		if (_reloadAgain) { _reloadAgain = false; _ = Reload(); }
	}

	// El parte del escritorio para la sesión (se entrega una sola vez).
	public PlateDay TakePlate() { var d = _plate; _plate = null; return d; }
	internal void MockPlate(PlateDay d) { _plate = d; Changed?.Invoke(); }

	public async Task RefreshDetail(bool onlyIfChanged = false)
	{
		try
		{
			var before = Detail;
			Detail = await OnlineClient.League(Id);
			// Los vivos se aplican aunque nada más haya cambiado.
			Live = Detail.Live ?? Live;
			// With onlyIfChanged, a repaint happens only if one of the member fields in Key
			// changed. Live is updated anyway.
			if (!onlyIfChanged || Key(before) != Key(Detail)) Changed?.Invoke();
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	// ---- Acciones -------------------------------------------------------------

	// Manda un comando con auth. Si el servidor lo rechaza, se recarga el estado.
	public async Task Send(CareerCommand cmd)
	{
		try
		{
			var r = await OnlineClient.Command(Id, cmd);
			if (r.Ok)
			{
				Version = Math.Max(Version, r.Version);
				// Ya tengo la versión: refresco el detalle y sólo repinto si cambió.
				_ = RefreshDetail(onlyIfChanged: true);
			}
			else
			{
				Notice?.Invoke(r.Error ?? "El servidor rechazó el cambio.");
				await Reload();
			}
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); await Reload(); }
	}

	public async Task SetReady(bool ready)
	{
		try
		{
			await OnlineClient.Post($"leagues/{Id}/ready", new ReadyRequest(ready));
			// The ready flag is applied locally right away instead of waiting for the hub echo. If
			// the echo arrives, it sets the same value again.
			OnReady(Id, TeamId, ready);
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	// Sólo el comisionado puede avanzar. Marca Busy antes de la primera espera para que
	// ningún refresco de la red pinte encima mientras tanto.
	public async Task Advance(AdvanceStep step)
	{
		if (Busy) return;								// ya hay una recarga o un avance en curso
		try
		{
			// Busy is set before the first await, so a Reload triggered meanwhile only sets
			// _reloadAgain and does not repaint over the advance.
			Busy = true;
			Changed?.Invoke();							// repinta con Busy
			// Espera a que terminen los envíos en vuelo antes de avanzar.
			await GameState.Sent;
			var r = await OnlineClient.Post<AdvanceResponse>(
				$"leagues/{Id}/advance", new AdvanceRequest(step.ToString().ToLowerInvariant()));
			// Busy is cleared before Reload, because Reload returns at once while Busy is true.
			Busy = false;									// el Reload se encarga de pintar
		if (r.Fixed.Count > 0) Notice?.Invoke("La IA arregló la nómina de " + string.Join(", ", r.Fixed.Keys) + ".");
		await Reload();
		}
		catch (OnlineError e)
		{
			Busy = false;
			Notice?.Invoke(e.Message);
			Changed?.Invoke();
		}
	}

	public async Task Invite(string username)
	{
		try
		{
			await OnlineClient.Post($"leagues/{Id}/invites", new InviteRequest(username));
			Notice?.Invoke($"Invitación enviada a {username}.");
			await RefreshDetail();
		}
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	public async Task Reopen(string abbr)
	{
		try { await OnlineClient.Post($"leagues/{Id}/slots/{abbr}/reopen", null); await Reload(); }
		catch (OnlineError e) { Notice?.Invoke(e.Message); }
	}

	internal static string Key(LeagueDetail d) =>
		string.Join("|", d.Members.Select(m => $"{m.Team}:{m.Ready}:{m.Online}:{string.Join(";", m.Issues)}"));
}
