using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game.Duel;

namespace Alnora.Game.Screens;

/// <summary>
/// Configuración de un duelo: la liga, el estadio, la hora del partido, si es de práctica,
/// a quién avisar con el partido al terminar y el evento asociado.
/// </summary>
public sealed record DuelSetup(
    League? League = null,
    Team? Park = null,
    Hour Hour = Hour.Dia,
    bool Practice = false,
    System.Action<LiveGame>? OnFinish = null,
    string? Event = null);
