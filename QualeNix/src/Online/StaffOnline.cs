/*
 * Turns one team's view of the staff system into transport records for an online client, and
 * removes other teams' pending offers from a shared database file. Step takes a snapshot from
 * StaffSystem.Step and maps its members and goals through the Dto overloads. It keeps only the
 * offers made by the viewing team and labels each with StaffSystem's opinion word. Team ids become
 * abbreviations through the career's league.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;
using System.Collections.Generic;
using System.Linq;

namespace QualeNix.Online;

public sealed record StaffStepDto(
    string Team,
    bool Open,
    int Points,
    List<StaffMemberDto> Staff,
    List<StaffGoalDto> Goals,
    List<StaffGoalDto> LastGoals,
    List<StaffMemberDto> Market,
    List<StaffOfferDto> Offers);

public sealed record StaffOpinionDto(
    bool Ok,
    string Error,
    TradeInterest Band,
    string Word);

/// <summary>Cuerpo técnico (DECISIONS §52e).</summary>
public static class StaffOnline
{
    /// <summary>
    /// A null team, team id 0, or an id not among the league's teams all give null.
    /// </summary>
    static string? Abbr(Career c, int? team) =>
        team is int t && t != 0 ? c.League.Teams.FirstOrDefault(x => x.Id == t)?.Abbr : null;

    public static StaffMemberDto Dto(Career c, StaffMember m) => new(
        m.Id, m.FullName, m.Face, m.Role, m.Perk, m.Personality, m.HomeProvince,
        Abbr(c, m.TeamId), m.ContractSeasons, m.Expiring, m.IsMaestro,
        Abbr(c, m.MaestroWithTeamId), Abbr(c, m.LeftTeamId),
        m.Path.ToList(), m.Tier);

    public static StaffGoalDto Dto(SeasonGoal g) => new(
        g.Season, g.Kind, g.Title, g.MetText, g.BeatText, g.Target, g.Beat, g.Result,
        g.Reached, g.Points);

    public static StaffStepDto Step(Career c, int teamId)
    {
        var s = StaffSystem.Step(c, teamId);
        return new StaffStepDto(
            c.League.Team(teamId).Abbr, s.Open, s.Points,
            s.Staff.Select(m => Dto(c, m)).ToList(),
            s.Goals.Select(Dto).ToList(),
            s.LastGoals.Select(Dto).ToList(),
            s.Market.Select(m => Dto(c, m)).ToList(),
            s.Offers.Where(o => o.TeamId == teamId).Select(o =>
            {
                var r = StaffSystem.Opinion(c, teamId, o.StaffId, o.Years);
                // If the opinion fails, a dash is shown instead of its word.
                return new StaffOfferDto(o.StaffId, o.Years, r.Ok ? r.Word : "—");
            }).ToList());
    }

    public static StaffOpinionDto Opinion(Career c, int teamId, int staffId, int years, bool extend)
    {
        var r = extend
            ? StaffSystem.ExtendOpinion(c, teamId, staffId, years)
            : StaffSystem.Opinion(c, teamId, staffId, years);
        // Band is passed through even when Ok is false; the word is replaced by a dash in that
        // case.
        return new StaffOpinionDto(r.Ok, r.Error, r.Band, r.Ok ? r.Word : "—");
    }

    /// <summary>No filtrar ofertas de otros equipos (base de datos pública del juego).</summary>
    public static void ScrubOffers(string dbPath, int viewerTeamId)
    {
        // Pooling is off, so disposing the connection also releases the file.
        using var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Every row except the viewer's has its Offers array set to an empty JSON array.
        cmd.CommandText = "UPDATE staff_gm SET json = json_set(json, '$.Offers', json('[]')) WHERE team_id <> $t";
        cmd.Parameters.AddWithValue("$t", viewerTeamId);
        // A SqliteException, such as a missing table, is swallowed, so the call does nothing.
        try { cmd.ExecuteNonQuery(); } catch (SqliteException) { /* tabla aún sin migrar */ }
    }
}
