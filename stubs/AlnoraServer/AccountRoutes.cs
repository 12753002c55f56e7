// Stand-in: part of the plain stand-in for the ALNORA game server (README.md).
// REST: auth/register, auth/login, auth/verify, auth/verify/resend, auth/forgot, auth/reset,
// auth/refresh, auth/logout, auth/logout-all, GET/PATCH me, friends.
using QualeNix.Online;

namespace Alnora.Server;

public static class AccountRoutes
{
    /// <summary>Lo que pide un correo verificado: un 403 con verify=true.</summary>
    public static IResult? Unverified(Accounts a, Guid me)
        => a.Get(me) is { Verified: true } ? null
           : Results.Json(new { error = "Verifica tu correo para usar el modo en línea.", verify = true }, statusCode: 403);

    public static void Map(WebApplication app)
    {
        app.MapPost("auth/register", (RegisterRequest r, Accounts a)
            => a.Register(r) is var v && v.Auth is { } ok ? Results.Ok(ok) : Http.Error(v.Error!));
        app.MapPost("auth/login", (LoginRequest r, Accounts a)
            => a.Login(r) is { } ok ? Results.Ok(ok) : Http.Error("Usuario o contraseña incorrectos.", 401));
        app.MapPost("auth/verify", (VerifyRequest r, Accounts a, HttpContext h)
            => a.Verify(h.User.Me(), r.Code) is var v && v.Auth is { } ok ? Results.Ok(ok) : Http.Error(v.Error!))
            .RequireAuthorization();
        app.MapPost("auth/verify/resend", (Accounts a, HttpContext h)
            => a.Resend(h.User.Me()) is { } e ? Http.Error(e) : Results.Ok())
            .RequireAuthorization();
        app.MapPost("auth/forgot", (ForgotRequest r, Accounts a) => { a.Forgot(r.Email); return Results.Ok(); });
        app.MapPost("auth/reset", (ResetRequest r, Accounts a)
            => a.Reset(r) is var v && v.Auth is { } ok ? Results.Ok(ok) : Http.Error(v.Error!));
        app.MapPost("auth/refresh", (RefreshRequest r, Accounts a)
            => a.Refresh(r.RefreshToken) is { } ok ? Results.Ok(ok) : Http.Error("Inicia sesión otra vez.", 401));
        app.MapPost("auth/logout", (RefreshRequest r, Accounts a) => { a.Logout(r.RefreshToken); return Results.Ok(); });
        app.MapPost("auth/logout-all", (Accounts a, HttpContext h) => { a.LogoutAll(h.User.Me()); return Results.Ok(); })
            .RequireAuthorization();

        app.MapGet("me", (Accounts a, HttpContext h) => Results.Ok(a.Me(h.User.Me()))).RequireAuthorization();
        app.MapPatch("me", (UpdateMeRequest r, Accounts a, HttpContext h)
            => a.SetFavorite(h.User.Me(), r.FavoriteTeam) is { } e ? Http.Error(e) : Results.Ok(a.Me(h.User.Me())))
            .RequireAuthorization();

        app.MapGet("friends", (Accounts a, HttpContext h)
            => Unverified(a, h.User.Me()) ?? Results.Ok(a.Friends(h.User.Me())))
            .RequireAuthorization();
        app.MapPost("friends/requests", (FriendRequestBody r, Accounts a, HttpContext h)
            => Unverified(a, h.User.Me()) ?? (a.RequestFriend(h.User.Me(), r.Username) is { } e ? Http.Error(e) : Results.Ok()))
            .RequireAuthorization();
        app.MapPost("friends/requests/{id:guid}/accept", (Guid id, Accounts a, HttpContext h)
            => Unverified(a, h.User.Me()) ?? (a.AcceptFriend(h.User.Me(), id) is { } e ? Http.Error(e, 404) : Results.Ok()))
            .RequireAuthorization();
        app.MapDelete("friends/{userId:guid}", (Guid userId, Accounts a, HttpContext h)
            => Unverified(a, h.User.Me()) ?? (a.RemoveFriend(h.User.Me(), userId) is { } e ? Http.Error(e, 404) : Results.Ok()))
            .RequireAuthorization();
    }
}
