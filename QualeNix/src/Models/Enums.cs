namespace QualeNix.Models;

// Los enums de la liga. Se guardan como int (JSON de Player/Team/CareerState y columnas de la
// partida), así que el orden de cada uno es parte del formato de guardado: no se reordena.

/// <summary>Las dos zonas de la liga: standings, playoffs y los bandos del Juego de Estrellas.</summary>
public enum Zone { Occidental, Oriental }

/// <summary>Mano con que batea o lanza; S = ambidiestro al bate.</summary>
public enum Hand { R, L, S }

/// <summary>Dónde está el jugador. Active = roster de 25, Cantera = reserva Sub-23.</summary>
public enum PlayerStatus { Active, Cantera, FreeAgent, DraftPool, Retired }

/// <summary>El carácter del jugador (y del staff): moral, química, desarrollo y temple.</summary>
public enum Personality { Profesional, Lider, Guerrero, Estrella, Bonchero }

/// <summary>Región preferida del jugador: juega más a gusto si su equipo está en ella.</summary>
public enum Region { Occidente, Centro, Oriente }

/// <summary>Rol preferido de un lanzador.</summary>
public enum PitcherRole { Starter, Reliever }

/// <summary>Promesa de rol en el contrato. Ninguna = sin promesa.</summary>
public enum Promise { Ninguna, Titular, Rotacion }

/// <summary>La fase de la carrera.</summary>
public enum SeasonPhase { Preseason, Regular, Playoffs, Draft, Offseason }
