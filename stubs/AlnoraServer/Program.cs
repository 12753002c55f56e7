// Stand-in: the plain stand-in for the ALNORA game server (README.md). Not the product's server:
// it keeps users, friends and leagues in memory and does the league's work through QualeNix.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Alnora.Server;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using QualeNix.Online;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// El cliente espera el servidor en http://localhost:5000 salvo que se le diga otra cosa.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5000");

builder.Services.AddAuthentication(Tokens.Scheme)
    .AddScheme<AuthenticationSchemeOptions, TokenAuth>(Tokens.Scheme, null);
builder.Services.AddAuthorization();
// Los mensajes del hub usan las mismas opciones JSON que el motor (Web + campos).
builder.Services.AddSignalR(o => o.EnableDetailedErrors = false)
    .AddJsonProtocol(o => o.PayloadSerializerOptions = new(LiveJson.Options));
builder.Services.AddSingleton<Outbox>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<Outbox>());
builder.Services.AddSingleton<Accounts>();
builder.Services.AddSingleton<Leagues>();
builder.Services.AddSingleton<LiveGames>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LiveGames>());
builder.Services.AddSingleton<Friendlies>();

var app = builder.Build();
// Las ligas y los amistosos se enganchan a las cuentas al crearse: que existan desde el arranque.
app.Services.GetRequiredService<Leagues>();
app.Services.GetRequiredService<Friendlies>();
app.UseAuthentication();
app.UseAuthorization();

AccountRoutes.Map(app);
LeagueRoutes.Map(app);
Updates.Map(app);
app.MapHub<GameHub>("/hub");

app.Logger.LogInformation("Servidor de ALNORA (stand-in): datos en {Dir}", Path.GetFullPath(Data.Dir));
app.Run();

namespace Alnora.Server
{
    /// <summary>Carpetas del servidor: el correo (códigos) y las ligas (SQLite).</summary>
    public static class Data
    {
        public static string Dir => Path.Combine(Directory.GetCurrentDirectory(), "data");
        public static string Sub(string name) { var d = Path.Combine(Dir, name); Directory.CreateDirectory(d); return d; }
    }

    /// <summary>El token de acceso en la cabecera Authorization o, para el hub por WebSocket,
    /// en la consulta access_token.</summary>
    public sealed class TokenAuth(IOptionsMonitor<AuthenticationSchemeOptions> o, ILoggerFactory l, UrlEncoder e, Accounts accounts)
        : AuthenticationHandler<AuthenticationSchemeOptions>(o, l, e)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string? token = null;
            var h = Request.Headers.Authorization.ToString();
            if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = h[7..].Trim();
            else if (Request.Query.TryGetValue("access_token", out var q)) token = q.ToString();
            if (string.IsNullOrEmpty(token)) return Task.FromResult(AuthenticateResult.NoResult());
            if (accounts.UserOf(token) is not { } u) return Task.FromResult(AuthenticateResult.Fail("token"));
            var id = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, u.Id.ToString()), new Claim(ClaimTypes.Name, u.Username)], Tokens.Scheme);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(id), Tokens.Scheme)));
        }
    }

    public static class Http
    {
        public static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
        public static Guid Me(this ClaimsPrincipal p) => Guid.Parse(p.FindFirstValue(ClaimTypes.NameIdentifier)!);
    }
}
