using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;

namespace QualeNix.Tests.Season;

/// <summary>
/// Una carrera guardada en disco llevada por dos temporadas completas, una sola vez para todas las
/// pruebas de la clase: la primera día a día como la juega la pantalla (una jornada, la tanda hasta
/// el Juego de Estrellas, su simulación y el resto), la segunda como el bucle de
/// <c>Main.RunHeadless</c> (<c>--sim-seasons</c>). Lo que cada prueba mira se anota al pasar.
/// </summary>
public sealed class SeasonFixture : IDisposable
{
    public const int Year = 2024;
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"alnora-season-{Guid.NewGuid():N}.db");
    public Career C { get; }
    public int FirstSeason { get; }

    // Temporada 1, día a día.
    public int DayOneResults, JornadaAfterDayOne;
    public RunStop AllStarStop;
    public int JornadaAtAllStar;
    public AllStarState AllStar = null!;
    public AllStarResult AllStarResult = null!;
    public SeasonPhase PhaseAfterRegular;
    public List<StandingRow> RegularStandings = null!;
    public int RegularGames;
    public AwardRaceState Races = null!;
    public SeasonPhase PhaseAfterPlayoffs;
    public List<PlayoffSeries> Series = null!;
    public int Champion;
    public SeasonSummary Summary = null!;

    // Receso, Salón y draft.
    public int Candidate;
    public SeasonPhase PhaseAfterOffseason;
    public int DraftPicks;
    public SeasonPhase PhaseAfterDraft;
    public int Sub23AfterTrim;

    // Temporada 2 (el bucle de --sim-seasons).
    public int ScheduleOfSecond;
    public SeasonPhase PhaseAtSecondStart;
    public List<int?> Champions = new();

    public SeasonFixture()
    {
        C = Career.New("prueba", "IND", Year, 2026UL);
        C.Store = SqliteCareerStore.Open(Path);
        C.Store.Save(C);
        FirstSeason = C.State.SeasonNumber;

        C.StartSeason();
        DayOneResults = C.SimJornada().Count;
        JornadaAfterDayOne = C.State.Jornada;
        var run = new JornadaRun(C, 90) { SimAll = true };
        AllStarStop = run.Work(false);
        JornadaAtAllStar = C.State.Jornada;
        AllStar = C.CurrentAllStar!;
        AllStarResult = C.SimAllStar();
        C.SimToPhaseEnd();
        PhaseAfterRegular = C.State.Phase;
        RegularStandings = C.AllStandings();
        RegularGames = C.State.Schedule.Count(g => g.Phase == GamePhase.Regular && g.Played);
        Races = C.State.Races!;
        C.SimToPhaseEnd();
        PhaseAfterPlayoffs = C.State.Phase;
        Series = C.State.Series.ToList();
        Champion = C.State.ChampionId!.Value;
        Champions.Add(C.State.ChampionId);
        Summary = C.LastSummary;

        // Un veterano que se retiró hace cinco recesos: su boleta toca en este.
        var veteran = C.League.Player(Summary.Awards.First(a => a.Name == AwardNames.Mvp).PlayerId);
        Candidate = veteran.Id;
        veteran.Status = PlayerStatus.Retired;
        veteran.RetiredSeason = FirstSeason;
        veteran.HofBallot = FirstSeason + 1;

        C.ProcessOffseason();
        PhaseAfterOffseason = C.State.Phase;
        DraftPicks = C.DraftSimRest().Count;
        C.FinishDraft();
        PhaseAfterDraft = C.State.Phase;
        C.TrimSub23(C.State.UserTeamId);
        Sub23AfterTrim = C.Sub23ExcessOf(C.State.UserTeamId);

        // Lo mismo que hace Main.RunHeadless en cada vuelta.
        C.StartSeason();
        PhaseAtSecondStart = C.State.Phase;
        ScheduleOfSecond = C.State.Schedule.Count;
        C.SimToPhaseEnd();
        C.SimToPhaseEnd();
        Champions.Add(C.State.ChampionId);
        C.ProcessOffseason();
        C.DraftSimRest();
        C.FinishDraft();
        C.TrimSub23(C.State.UserTeamId);
    }

    public SqliteCareerStore Store => (SqliteCareerStore)C.Store;

    public void Dispose()
    {
        C.Store.Dispose();
        foreach (var f in new[] { Path, Path + "-wal", Path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }
}
