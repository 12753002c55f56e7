// Stand-in: part of the plain stand-in for the ALNORA game server (README.md).
//
// ===================================================================================================
// The SignalR hub, mapped at "/hub" ({ServerUrl}/hub). Authorized with the session's access token
// (AccessTokenProvider = the AuthResponse's AccessToken: header on negotiate, access_token query on
// WebSockets); only verified accounts stay connected. JSON payloads on both sides use
// QualeNix.Online.LiveJson.Options (Web defaults + IncludeFields):
//     .AddJsonProtocol(o => o.PayloadSerializerOptions = new(LiveJson.Options))
// (on the client, AddJsonProtocol comes with `using Microsoft.Extensions.DependencyInjection;`).
//
// Client → server (methods; a "string" result is null when it went well, else the refusal shown):
//   JoinLeague(Guid league) → bool                 LeaveLeague(Guid league)
//   PlayToday(Guid league) → PlayTodayResult        CancelGameInvite(Guid invite) → string
//   RespondGameInvite(Guid invite, bool) → string
//   OpenLiveDraft(Guid league) → string             DraftPick(Guid league, int playerId) → string
//   JoinGame(Guid liveGame) → NetGameInfo (null: the game is no longer running)
//   LeaveGame(Guid) → string   Pick(Guid, NetPick) → string   Swing(Guid, NetSwing) → string
//   PlayCommand(Guid, NetPlayCmd) → string   SkipPlay(Guid) → string   Request(Guid, string kind) → string
//   RespondRequest(Guid, bool) → string   Resume(Guid) → string   Alive(Guid) → string
//   ChallengeFriend(Guid user) → FriendlyChallengeResponse   Rematch(Guid liveGame) → FriendlyChallengeResponse
//   RespondChallenge(Guid challenge, bool) → string   RespondRematch(Guid challenge, bool) → string
//   CancelChallenge() → string   LobbySet(string? park, string? hour, string? side) → string
//   LobbyPickTeam(string team) → string   LobbyReady(bool) → string   LobbyLeave() → string
//
// Server → client (messages and their arguments):
//   ReadyChanged(Guid league, int teamId, bool ready)       Advanced(Guid league, int version, string phase, int jornada)
//   CommandApplied(Guid league, int version, int teamId)    MembersChanged(Guid league, int version)
//   PresenceChanged(Guid user, bool online)                 InvitesChanged()        FriendsChanged()
//   GameInvite(GameInviteDto)                               GameInviteResult(GameInviteResult)
//   LiveGames(Guid league, List<LiveGameDto>)               LiveEnded(Guid league, int version, int gameId)
//   DraftClock(Guid league, DraftClockDto)   DraftPick(Guid league, DraftPickDto)
//   DraftDone(Guid league, int version)      DraftClosed(Guid league)
//   ChallengeArrived(FriendlyChallengeDto)   ChallengeResult(FriendlyChallengeResult)
//   LobbyState(FriendlyLobbyDto)             LobbyClosed(FriendlyLobbyClosed)
//   FriendlyStart(FriendlyStartDto)          FriendlyEnded(FriendlyEndedDto)   (QualeNix.Online.FriendlyDtos)
//     FriendlyStartDto JSON: gameId (the live game for JoinGame), lobbyId, seed (ulong), year, rosterHash,
//       park, hour, homeId, awayId, home, away, homeUserId, awayUserId, homeDirector, awayDirector
//     FriendlyEndedDto JSON: gameId, awayRuns, homeRuns
//   LivePa(Guid game, NetPa)    LiveLocked(Guid game, int seq)    LivePitch(Guid game, NetPitch)
//   LiveResult(Guid game, NetResult)   LivePlayStart(Guid game, NetPlayStart)   LiveFrames(Guid game, NetFrames)
//   LiveStatus(Guid game, NetStatus)   LiveDeclined(Guid game, string kind)
// ===================================================================================================
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using QualeNix.Online;

namespace Alnora.Server;

[Authorize]
public sealed class GameHub(Accounts accounts, Leagues leagues, LiveGames live, Friendlies friendlies) : Hub
{
    private Guid Me => Context.User!.Me();

    public override async Task OnConnectedAsync()
    {
        // Sin el correo verificado no hay hub.
        if (accounts.Get(Me) is not { Verified: true }) { Context.Abort(); return; }
        accounts.Connected(Me, true);
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (accounts.Get(Me) is { Verified: true })
        {
            live.Disconnected(Context.ConnectionId);
            accounts.Connected(Me, false);
            if (!accounts.Online(Me)) friendlies.Gone(Me);
        }
        await base.OnDisconnectedAsync(exception);
    }

    // ---- liga ----

    public async Task<bool> JoinLeague(Guid leagueId)
    {
        if (leagues.Find(leagueId) is not { } l) return false;
        lock (l) if (!l.Members.ContainsKey(Me)) return false;
        await Groups.AddToGroupAsync(Context.ConnectionId, Outbox.LeagueGroup(leagueId));
        live.Watch(leagueId, Context.ConnectionId, Me);
        return true;
    }

    public async Task LeaveLeague(Guid leagueId)
    {
        live.Unwatch(leagueId, Context.ConnectionId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, Outbox.LeagueGroup(leagueId));
    }

    public PlayTodayResult PlayToday(Guid leagueId) => leagues.PlayToday(Me, leagueId);
    public string? CancelGameInvite(Guid inviteId) => leagues.CancelGameInvite(Me, inviteId);
    public string? RespondGameInvite(Guid inviteId, bool accept) => leagues.RespondGameInvite(Me, inviteId, accept);
    public string? OpenLiveDraft(Guid leagueId) => leagues.OpenLiveDraft(Me, leagueId);
    public string? DraftPick(Guid leagueId, int playerId) => leagues.DraftPick(Me, leagueId, playerId);

    // ---- juego en vivo ----

    public async Task<NetGameInfo?> JoinGame(Guid gameId)
    {
        // En el grupo antes de arrancar: el primer turno sale al grupo.
        await Groups.AddToGroupAsync(Context.ConnectionId, Outbox.GameGroup(gameId));
        var info = live.Join(gameId, Me, Context.ConnectionId);
        if (info is null) await Groups.RemoveFromGroupAsync(Context.ConnectionId, Outbox.GameGroup(gameId));
        return info;
    }

    public async Task<string?> LeaveGame(Guid gameId)
    {
        live.Leave(gameId, Context.ConnectionId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, Outbox.GameGroup(gameId));
        return null;
    }

    public string? Pick(Guid gameId, NetPick p) => live.Act(gameId, Me, (g, t) => g.Pick(t, p));
    public string? Swing(Guid gameId, NetSwing s) => live.Act(gameId, Me, (g, t) => g.Swing(t, s));
    public string? PlayCommand(Guid gameId, NetPlayCmd c) => live.Act(gameId, Me, (g, t) => g.PlayCommand(t, c));
    public string? SkipPlay(Guid gameId) => live.Act(gameId, Me, (g, t) => g.SkipPlay(t));
    public string? Request(Guid gameId, string kind) => live.Act(gameId, Me, (g, t) => g.Request(t, kind));
    public string? RespondRequest(Guid gameId, bool accept) => live.Act(gameId, Me, (g, t) => g.Respond(t, accept));
    public string? Resume(Guid gameId) => live.Act(gameId, Me, (g, t) => g.Resume(t));
    public string? Alive(Guid gameId) => live.Act(gameId, Me, (g, t) => g.Alive(t));

    // ---- amistosos ----

    public FriendlyChallengeResponse ChallengeFriend(Guid userId) => friendlies.ChallengeFriend(Me, userId);
    public FriendlyChallengeResponse Rematch(Guid gameId) => friendlies.Rematch(Me, gameId);
    public string? RespondChallenge(Guid challengeId, bool accept) => friendlies.Respond(Me, challengeId, accept);
    public string? RespondRematch(Guid challengeId, bool accept) => friendlies.Respond(Me, challengeId, accept);
    public string? CancelChallenge() => friendlies.Cancel(Me);
    public string? LobbySet(string? park, string? hour, string? side) => friendlies.Set(Me, park, hour, side);
    public string? LobbyPickTeam(string team) => friendlies.PickTeam(Me, team);
    public string? LobbyReady(bool ready) => friendlies.Ready(Me, ready);
    public string? LobbyLeave() => friendlies.Leave(Me);
}
