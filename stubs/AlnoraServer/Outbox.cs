// Stand-in: part of the plain stand-in for the ALNORA game server (README.md).
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;

namespace Alnora.Server;

/// <summary>
/// Cola única de los mensajes del hub: se envían de uno en uno y en el orden en que se
/// pusieron, aunque los produzca el reloj de un juego en vivo bajo su candado.
/// </summary>
public sealed class Outbox(IHubContext<GameHub> hub, ILogger<Outbox> log) : BackgroundService
{
    private readonly Channel<Func<IHubClients, Task>> _q = Channel.CreateUnbounded<Func<IHubClients, Task>>(
        new UnboundedChannelOptions { SingleReader = true });

    public void User(Guid user, string method, params object?[] args)
        => _q.Writer.TryWrite(c => c.User(user.ToString()).SendCoreAsync(method, args));

    public void Users(IEnumerable<Guid> users, string method, params object?[] args)
    {
        foreach (var u in users.Distinct()) User(u, method, args);
    }

    public void Group(string group, string method, params object?[] args)
        => _q.Writer.TryWrite(c => c.Group(group).SendCoreAsync(method, args));

    public void Client(string connectionId, string method, params object?[] args)
        => _q.Writer.TryWrite(c => c.Client(connectionId).SendCoreAsync(method, args));

    public static string LeagueGroup(Guid league) => "league:" + league;
    public static string GameGroup(Guid game) => "game:" + game;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        await foreach (var send in _q.Reader.ReadAllAsync(stop))
        {
            try { await send(hub.Clients); }
            catch (Exception e) { log.LogWarning("hub: {Message}", e.Message); }
        }
    }
}
