// Stand-in: part of the plain stand-in for the ALNORA game server (README.md).
// REST: leagues (create, list, detail, preview by code, join), invites (list, accept, decline,
// invite a user), and per league: snapshot, today, commands, ready, advance, reopen a slot.
using System.Text.Json;
using QualeNix.Online;

namespace Alnora.Server;

public static class LeagueRoutes
{
    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("").RequireAuthorization();

        g.MapPost("leagues", (CreateLeagueRequest r, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me())
            ?? (ls.Create(h.User.Me(), r) is var c && c.Id is { } id ? Results.Ok(new { id }) : Http.Error(c.Error!)));

        g.MapGet("leagues", (Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me()) ?? Results.Ok(ls.List(h.User.Me())));

        // El detalle lo lee también quien ya no es miembro: así ve que el comisionado le reabrió la plaza.
        g.MapGet("leagues/{id:guid}", (Guid id, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me())
            ?? (ls.Find(id) is { } l ? Results.Ok(ls.Detail(l)) : Http.Error("Esa liga no existe.", 404)));

        g.MapGet("leagues/code/{code}", (string code, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me())
            ?? (ls.Preview(code) is { } p ? Results.Ok(p) : Http.Error("No hay ninguna liga con ese código.", 404)));

        g.MapPost("leagues/join", (JoinRequest r, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me()) ?? (ls.JoinByCode(h.User.Me(), r) is { } e ? Http.Error(e) : Results.Ok()));

        g.MapGet("invites", (Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me()) ?? Results.Ok(ls.Invites(h.User.Me())));

        g.MapPost("invites/{id:guid}/accept", (Guid id, AcceptInviteRequest r, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me())
            ?? (ls.Answer(h.User.Me(), id, true, r.Team) is { Error: { } e } ? Http.Error(e) : Results.Ok()));

        g.MapPost("invites/{id:guid}/decline", (Guid id, Leagues ls, Accounts a, HttpContext h) =>
            AccountRoutes.Unverified(a, h.User.Me())
            ?? (ls.Answer(h.User.Me(), id, false, null) is { Error: { } e } ? Http.Error(e) : Results.Ok()));

        g.MapPost("leagues/{id:guid}/invites", (Guid id, InviteRequest r, Leagues ls, Accounts a, HttpContext h) =>
            Member(id, ls, a, h, out var l) ?? (ls.Invite(h.User.Me(), l!, r.Username) is { } e ? Http.Error(e) : Results.Ok()));

        // La copia de la liga: la base SQLite en gzip, sin Content-Encoding (el cliente la descomprime).
        g.MapGet("leagues/{id:guid}/snapshot", (Guid id, Leagues ls, Accounts a, HttpContext h) =>
        {
            if (Member(id, ls, a, h, out var l) is { } no) return no;
            var (gz, version) = ls.Snapshot(l!, h.User.Me());
            h.Response.Headers["X-League-Version"] = version.ToString();
            return Results.File(gz, "application/octet-stream");
        });

        // Sin juego hoy, el cuerpo va vacío.
        g.MapGet("leagues/{id:guid}/today", (Guid id, Leagues ls, Accounts a, HttpContext h) =>
            Member(id, ls, a, h, out var l) ?? (ls.Today(l!, h.User.Me()) is { } t ? Results.Ok(t) : Results.Ok()));

        g.MapPost("leagues/{id:guid}/commands", async (Guid id, Leagues ls, Accounts a, HttpContext h) =>
        {
            if (Member(id, ls, a, h, out var l) is { } no) return no;
            CareerCommand? cmd;
            try { cmd = CareerCommand.FromJson(await new StreamReader(h.Request.Body).ReadToEndAsync()); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { cmd = null; }
            if (cmd is null) return Http.Error("Comando no válido.");
            var (res, ok) = ls.Command(l!, h.User.Me(), cmd);
            return ok ? Results.Ok(res) : Results.Json(res, statusCode: 422);
        });

        g.MapPost("leagues/{id:guid}/ready", (Guid id, ReadyRequest r, Leagues ls, Accounts a, HttpContext h) =>
        {
            if (Member(id, ls, a, h, out var l) is { } no) return no;
            ls.SetReady(l!, h.User.Me(), r.Ready);
            return Results.Ok();
        });

        g.MapPost("leagues/{id:guid}/advance", (Guid id, AdvanceRequest r, Leagues ls, Accounts a, HttpContext h) =>
        {
            if (Member(id, ls, a, h, out var l) is { } no) return no;
            var (res, error, status) = ls.Advance(l!, h.User.Me(), r.Step);
            return res is not null ? Results.Ok(res) : Http.Error(error!, status);
        });

        g.MapPost("leagues/{id:guid}/slots/{abbr}/reopen", (Guid id, string abbr, Leagues ls, Accounts a, HttpContext h) =>
            Member(id, ls, a, h, out var l) ?? (ls.Reopen(l!, h.User.Me(), abbr) is { } e ? Http.Error(e, 403) : Results.Ok()));
    }

    /// <summary>Verificado y miembro de la liga; si no, la respuesta que lo dice.</summary>
    private static IResult? Member(Guid id, Leagues ls, Accounts a, HttpContext h, out League? l)
    {
        l = null;
        if (AccountRoutes.Unverified(a, h.User.Me()) is { } no) return no;
        l = ls.Find(id);
        if (l is null) return Http.Error("Esa liga no existe.", 404);
        lock (l) if (!l.Members.ContainsKey(h.User.Me())) return Http.Error("No eres miembro de esta liga.", 403);
        return null;
    }
}
