// Stand-in: part of the plain stand-in for the ALNORA game server (README.md). Users, tokens,
// friends and presence live in memory; e-mail codes are written as files under data/mail.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using QualeNix.Generation;
using QualeNix.Online;

namespace Alnora.Server;

public sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; set; }
    public required string Username { get; set; }
    public byte[] Salt = [];
    public byte[] Hash = [];
    public bool Verified;
    public string? FavoriteTeam;
    public int QuickWins, QuickLosses;
    public string? Code;                 // verificación del correo
    public string? ResetCode;            // recuperar la contraseña
    public DateTime CodeUntil, ResetUntil;
    public readonly HashSet<Guid> Friends = [];
}

public sealed record FriendRequest(Guid Id, Guid From, Guid To);

public static class Tokens
{
    public const string Scheme = "Bearer";
    public static string New() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed class Accounts(Outbox outbox, IConfiguration cfg)
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, User> _users = [];
    private readonly Dictionary<string, (Guid User, Guid Family, DateTime Until)> _access = [];
    private readonly Dictionary<string, (Guid User, Guid Family, bool Used)> _refresh = [];
    private readonly List<FriendRequest> _requests = [];
    private readonly Dictionary<Guid, int> _connections = [];
    /// <summary>Quién está ahora en un juego o en una sala de amistoso.</summary>
    public Func<Guid, bool> Busy { get; set; } = _ => false;
    /// <summary>Las ligas del usuario (para LeaguesPlayed y la presencia).</summary>
    public Func<Guid, IEnumerable<Guid>> CoMembers { get; set; } = _ => [];
    public Func<Guid, int> LeagueCount { get; set; } = _ => 0;

    private TimeSpan AccessLife => TimeSpan.FromMinutes(cfg.GetValue("AccessMinutes", 15.0));

    public static readonly Regex UsernameRule = new("^[a-z0-9_]{3,20}$");
    static readonly Regex EmailRule = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public User? Get(Guid id) { lock (_gate) return _users.GetValueOrDefault(id); }
    public User? ByName(string username)
    {
        lock (_gate) return _users.Values.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    public string Name(Guid id) => Get(id)?.Username ?? "?";

    public User? UserOf(string accessToken)
    {
        lock (_gate)
            return _access.TryGetValue(accessToken, out var a) && a.Until > DateTime.UtcNow ? _users.GetValueOrDefault(a.User) : null;
    }

    // ---- cuentas ----------------------------------------------------------------

    public (AuthResponse? Auth, string? Error) Register(RegisterRequest r)
    {
        var email = (r.Email ?? "").Trim();
        var name = (r.Username ?? "").Trim();
        if (!EmailRule.IsMatch(email)) return (null, "Ese correo no parece válido.");
        if (!UsernameRule.IsMatch(name)) return (null, "El usuario lleva de 3 a 20 letras minúsculas, cifras o _.");
        if ((r.Password ?? "").Length < 8) return (null, "La contraseña necesita al menos 8 caracteres.");
        lock (_gate)
        {
            if (_users.Values.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                return (null, "Ya hay una cuenta con ese correo.");
            if (_users.Values.Any(u => u.Username.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return (null, "Ese usuario ya existe.");
            var u = new User { Email = email, Username = name };
            SetPassword(u, r.Password!);
            _users[u.Id] = u;
            SendCode(u);
            return (Issue(u, Guid.NewGuid()), null);
        }
    }

    public AuthResponse? Login(LoginRequest r)
    {
        var login = (r.Login ?? "").Trim();
        lock (_gate)
        {
            var u = _users.Values.FirstOrDefault(x => x.Email.Equals(login, StringComparison.OrdinalIgnoreCase)
                                                   || x.Username.Equals(login, StringComparison.OrdinalIgnoreCase));
            return u is not null && Check(u, r.Password ?? "") ? Issue(u, Guid.NewGuid()) : null;
        }
    }

    public (AuthResponse? Auth, string? Error) Verify(Guid id, string code)
    {
        lock (_gate)
        {
            var u = _users[id];
            if (u.Verified) return (Issue(u, Guid.NewGuid()), null);
            if (u.Code is null || u.CodeUntil < DateTime.UtcNow) return (null, "El código caducó: pide otro.");
            if (u.Code != (code ?? "").Trim()) return (null, "El código no es correcto.");
            u.Verified = true;
            u.Code = null;
            return (Issue(u, Guid.NewGuid()), null);
        }
    }

    public string? Resend(Guid id)
    {
        lock (_gate)
        {
            var u = _users[id];
            if (u.Verified) return "Tu correo ya está verificado.";
            SendCode(u);
            return null;
        }
    }

    public void Forgot(string email)
    {
        lock (_gate)
        {
            var u = _users.Values.FirstOrDefault(x => x.Email.Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (u is null) return;                       // no se dice si la cuenta existe
            u.ResetCode = SixDigits();
            u.ResetUntil = DateTime.UtcNow.AddMinutes(30);
            Mail(u.Email, "Recupera tu contraseña",
                $"Tu código para cambiar la contraseña de ALNORA es {u.ResetCode}. Caduca en 30 minutos.");
        }
    }

    public (AuthResponse? Auth, string? Error) Reset(ResetRequest r)
    {
        if ((r.NewPassword ?? "").Length < 8) return (null, "La contraseña necesita al menos 8 caracteres.");
        lock (_gate)
        {
            var u = _users.Values.FirstOrDefault(x => x.Email.Equals((r.Email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (u?.ResetCode is null || u.ResetUntil < DateTime.UtcNow || u.ResetCode != (r.Code ?? "").Trim())
                return (null, "El código no es correcto o caducó.");
            u.ResetCode = null;
            SetPassword(u, r.NewPassword!);
            // El código llegó a su correo: queda verificado. Las sesiones viejas se cierran.
            u.Verified = true;
            RevokeUser(u.Id);
            return (Issue(u, Guid.NewGuid()), null);
        }
    }

    /// <summary>Rota el refresh token; reusar uno ya rotado invalida toda su familia.</summary>
    public AuthResponse? Refresh(string token)
    {
        lock (_gate)
        {
            if (!_refresh.TryGetValue(token ?? "", out var r)) return null;
            if (r.Used) { RevokeFamily(r.Family); return null; }
            _refresh[token!] = r with { Used = true };
            return _users.TryGetValue(r.User, out var u) ? Issue(u, r.Family) : null;
        }
    }

    public void Logout(string token)
    {
        lock (_gate) if (_refresh.TryGetValue(token ?? "", out var r)) RevokeFamily(r.Family);
    }

    public void LogoutAll(Guid id) { lock (_gate) RevokeUser(id); }

    public MeResponse Me(Guid id)
    {
        var u = Get(id)!;
        return new MeResponse(u.Id, u.Username, u.Email, u.Verified, u.FavoriteTeam, u.QuickWins, u.QuickLosses, LeagueCount(id));
    }

    public string? SetFavorite(Guid id, string? team)
    {
        team = string.IsNullOrWhiteSpace(team) ? null : team.Trim().ToUpperInvariant();
        if (team is not null && LeagueData.Provinces.All(p => p.Abbr != team)) return "Ese equipo no existe.";
        lock (_gate) _users[id].FavoriteTeam = team;
        return null;
    }

    public void Record(Guid id, bool won)
    {
        lock (_gate) { var u = _users[id]; if (won) u.QuickWins++; else u.QuickLosses++; }
    }

    private AuthResponse Issue(User u, Guid family)
    {
        var access = Tokens.New();
        var refresh = Tokens.New();
        var until = DateTime.UtcNow + AccessLife;
        _access[access] = (u.Id, family, until);
        _refresh[refresh] = (u.Id, family, false);
        return new AuthResponse(u.Id, u.Username, access, refresh, until, u.Verified);
    }

    private void RevokeFamily(Guid family)
    {
        foreach (var k in _access.Where(kv => kv.Value.Family == family).Select(kv => kv.Key).ToList()) _access.Remove(k);
        foreach (var k in _refresh.Where(kv => kv.Value.Family == family).Select(kv => kv.Key).ToList()) _refresh.Remove(k);
    }

    private void RevokeUser(Guid id)
    {
        foreach (var k in _access.Where(kv => kv.Value.User == id).Select(kv => kv.Key).ToList()) _access.Remove(k);
        foreach (var k in _refresh.Where(kv => kv.Value.User == id).Select(kv => kv.Key).ToList()) _refresh.Remove(k);
    }

    private static void SetPassword(User u, string password)
    {
        u.Salt = RandomNumberGenerator.GetBytes(16);
        u.Hash = Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    private static bool Check(User u, string password)
        => CryptographicOperations.FixedTimeEquals(u.Hash, Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 100_000, HashAlgorithmName.SHA256, 32));

    private static string SixDigits() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    private void SendCode(User u)
    {
        u.Code = SixDigits();
        u.CodeUntil = DateTime.UtcNow.AddMinutes(15);
        Mail(u.Email, "Verifica tu correo",
            $"Hola, {u.Username}. Tu código de verificación de ALNORA es {u.Code}. Caduca en 15 minutos.");
    }

    /// <summary>El «correo»: un fichero <c>fecha-dirección.txt</c> en data/mail, que es donde lo
    /// lee la comprobación de cuentas del juego (--qa-mail).</summary>
    private static void Mail(string to, string subject, string body)
    {
        var file = Path.Combine(Data.Sub("mail"), $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{to}.txt");
        File.WriteAllText(file, $"Para: {to}\nAsunto: {subject}\n\n{body}\n");
    }

    // ---- amigos -------------------------------------------------------------------

    public FriendsResponse Friends(Guid me)
    {
        List<(User U, bool Online)> friends;
        FriendsResponse r;
        lock (_gate)
        {
            friends = _users[me].Friends.Select(f => (_users[f], OnlineCore(f))).OrderBy(f => f.Item1.Username).ToList();
            r = new FriendsResponse([],
                _requests.Where(x => x.To == me).Select(x => new FriendRequestDto(x.Id, x.From, _users[x.From].Username)).ToList(),
                _requests.Where(x => x.From == me).Select(x => new FriendRequestDto(x.Id, x.To, _users[x.To].Username)).ToList());
        }
        // Busy lo saben los juegos y las salas: se pregunta fuera del candado de las cuentas.
        r.Friends.AddRange(friends.Select(f => new FriendDto(f.U.Id, f.U.Username, f.Online, f.U.FavoriteTeam, Busy(f.U.Id))));
        return r;
    }

    public string? RequestFriend(Guid me, string username)
    {
        lock (_gate)
        {
            var other = _users.Values.FirstOrDefault(u => u.Username.Equals((username ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (other is null) return "No hay ningún usuario con ese nombre.";
            if (other.Id == me) return "No puedes agregarte a ti mismo.";
            if (_users[me].Friends.Contains(other.Id)) return "Ya sois amigos.";
            if (_requests.Any(r => r.From == me && r.To == other.Id)) return "Ya le enviaste una solicitud.";
            // Si el otro ya me la había pedido, pedirla es aceptarla.
            if (_requests.FirstOrDefault(r => r.From == other.Id && r.To == me) is { } back) return AcceptCore(me, back);
            _requests.Add(new FriendRequest(Guid.NewGuid(), me, other.Id));
            outbox.Users([me, other.Id], "FriendsChanged");
            return null;
        }
    }

    public string? AcceptFriend(Guid me, Guid requestId)
    {
        lock (_gate)
        {
            var r = _requests.FirstOrDefault(x => x.Id == requestId && x.To == me);
            return r is null ? "Esa solicitud ya no existe." : AcceptCore(me, r);
        }
    }

    private string? AcceptCore(Guid me, FriendRequest r)
    {
        _requests.Remove(r);
        _users[r.From].Friends.Add(r.To);
        _users[r.To].Friends.Add(r.From);
        outbox.Users([r.From, r.To], "FriendsChanged");
        return null;
    }

    /// <summary>Un solo verbo: rechaza la solicitud recibida, retira la enviada o deja la amistad.</summary>
    public string? RemoveFriend(Guid me, Guid other)
    {
        lock (_gate)
        {
            var n = _requests.RemoveAll(r => r.From == me && r.To == other || r.From == other && r.To == me);
            var was = _users[me].Friends.Remove(other);
            if (_users.TryGetValue(other, out var o)) o.Friends.Remove(me);
            if (n == 0 && !was) return "No hay nada que quitar con ese usuario.";
            outbox.Users([me, other], "FriendsChanged");
            return null;
        }
    }

    public bool AreFriends(Guid a, Guid b) { lock (_gate) return _users.TryGetValue(a, out var u) && u.Friends.Contains(b); }

    // ---- presencia ------------------------------------------------------------------

    public bool Online(Guid id) { lock (_gate) return OnlineCore(id); }
    private bool OnlineCore(Guid id) => _connections.GetValueOrDefault(id) > 0;

    /// <summary>Cuenta las conexiones del hub; al entrar la primera o salir la última se avisa a
    /// amigos y compañeros de liga.</summary>
    public void Connected(Guid id, bool up)
    {
        bool changed;
        List<Guid> tell;
        lock (_gate)
        {
            var n = _connections.GetValueOrDefault(id) + (up ? 1 : -1);
            changed = up ? n == 1 : n == 0;
            if (n <= 0) _connections.Remove(id); else _connections[id] = n;
            tell = _users.TryGetValue(id, out var u) ? [.. u.Friends] : [];
        }
        if (!changed) return;
        tell.AddRange(CoMembers(id));
        tell.Remove(id);
        outbox.Users(tell, "PresenceChanged", id, up);
    }
}
