/*
 * Immutable records that carry request and response bodies for the online service: account
 * verification, password reset, profile updates and friendly challenges between two users; they
 * hold data only, with value equality from the record type.
 */
using System;
using System.Collections.Generic;

namespace QualeNix.Online;

// ---------- Auth ----------
/// <summary>Respuesta con el fixture pre-generado.</summary>
public sealed record AdvanceResponse(int Version, string Phase, int Jornada, int Games,
    Dictionary<string, List<string>> Fixed);

public sealed record VerifyRequest(string Code);
public sealed record ForgotRequest(string Email);
public sealed record ResetRequest(string Email, string Code, string NewPassword);

/// <summary>Body de actualización del perfil. <c>FavoriteTeam</c> futbol.</summary>
public sealed record UpdateMeRequest(string FavoriteTeam);

// ---------- Friendly challenges ----------
public sealed record FriendlyChallengeDto(
    Guid Id, Guid FromUserId, string From, Guid ToUserId, string To, double Seconds,
    bool Rematch = false, string Park = null, string Hour = null, string FromTeam = null, string ToTeam = null);
/// <summary>
/// Pairs an Error string with the challenge; nothing in the record forces exactly one of them to be
/// set.
/// </summary>
public sealed record FriendlyChallengeResponse(string Error, FriendlyChallengeDto Challenge);
