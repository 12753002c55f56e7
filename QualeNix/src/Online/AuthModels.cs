using System.Text.Json;
using System.Text.Json.Serialization;

namespace QualeNix.Online;

/// <summary>Cuerpo de POST /api/v1/auth/register (contrato de Client/API.md §Auth).</summary>
public sealed record RegisterRequest(string Email, string Username, string Password);

/// <summary>Cuerpo de POST /api/v1/auth/login: <c>login</c> es email o usuario, case-insensitive.</summary>
public sealed record LoginRequest(string Login, string Password);

/// <summary>Cuerpo de POST /api/v1/auth/refresh.</summary>
public sealed record RefreshRequest(string RefreshToken);

/// <summary>
/// Respuesta de register/login/refresh. El refresh token se rota en cada uso: el
/// cliente debe sustituir SIEMPRE por el recibido, y reutilizar uno ya rotado
/// invalida toda la familia en el servidor (reuse detection).
/// </summary>
public sealed record AuthResponse(
    Guid UserId,
    string Username,
    string AccessToken,
    string RefreshToken,
    DateTime AccessExpiresAt,
    // Verificado por email (Client/API.md). Tolerante para no romper la
    // deserialización con respuestas antiguas.
    bool EmailVerified = false);
