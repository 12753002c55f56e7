using QualeNix.Models;

namespace QualeNix.History;

/// <summary>
/// Una inscripción del LIBRO DE TEMPORADA: un hito de una persona en un día concreto (temporada y jornada),
/// con el equipo implicado, el otro equipo si lo hay, el dorsal del evento (0 si no aplica), un detalle
/// y la fase de la temporada en que ocurrió.
/// </summary>
public sealed record PlayerEvent(int PlayerId, int Season, int Jornada, PlayerEventKind Kind, int TeamId, int OtherTeamId, int Num, string Detail, SeasonPhase Phase = SeasonPhase.Regular);
