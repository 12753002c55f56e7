using System.Text.Json;
using System.Text.Json.Serialization;

namespace QualeNix.Online;

// ---------------------------------------------------------------------------
//  Mensajes entre cliente y servidor
// ---------------------------------------------------------------------------

// Fase de draft: reloj y último pick
public sealed record DraftClockDto(int Number, int TeamId, string Team, double Seconds, bool Human,
    string? Director);
public sealed record DraftPickDto(int Number, int TeamId, int PlayerId, bool Auto, int Version);

// Resultado de aceptar una invitación: id de la partida, si la hay, o motivo del rechazo
public sealed record GameInviteResult(Guid InviteId, bool Accepted, Guid? GameId, string? Reason);

// Partida de hoy para el modo rápido
public sealed record TodayGameDto(int GameId, int Jornada, string Home, string Away, string Rival,
    bool RivalHuman, string? RivalDirector, bool RivalOnline, Guid? LiveId, bool Played);

// Resultado del "play" rápido: error, partida o invitación
public sealed record PlayTodayResult(string? Error, NetGameInfo? Game, GameInviteDto? Invite);

// Copia profunda de un objeto mediante un viaje de ida y vuelta por JSON
public static class LiveJson
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. IncludeFields lets
    /// public fields be copied along with properties. Never keeps null and default values in the
    /// output instead of dropping them.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Copies only what the serializer can write and read back, so members it cannot handle are
    /// lost or fail. A null input serializes to "null" and comes back null despite the non-null
    /// annotation.
    /// </summary>
    public static T Clone<T>(T x)
        => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(x, Options), Options)!;
}
