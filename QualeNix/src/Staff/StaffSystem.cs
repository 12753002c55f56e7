namespace QualeNix.Staff;

using QualeNix.Awards;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;

/// <summary>
/// Staff de cada directiva: contratos, ofertas y despidos del receso, metas
/// de la temporada y el árbol que se compra con sus puntos.
/// </summary>
public static class StaffSystem
{
    /// <summary>Contrato: 1 a 3 temporadas. No hay duración por defecto — el
    /// que llama la dice siempre.</summary>
    public const int MinYears = 1;
    public const int MaxYears = 3;
    /// <summary>Ofertas vivas por puesto.</summary>
    public const int MaxOffersPerRole = 3;

    // ---------- el interés ----------
    public const double FitBase = 0.86;
    /// <summary>Encaje con la plantilla: cuánto más abunda su personalidad en
    /// el equipo que en la liga.</summary>
    public const double FitPersonality = 1.2;
    public const double FitPersonalityCap = 0.12;
    public const double FitProvince = 0.12;
    public const double FitZone = 0.05;
    public const double FitAway = -0.04;
    public const double FitPerYear = 0.025;
    public const double FitNoise = 0.16;
    // la renovación: el que terminó bien la temporada quiere quedarse
    public const double FitStay = 0.04;
    public const double FitPerGoal = 0.05;
    public const double FitPerPaidTier = 0.01;
    public const double FitPaidCap = 0.08;

    /// <summary>Edad media de la plantilla hasta la que la IA invierte en el
    /// lado de coach del árbol.</summary>
    public const double AiLeftAge = 26;
    const double ChemBuena = 60;
    public const int PotentialBump = 2;
    public const int BumpMaxPotential = 76;

    static readonly StaffRole[] Roles = [StaffRole.Director, StaffRole.CoachPitcheo, StaffRole.CoachBateo, StaffRole.Scout];

    /// <summary>
    /// This mixes any number of parts into one 64-bit value. The same parts in the same order
    /// always give the same result. It never returns 0; a zero result is mapped to 1.
    /// </summary>
    public static ulong Mix(params ulong[] parts)
    {
        ulong z = 0x9E3779B97F4A7C15UL;
        foreach (var p in parts)
        {
            z ^= p + 0x9E3779B97F4A7C15UL + (z << 6) + (z >> 2);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z = z ^ (z >> 31);
        }
        return z == 0 ? 1 : z;
    }

    /// <summary>Número en [0,1) derivado solo de la semilla del staff.</summary>
    static double Hash01(params ulong[] parts) => (Mix(parts) >> 11) * (1.0 / (1UL << 53));

    // ---------- la carrera ----------

    /// <summary>Génesis: cada directiva recibe su staff (rng propio) y sus metas
    /// de la primera temporada.</summary>
    public static void NewCareer(Season.Career c, ulong seed)
    {
        // A separate stream is derived from the career seed, so generating staff never advances
        // the main game rng.
        c.League.Staff = StaffGenerator.Create(c.League, new Util.Rng(Mix(seed, 0x57AFFL)));
        SeasonGoals.Set(c, c.State.SeasonNumber);
    }

    /// <summary>Guardados anteriores al staff no lo traen: se genera uno
    /// con un rng de estado puro. No consume el rng vivo, así que continuar un
    /// guardado que nunca lo abrió sigue idéntico.</summary>
    public static void Ensure(Season.Career c)
    {
        if (c.League.Staff is not null) return;
        // This hashes the saved rng state rather than drawing from it. Loading an old save
        // therefore leaves the live sequence unchanged.
        c.League.Staff = StaffGenerator.Create(c.League, new Util.Rng(Mix(c.State.RngState, 0x57AFFL)));
        SeasonGoals.Set(c, c.State.SeasonNumber);
    }

    /// <summary>Cierre de la temporada: se evalúan las metas, los contratos
    /// pierden un año y la IA decide sus renovaciones. Cada humano recibe el
    /// resumen de sus metas y de los contratos que terminan.</summary>
    public static void SeasonEnd(Season.Career c, SeasonSummary summary)
    {
        var staff = c.League.Staff;
        if (staff is null) return;
        // Goals are evaluated before anything else, because AiOpen reads GoalsMet, and that needs
        // this season's results already filled in.
        var results = SeasonGoals.Evaluate(c, summary);
        // A contract left with 0 seasons counts as expiring in this receso. Free agents are
        // skipped so they never drop below 0.
        foreach (var m in staff.Members.Where(m => !m.Free)) m.ContractSeasons = Math.Max(0, m.ContractSeasons - 1);
        // Teams go in id order so the AI results are repeatable.
        foreach (var t in c.League.Teams.OrderBy(t => t.Id).Where(t => !c.IsHuman(t.Id))) AiOpen(c, t.Id);
        staff.Invalidate();
        foreach (int id in c.Humans)
        {
            var gm = staff.Gm(id);
            var metas = gm.Goals.Select(g => $"{g.Title}: {ResultWord(g.Result)} ({g.Points} pt{(g.Points == 1 ? "" : "s")})").ToList();
            var expiring = staff.Of(id).Where(m => m.Expiring).Select(m => m.FullName + " (" + StaffPerks.RoleName(m.Role) + ")").ToList();
            var news = string.Join("\n", metas)
                     + $"\n\nGanas {results.GetValueOrDefault(id)} punto{(results.GetValueOrDefault(id) == 1 ? "" : "s")}; "
                     + $"tienes {gm.Points} para el árbol de tu staff."
                     + (expiring.Count > 0
                        ? "\n\nTerminan contrato (renuévalos en el receso o se van al mercado):\n" + string.Join("\n", expiring)
                        : "");
            c.AddNews("Metas de la temporada", news, "DIRECTIVA", null, false, id);
        }
    }

    public static string ResultWord(GoalResult r) => r switch
    {
        GoalResult.Superada => "superada",
        GoalResult.Cumplida => "cumplida",
        GoalResult.Fallada => "no cumplida",
        _ => "pendiente",
    };

    /// <summary>Cierre del receso: los contratos vencidos van al mercado, la IA
    /// oferta, se resuelven las ofertas, se llenan los huecos y la IA gasta sus
    /// puntos. Luego actúan las maestrías y se fijan las metas nuevas.</summary>
    public static void CloseReceso(Season.Career c)
    {
        var staff = c.League.Staff;
        if (staff is null) return;
        // Foto del staff de cada equipo antes de cerrar.
        var before = c.League.Teams.ToDictionary(t => t.Id, t => staff.Of(t.Id).Select(m => m.Id).ToHashSet());
        // Expiring contracts are released first, so their slots count as empty for AiBid, Resolve
        // and Fill.
        foreach (var m in staff.Members.Where(m => m.Expiring).ToList()) Release(staff, m);
        foreach (var t in c.League.Teams.OrderBy(t => t.Id).Where(t => !c.IsHuman(t.Id))) AiBid(c, t.Id);
        Resolve(c);
        // Fill runs after Resolve, so it only covers slots that no accepted offer filled.
        Fill(c);
        foreach (var gm in staff.Gms.Values) gm.Offers.Clear();
        // FiredBy is cleared only after Fill, so a fired member cannot be refilled into the team
        // that fired him in the same receso.
        foreach (var m in staff.Members) m.FiredBy = null;
        // La IA gasta sus puntos en el árbol de su staff.
        foreach (var t in c.League.Teams.OrderBy(t => t.Id).Where(t => !c.IsHuman(t.Id))) AiSpend(c, t.Id);
        staff.Invalidate();
        RecesoMaestrias(c);
        // LastGoals must be copied before SeasonGoals.Set replaces Goals. GoalsMet falls back to
        // it until the new goals are evaluated.
        foreach (var gm in staff.Gms.Values) gm.LastGoals = gm.Goals; // preserva las metas de la temporada que acaba
        SeasonGoals.Set(c, c.State.SeasonNumber + 1);
        foreach (int me in c.Humans)
        {
            var now = staff.Of(me).ToList();
            var lost = before[me].Where(id => now.All(m => m.Id != id)).Select(id => staff.Get(id)).ToList();
            var came = now.Where(m => !before[me].Contains(m.Id)).ToList();
            var metas = staff.Gm(me).Goals.Select(g => g.Title + " (superada: " + g.BeatText.ToLowerInvariant() + ")");
            var news = (came.Count > 0 ? "Llegan:\n" + string.Join("\n", came.Select(m => $"{m.FullName}, {StaffPerks.RoleName(m.Role)} ({StaffPerks.Def(m.Perk).Name})")) + "\n\n" : "")
                     + (lost.Count > 0 ? "Se van:\n" + string.Join("\n", lost.Select(m => m!.FullName + ", " + StaffPerks.RoleName(m.Role))) + "\n\n" : "")
                     + "Metas de la provincia para la próxima temporada:\n" + string.Join("\n", metas);
            c.AddNews("Cierra el receso del staff", news, "DIRECTIVA", null, false, me);
        }
    }

    // ---------- pantalla ----------

    public static bool StepOpen(Season.Career c)
        => c.State.Phase == SeasonPhase.Offseason && c.League.Staff is not null;

    public static StaffStep Step(Season.Career c, int teamId)
    {
        // Without staff, an empty league is used so the screen still gets a step with no members
        // or offers.
        var s = c.League.Staff ?? new StaffLeague();
        var gm = s.Gm(teamId);
        return new StaffStep(teamId, StepOpen(c), gm.Points,
            [.. Roles.Select(r => s.Holder(teamId, r)).OfType<StaffMember>()],
            gm.Goals, gm.LastGoals,
            [.. s.FreeAgents.OrderBy(m => m.Role).ThenByDescending(m => m.TreePoints).ThenBy(m => m.Id)],
            [.. gm.Offers]);
    }

    /// <summary>Metas cumplidas: las de la temporada si ya se evaluaron, si no
    /// las de la anterior.</summary>
    public static int GoalsMet(StaffLeague s, int teamId)
    {
        var g = s.Gm(teamId);
        // If any goal has a result, this season's list is used. Otherwise it is last season's
        // list.
        var goals = g.Goals.Any(x => x.Result != GoalResult.Pending) ? g.Goals : g.LastGoals;
        return goals.Count(x => x.Met);
    }

    // ---------- interés ----------

    /// <summary>Entusiasmo del staff por firmar estos años con el equipo.</summary>
    public static double Fit(Season.Career c, StaffMember m, int teamId, int years, bool extension = false)
    {
        // Whoever was fired by this team has zero interest, and zero is below every band that
        // allows a signing.
        if (m.FiredBy == teamId) return 0;
        var lg = c.League;
        var team = lg.Team(teamId);
        double e = FitBase;

        // Encaje de personalidad: su proporción en la plantilla contra la de la liga.
        int mine = 0, mineMatch = 0, league = 0, leagueMatch = 0;
        foreach (var p in lg.Players.Values)
        {
            if (p.Status != PlayerStatus.Active) continue;
            league++;
            bool match = p.Personality == m.Personality;
            if (match) leagueMatch++;
            if (p.TeamId != teamId) continue;
            mine++;
            if (match) mineMatch++;
        }
        // With 30% of the roster sharing his personality against 20% in the league:
        // (0.30-0.20)*1.2 = +0.12, which is right at the cap.
        if (mine > 0 && league > 0)
            e += Math.Clamp((mineMatch / (double)mine - leagueMatch / (double)league) * FitPersonality,
                -FitPersonalityCap, FitPersonalityCap);

        var home = LeagueData.Provinces.FirstOrDefault(p => p.Abbr == m.HomeProvince);
        // The first match is his own province, then the same zone, then elsewhere. An unknown
        // province always falls through to FitAway.
        e += m.HomeProvince == team.Abbr ? FitProvince
            : home is not null && home.Zone == team.Zone ? FitZone
            : FitAway;

        // Years are clamped to 1–3. Three years adds 2*0.025 = +0.05 and one year adds nothing.
        e += (Math.Clamp(years, MinYears, MaxYears) - 1) * FitPerYear;
        // This noise is fixed for each member-team pair, from -0.08 to +0.08. A Hash01 value of
        // 0.75 gives +0.04. Asking again cannot reroll it.
        e += (Hash01((ulong)m.Id, (ulong)teamId, 0xF17L) - 0.5) * FitNoise;

        // For a renewal, 3 goals met gives (3-1.5)*0.05 = +0.075 and 0 goals gives -0.075. Paid
        // tiers add at most 0.08.
        if (extension)
            e += FitStay
               + (GoalsMet(lg.Staff!, teamId) - 1.5) * FitPerGoal
               + Math.Min(FitPaidCap, m.PaidTiers(teamId) * FitPerPaidTier);
        return e;
    }

    public static TradeInterest BandOf(double fit) => Development.Trades.Band(fit);

    // ---------- ofertas y despidos, sección STAFF del receso ----------

    static string? CheckStep(Season.Career c, int teamId)
    {
        if (c.League.Staff is null) return "Esta carrera no tiene staff.";
        if (c.State.Phase != SeasonPhase.Offseason) return "El staff solo cambia en el receso.";
        if (c.League.Teams.All(t => t.Id != teamId)) return "Equipo desconocido.";
        return null;
    }

    static string? CheckYears(int years)
        => years is < MinYears or > MaxYears ? "El contrato es de 1 a 3 temporadas." : null;

    /// <summary>Despide al de tu equipo: la plantilla pierde moral y él se va
    /// al mercado, sin interés por volver a este equipo en este receso.</summary>
    public static StaffResult Fire(Season.Career c, int teamId, int staffId)
    {
        if (CheckStep(c, teamId) is { } e) return StaffResult.Fail(e);
        var s = c.League.Staff!;
        var m = s.Get(staffId);
        if (m is null || m.TeamId != teamId) return StaffResult.Fail("No trabaja en tu equipo.");
        // Only the roster and the Sub-23 (status up to Cantera) lose morale, 6 points each, clamped to 0–100.
        foreach (var p in c.League.Players.Values.Where(p => p.TeamId == teamId && p.Status <= PlayerStatus.Cantera))
            p.Morale = Math.Clamp(p.Morale - 6, 0.0, 100.0);
        Release(s, m);
        // This is set after Release, because Release does not touch FiredBy.
        m.FiredBy = teamId;
        return StaffResult.Done;
    }

    /// <summary>Lo que piensa de renovar estos años: la banda y nada más.</summary>
    public static StaffResult ExtendOpinion(Season.Career c, int teamId, int staffId, int years)
    {
        if (CheckStep(c, teamId) is { } e) return StaffResult.Fail(e);
        if (CheckYears(years) is { } e2) return StaffResult.Fail(e2);
        var m = c.League.Staff!.Get(staffId);
        if (m is null || m.TeamId != teamId) return StaffResult.Fail("No trabaja en tu equipo.");
        if (!m.Expiring) return StaffResult.Fail("Su contrato no termina en este receso.");
        return new StaffResult(true, null, BandOf(Fit(c, m, teamId, years, extension: true)));
    }

    /// <summary>Renovación: caliente firma los años pedidos en el acto; si no,
    /// se va al mercado.</summary>
    public static StaffResult Extend(Season.Career c, int teamId, int staffId, int years)
    {
        var r = ExtendOpinion(c, teamId, staffId, years);
        if (!r.Ok) return r;
        var s = c.League.Staff!;
        var m = s.Get(staffId)!;
        // Only the Caliente band renews. Any other band sends him to the market immediately, and
        // the result is not Ok.
        if (r.Band == TradeInterest.Caliente) { m.ContractSeasons = years; s.Invalidate(); return r; }
        Release(s, m);
        return new StaffResult(false, $"{m.FullName} no renueva: se va al mercado.", r.Band);
    }

    /// <summary>Interés de un agente libre. Quien fue despedido por el equipo
    /// no vuelve.</summary>
    public static StaffResult Opinion(Season.Career c, int teamId, int staffId, int years)
    {
        if (CheckStep(c, teamId) is { } e) return StaffResult.Fail(e);
        if (CheckYears(years) is { } e2) return StaffResult.Fail(e2);
        var s = c.League.Staff!;
        var m = s.Get(staffId);
        if (m is null || !m.Free) return StaffResult.Fail("No está en el mercado.");
        // A slot whose holder is expiring counts as open, so offers can be made in the same receso
        // for that role.
        if (!SlotOpen(s, teamId, m.Role)) return StaffResult.Fail("Ya tienes " + StaffPerks.RoleName(m.Role) + ": despídelo o deja que termine su contrato.");
        return new StaffResult(true, null, BandOf(Fit(c, m, teamId, years)));
    }

    public static StaffResult MakeOffer(Season.Career c, int teamId, int staffId, int years)
    {
        var r = Opinion(c, teamId, staffId, years);
        if (!r.Ok) return r;
        var s = c.League.Staff!;
        var gm = s.Gm(teamId);
        var m = s.Get(staffId)!;
        if (r.Band < TradeInterest.Interesado) return new StaffResult(false, $"A {m.FullName} no le interesa.", r.Band);
        // An earlier offer for the same member is dropped before the limit is counted, so offering
        // again replaces it instead of using up a place.
        gm.Offers.RemoveAll(x => x.StaffId == staffId);
        if (gm.Offers.Count(x => s.Get(x.StaffId)?.Role == m.Role) >= MaxOffersPerRole)
            return StaffResult.Fail($"Ya tienes {MaxOffersPerRole} ofertas para {StaffPerks.RoleName(m.Role)}.");
        gm.Offers.Add(new StaffOffer { TeamId = teamId, StaffId = staffId, Years = years });
        return r;
    }

    public static StaffResult WithdrawOffer(Season.Career c, int teamId, int staffId)
    {
        if (CheckStep(c, teamId) is { } e) return StaffResult.Fail(e);
        return c.League.Staff!.Gm(teamId).Offers.RemoveAll(o => o.StaffId == staffId) > 0
            ? StaffResult.Done
            : StaffResult.Fail("No tienes oferta por él.");
    }

    // ---------- árbol ----------

    /// <summary>Para que la pantalla deshabilite el botón sin pedírselo al
    /// jugador. Ninguno de los chequeos gasta puntos.</summary>
    public static string? CannotBuy(Season.Career c, int teamId, int staffId, StaffNodeId node)
    {
        if (CheckStep(c, teamId) is { } e) return e;
        var s = c.League.Staff!;
        var m = s.Get(staffId);
        if (m is null || m.TeamId != teamId) return "No trabaja en tu equipo.";
        if (StaffTree.CannotTake(m, node) is { } e2) return e2;
        // The cost depends on the member's next tier, not on the node chosen.
        if (s.Gm(teamId).Points < StaffTree.Cost(m.Tier + 1)) return "No tienes puntos suficientes.";
        return null;
    }

    public static StaffResult BuyNode(Season.Career c, int teamId, int staffId, StaffNodeId node)
    {
        if (CannotBuy(c, teamId, staffId, node) is { } e) return StaffResult.Fail(e);
        var s = c.League.Staff!;
        Take(s, s.Gm(teamId), s.Get(staffId)!, node, teamId);
        return StaffResult.Done;
    }

    static void Take(StaffLeague s, GmState gm, StaffMember m, StaffNodeId node, int teamId)
    {
        // The cost is read before Path grows, which is the same tier CannotBuy checked.
        gm.Points -= StaffTree.Cost(m.Tier + 1);
        m.Path.Add(node);
        // PaidBy feeds PaidTiers, which raises renewal fit for this team.
        m.PaidBy.Add(teamId);
        if (m.IsMaestro) m.MaestroWithTeamId = teamId;
        s.Invalidate();
    }

    // ---------- contratos ----------

    static bool SlotOpen(StaffLeague s, int teamId, StaffRole role)
    {
        var holder = s.Holder(teamId, role);
        return holder is null || holder.Expiring;
    }

    /// <summary>De un equipo al mercado; se cae la oferta que su antiguo
    /// equipo tuviera por él.</summary>
    static void Release(StaffLeague s, StaffMember m)
    {
        if (m.Free) return;
        m.LeftTeamId = m.TeamId;
        m.TeamId = 0;
        m.ContractSeasons = 0;
        foreach (var gm in s.Gms.Values)
            gm.Offers.RemoveAll(o => o.StaffId == m.Id && o.TeamId == m.LeftTeamId);
        s.Invalidate();
    }

    static void Sign(StaffLeague s, StaffMember m, int teamId, int years)
    {
        m.TeamId = teamId;
        m.ContractSeasons = years;
        // los equipos pierden interés en un staff que ya tiene sillón
        foreach (var gm in s.Gms.Values) gm.Offers.RemoveAll(o => o.StaffId == m.Id);
        s.Gm(teamId).Offers.RemoveAll(o => s.Get(o.StaffId)?.Role == m.Role);
        s.Invalidate();
    }

    /// <summary>Cada agente libre, los de más árbol primero, firma la oferta
    /// que mejor le encaja de un equipo con el puesto libre, si le interesa.</summary>
    static void Resolve(Season.Career c)
    {
        var s = c.League.Staff!;
        // Members with more tree points choose first. Ties are broken by id so results stay
        // deterministic.
        foreach (var m in s.FreeAgents.OrderByDescending(m => m.TreePoints).ThenBy(m => m.Id).ToList())
        {
            var offer = s.Gms.Values.OrderBy(g => g.TeamId)
                .SelectMany(g => g.Offers.Where(o => o.StaffId == m.Id))
                .Where(o => s.Holder(o.TeamId, m.Role) is null)
                .Select(o => (Offer: o, Fit: Fit(c, m, o.TeamId, o.Years)))
                .Where(x => BandOf(x.Fit) >= TradeInterest.Interesado)
                .OrderByDescending(x => x.Fit)
                .ThenBy(x => x.Offer.TeamId)
                .FirstOrDefault();
            // When no offer qualifies, the tuple is default and Offer is null, so he stays free.
            if (offer.Offer is not null) Sign(s, m, offer.Offer.TeamId, offer.Offer.Years);
        }
    }

    /// <summary>Hueco que nadie llenó: firma por un año el agente libre que
    /// mejor encaja o, si no hay, uno nuevo generado con semilla propia.
    /// Indiferente al interés: los huecos se llenan de gente disponible.</summary>
    static void Fill(Season.Career c)
    {
        var s = c.League.Staff!;
        foreach (var t in c.League.Teams.OrderBy(t => t.Id))
            foreach (var role in Roles)
            {
                if (s.Holder(t.Id, role) is not null) continue;
                // Interest is ignored here; any free agent of the role will do except one fired by
                // this team.
                var pick = s.FreeAgents.Where(m => m.Role == role && m.FiredBy != t.Id)
                    .OrderByDescending(m => Fit(c, m, t.Id, 1)).ThenBy(m => m.Id).FirstOrDefault();
                if (pick is null)
                {
                    // The seed mixes the rng state with team and role, so each generated hire is
                    // reproducible without drawing from the live rng.
                    var rng = new Util.Rng(Mix(c.Rng.State, (ulong)t.Id, (ulong)(int)role, 0xF111L));
                    // The value cycles from 1 to 100. NextId 101 gives 1 and NextId 100 gives 100.
                    pick = StaffGenerator.New(s, rng, role, t.Abbr, (s.NextId - 1) % 100 + 1);
                }
                Sign(s, pick, t.Id, 1);
            }
    }

    static void AiOpen(Season.Career c, int teamId)
    {
        var s = c.League.Staff!;
        var met = GoalsMet(s, teamId);
        // Renueva a quien ya tiene árbol, o a todos si se cumplieron dos metas,
        // con los primeros años que lo dejen caliente.
        foreach (var m in s.Of(teamId).Where(m => m.Expiring).OrderBy(m => m.Id).ToList())
        {
            // The years tried are 2, then 3, then 1. If none is Caliente, FirstOrDefault returns 0
            // and he is released.
            int years = m.TreePoints >= 1 || met >= 2
                ? new[] { 2, MaxYears, MinYears }.FirstOrDefault(y => BandOf(Fit(c, m, teamId, y, extension: true)) == TradeInterest.Caliente)
                : 0;
            if (years > 0) m.ContractSeasons = years;
            else Release(s, m);
        }
        // Sin metas cumplidas, despide al que menos árbol tiene, igual que
        // podría hacerlo el jugador.
        if (met == 0 && s.Of(teamId).Where(m => !m.IsMaestro && m.TreePoints <= 1).OrderBy(m => m.TreePoints).ThenBy(m => m.Id).FirstOrDefault() is { } fired)
        {
            foreach (var p in c.League.Players.Values.Where(p => p.TeamId == teamId && p.Status <= PlayerStatus.Cantera))
                p.Morale = Math.Clamp(p.Morale - 6, 0.0, 100.0);
            Release(s, fired);
            fired.FiredBy = teamId;
        }
    }

    /// <summary>Ofertas de la IA por sus puestos vacíos: hasta tres agentes
    /// interesados a tres años, los de más árbol primero. Ofrece tres años solo
    /// si con dos no está caliente y con tres sí.</summary>
    static void AiBid(Season.Career c, int teamId)
    {
        var s = c.League.Staff!;
        var gm = s.Gm(teamId);
        foreach (var role in Roles)
        {
            if (s.Holder(teamId, role) is not null) continue;
            // Eligibility is checked at three years. Up to MaxOffersPerRole offers are made per
            // empty role.
            foreach (var (m, fit, fit3) in s.FreeAgents.Where(m => m.Role == role)
                .Select(m => (m, fit: Fit(c, m, teamId, 2), fit3: Fit(c, m, teamId, 3)))
                .Where(x => BandOf(x.fit3) >= TradeInterest.Interesado)
                .OrderByDescending(x => x.m.TreePoints).ThenByDescending(x => x.fit)
                .ThenBy(x => x.m.Id).Take(MaxOffersPerRole))
                gm.Offers.Add(new StaffOffer
                {
                    TeamId = teamId, StaffId = m.Id,
                    Years = BandOf(fit) < TradeInterest.Caliente && BandOf(fit3) == TradeInterest.Caliente ? MaxYears : 2,
                });
        }
    }

    /// <summary>La IA gasta sus puntos en el árbol: primero el staff de más
    /// nivel y del puesto que más necesita.</summary>
    static void AiSpend(Season.Career c, int teamId)
    {
        var s = c.League.Staff!;
        var gm = s.Gm(teamId);
        if (gm.Points <= 0) return;
        var need = NeedOrder(c, teamId).ToList();
        var mine = c.League.ActiveRoster(teamId).ToList();
        // With an empty roster the average becomes AiLeftAge, which leans to the coach side.
        double age = mine.Select(p => (double)p.Age(c.State.Year)).DefaultIfEmpty(AiLeftAge).Average();
        bool poorChemistry = Development.PlayerSystems.Chemistry(c.League, teamId, c.State.Year) < ChemBuena;
        // The loop stops after 20 purchases, or earlier when points run out or no member
        // qualifies.
        for (int spent = 0; spent < 20 && gm.Points > 0; spent++)
        {
            var m = s.Of(teamId).Where(m => !m.IsMaestro).OrderByDescending(m => m.Tier)
                .ThenBy(m => need.IndexOf(m.Role)).ThenBy(m => m.Id).FirstOrDefault();
            if (m is null) return;
            if (gm.Points < StaffTree.Cost(m.Tier + 1)) return;
            // A Director on a team with poor chemistry always goes to the right side (moral y
            // química). Other roles go by the roster's average age: young rosters take the left,
            // coach side.
            Take(s, gm, m, StaffTree.Next(m, m.Role == StaffRole.Director && poorChemistry ? StaffSide.Right
                : age <= AiLeftAge ? StaffSide.Left : StaffSide.Right), teamId);
        }
    }

    static IEnumerable<StaffRole> NeedOrder(Season.Career c, int teamId)
    {
        var mine = c.League.ActiveRoster(teamId).ToList();
        // Pitching counts as weak when the pitchers' mean overall is below the hitters'. An empty
        // group counts as 50.
        bool weakPitch = MeanOverall(mine.Where(p => p.IsPitcher))
                       < MeanOverall(mine.Where(p => !p.IsPitcher));
        bool poorChemistry = Development.PlayerSystems.Chemistry(c.League, teamId, c.State.Year) < ChemBuena;
        var order = new List<StaffRole>();
        // With poor chemistry the Director comes first; otherwise he comes last.
        if (poorChemistry) order.Add(StaffRole.Director);
        order.Add(weakPitch ? StaffRole.CoachPitcheo : StaffRole.CoachBateo);
        order.Add(weakPitch ? StaffRole.CoachBateo : StaffRole.CoachPitcheo);
        order.Add(StaffRole.Scout);
        if (!poorChemistry) order.Add(StaffRole.Director);
        return order;
    }

    // ---------- maestrías ----------

    /// <summary>Receso: las mejoras compradas suben el potencial de un pitcher
    /// joven, un bateador joven o un jugador de cantera; y el equipo humano con
    /// piso de rivales conoce a los jugadores de los demás al menos hasta ese piso.</summary>
    public static void RecesoMaestrias(Season.Career c)
    {
        var s = c.League.Staff!;
        int nextYear = c.State.Year + 1;
        foreach (var team in c.League.Teams.OrderBy(t => t.Id))
        {
            var mods = s.Mods(team.Id);
            var mine = c.League.Players.Values.Where(p => p.TeamId == team.Id && p.Status <= PlayerStatus.Cantera).ToList();
            if (mods.BumpPitcher) Nurture(mine, p => p.IsPitcher && p.Age(nextYear) <= 24);
            if (mods.BumpBatter) Nurture(mine, p => !p.IsPitcher && p.Age(nextYear) <= 24);
            if (mods.BumpSub23) Nurture(mine, p => p.Status == PlayerStatus.Cantera);
            // Piso de conocimiento sobre los jugadores de los rivales.
            if (mods.RivalFloor > 0 && c.IsHuman(team.Id))
                foreach (var p in c.League.Players.Values.Where(p => p.TeamId != team.Id && p.TeamId != 0 && p.Status <= PlayerStatus.Cantera))
                    if (Generation.Scouting.KnowledgeOf(c.State, p, team.Id) < mods.RivalFloor)
                        Generation.Scouting.SetKnown(c.State, p, team.Id, mods.RivalFloor);
        }
    }

    /// <summary>Media general de unos jugadores; sin jugadores, 50.</summary>
    internal static double MeanOverall(IEnumerable<Player> ps) => ps.Select(p => p.Overall).DefaultIfEmpty(50).Average();

    /// <summary>Sube el potencial del jugador de más techo que pase el filtro
    /// sin superar BumpMaxPotential.</summary>
    static void Nurture(List<Player> mine, Func<Player, bool> who)
    {
        // Only players at potential 76 or less qualify, so the result before clamping is at most
        // 78.
        var pick = mine.Where(who).Where(p => p.Potential <= BumpMaxPotential)
            .OrderByDescending(p => p.Potential).ThenBy(p => p.Id).FirstOrDefault();
        if (pick is not null) pick.Potential = Util.RatingMath.Clamp(pick.Potential + PotentialBump);
    }
}
