using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Generation;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Trade;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>Agente de cambios (spec-15): el valor de mercado de cada pieza, las ventanas y la IA que decide.</summary>
public static class Trades
{
    /// <summary>Tope de piezas por lado.</summary>
    public const int MaxPieces = 3;

    /// <summary>
    /// Última jornada en la que se puede cambiar en temporada regular. Después, los cambios vuelven a abrirse en el
    /// receso.
    /// </summary>
    public const int DeadlineJornada = 45;

    /// <summary>Ratio entre lo que pide la IA y lo que le ofrecen a tibio / caliente.</summary>
    public const double Warm = 0.8, Hot = 1.0;

    /// <summary>Un equipo sobrevalora lo suyo frente a lo ajeno.</summary>
    const double Endowment = 1.08;

    /// <summary>Mover a un Líder sin consultarlo le sienta mal al vestuario.</summary>
    public const double LiderMoraleHit = 6;

    /// <summary>Se cambia en temporada regular hasta el cierre y, ya terminada, en el receso. En los playoffs y el draft no.</summary>
    public static bool WindowOpen(CareerState s) =>
        s.Phase == SeasonPhase.Regular && s.Jornada <= DeadlineJornada
        || s.Phase == SeasonPhase.Offseason || s.Phase == SeasonPhase.Preseason;

    /// <summary>Los dos próximos drafts son los que se pactan: hasta dónde ve un agente de cambios.</summary>
    public static int[] PickYears(CareerState s) => new[] { s.Year + 1, s.Year + 2 };

    public static string PickKey(int year, int round, int originalTeamId) => $"{year}-{round}-{originalTeamId}";

    /// <summary>De quién es cada pick: por defecto de quien lo originó; los cambios lo mueven.</summary>
    public static int Owner(TradeState t, int year, int round, int originalTeamId) =>
        t.PickOwners.TryGetValue(PickKey(year, round, originalTeamId), out var o) ? o : originalTeamId;

    /// <summary>Todos los picks de las tres primeras rondas de los próximos drafts que tiene ahora mismo un equipo.</summary>
    public static List<TradePiece> PicksOwnedBy(CareerState s, League league, int teamId)
    {
        var r = new List<TradePiece>();
        foreach (var y in PickYears(s))
            for (int ro = 1; ro <= Draft.Rounds; ro++)
                foreach (var t in league.Teams)
                    if (Owner(s.Trades, y, ro, t.Id) == teamId) r.Add(TradePiece.Pick(y, ro, t.Id));
        return r;
    }

    /// <summary>
    /// Dónde quedará la pieza cuando se dispute el draft, del peor equipo al mejor. Mientras no se haya jugado la
    /// regular se estima por la fuerza de cada equipo; después, por la clasificación (porcentaje y diferencial).
    /// </summary>
    public static int ProjectedNumber(Career c, TradePiece pick)
    {
        var order = ProjectedOrder(c);
        // Picks are numbered by round blocks, worst team first. Example: with 30 teams, the
        // original team at index 4 and round 2 gives 30 + 4 + 1 = 35. An original team missing
        // from the order gets IndexOf −1.
        return (pick.Round - 1) * order.Count + order.IndexOf(pick.OriginalTeamId) + 1;
    }

    static List<int> ProjectedOrder(Career c)
    {
        // Once any regular-season game has been played, the standings replace the strength
        // estimate, even if only one game has been played.
        bool played = c.State.Schedule.Any(g => g.Played && g.Phase == GamePhase.Regular);
        if (!played)
            return c.League.Teams.OrderBy(t => t.Strength).ThenBy(t => t.Id).Select(t => t.Id).ToList();
        // Ties break on point differential and then on team id, so the order is deterministic.
        return Standings.Compute(c.League, c.State.Schedule)
            .OrderBy(r => r.Pct).ThenBy(r => r.Diff).ThenBy(r => r.Team.Id)
            .Select(r => r.Team.Id).ToList();
    }

    // ===================== VALOR =====================

    /// <summary>Quién tiene ahora mismo una pieza: el equipo del jugador o el dueño del pick.</summary>
    public static int Holder(Career c, TradePiece x) =>
        x.IsPlayer ? c.League.Player(x.PlayerId).TeamId
                   : Owner(c.State.Trades, x.Year, x.Round, x.OriginalTeamId);

    public static int Salary(League league, TradePiece x) =>
        x.IsPlayer ? league.Player(x.PlayerId).Contract.Salary : 0;

    /// <summary>
    /// La nómina de <paramref name="teamId"/> si <paramref name="from"/> entrega <paramref name="give"/> y recibe
    /// <paramref name="get"/>.
    /// </summary>
    public static int PayrollAfter(League league, int teamId, int from,
                                   IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get)
    {
        // Swaps the sides so that give and get are always read from teamId's point of view. For
        // the other party, what from gets is what it loses and what from gives is what it gains.
        var (out_, in_) = teamId == from ? (give, get) : (get, give);
        return Market.Payroll(league, teamId) - out_.Sum(x => Salary(league, x))
                                              + in_.Sum(x => Salary(league, x));
    }

    /// <summary>
    /// Lo que vale un jugador para <paramref name="forTeamId"/>: su overall, su edad, el potencial en los años
    /// jóvenes y la necesidad posicional de quien lo compra.
    /// </summary>
    public static double Value(League league, Player p, int forTeamId, int year)
    {
        int age = p.Age(year);

        if (p.Status == PlayerStatus.Cantera)
        {
            // Un prospecto es una apuesta: vale por su potencial y algo por su overall.
            double hope = PlayerText.GradeIndex(p.PotentialGrade) switch { 0 => 26, 1 => 15, 2 => 8, _ => 4 };
            // A Cantera player's value is independent of age brackets and positional need.
            // Example: grade index 1 at age 19 with overall 40 gives 15 × 1.10 + 10 × 0.6 = 22.5.
            return hope * (age <= 19 ? 1.10 : 1.0) + Math.Max(0, p.Overall - 30) * 0.6;
        }

        // Overall 36 or lower is worth 0 before the multipliers. Example: overall 66 gives 30^1.45
        // ≈ 138.
        double v = Math.Pow(Math.Max(0, p.Overall - 36), 1.45);   // la superestrella vale mucho más que la suma de medios

        v *= age <= 23 ? 1.15 : age <= 29 ? 1.00 : age <= 32 ? 0.85 : age <= 35 ? 0.65 : 0.45;
        // The potential multiplier applies only up to age 26, so an older high-potential player is
        // valued on overall and age alone.
        if (age <= 26)                                             // el potencial solo cotiza en los años jóvenes
            v *= PlayerText.GradeIndex(p.PotentialGrade) switch { 0 => 1.35, 1 => 1.18, 2 => 1.0, _ => 0.9 };

        // Necesidad posicional en quien lo compra: mejora al mejor que tiene en su posición (o en su rol, si es lanzador).
        if (forTeamId != p.TeamId)
        {
            // Pitchers are compared only with pitchers of the same preferred role, and position
            // players only with the same position. An empty match counts as best 0, so any
            // positive overall gets the boost.
            var squad = league.ActiveRoster(forTeamId).Where(q => p.IsPitcher
                ? q.IsPitcher && q.PreferredRole == p.PreferredRole
                : q.Position == p.Position);
            int best = squad.Select(q => q.Overall).DefaultIfEmpty(0).Max();
            // The 15% need bonus applies only when the buyer is another team. A team valuing its
            // own player never gets it.
            if (p.Overall > best) v *= 1.15;
        }
        return v;
    }

    /// <summary>Un pick vale por su ronda, por lo flojo que sea el equipo que lo originó y por lo cerca que esté el draft.</summary>
    public static double PickValue(League league, TradePiece pick, int nextDraftYear)
    {
        // Rounds 3 and up all take the round-3 base of 6.
        double baseV = pick.Round switch { 1 => 30, 2 => 14, _ => 6 };
        int expected = league.Team(pick.OriginalTeamId).Strength;
        // El próximo draft vale entero; el siguiente, con descuento.
        double date = pick.Year <= nextDraftYear ? 1.0 : Warm;
        // Weaker original teams make a pick worth more: strength 40 gives a factor of 1.5,
        // strength 60 gives 1.0, and strength above 100 turns the value negative. Example: a
        // round-1 pick for next year from a strength-40 team is 30 × 1.0 × 1.5 = 45.
        return baseV * date * (1.0 + (60 - expected) / 40.0);
    }

    /// <summary>Lo que le vale a un equipo una pieza, sea jugador o pick.</summary>
    static double PieceValue(Career c, TradePiece x, int forTeamId) =>
        x.IsPlayer ? Value(c.League, c.League.Player(x.PlayerId), forTeamId, c.State.Year)
                   : PickValue(c.League, x, PickYears(c.State)[0]);

    /// <summary>
    /// Lo que recibe la IA dividido entre lo que cede, ambos según su propia valoración; lo suyo pesa más. La
    /// rivalidad con el otro equipo y una nómina que pase el tope rebajan el resultado.
    /// </summary>
    public static double Ratio(Career c, int ai, int other, IReadOnlyList<TradePiece> aiGets, IReadOnlyList<TradePiece> aiGives)
    {
        // Both sides are valued from the AI's point of view, so a player the AI cedes is valued
        // without the positional-need bonus.
        double want = aiGets.Sum(x => PieceValue(c, x, ai)), cede = aiGives.Sum(x => PieceValue(c, x, ai));
        // Example: wanting pieces worth 40 and ceding pieces worth 30 gives 40 / (30 × 1.08 + 3) =
        // 40 / 35.4 ≈ 1.13. The +3 also keeps the divisor above zero when the AI gives nothing.
        double r = want / (cede * Endowment + 3);                       // el +3 pesa: basura gratis no tumba un cambio malo
        r *= Rivalries.TradeFactor(Rivalries.Level(c.State, ai, other));
        // Salario que no cabe bajo el tope: cuanto más se pasa, menos interés.
        int payroll = PayrollAfter(c.League, ai, ai, aiGives, aiGets);
        int ceiling = Market.Ceiling(c.League.Team(ai), c.IsHuman(ai));
        // The penalty grows by one full point per tenth of the budget over the ceiling, and the
        // factor never drops below 0.3. Example: budget 100, 5 over the ceiling gives 1 − 5/10 =
        // 0.5. With a budget under 10 the integer divisor is 0.
        if (payroll > ceiling) r *= Math.Max(0.3, 1.0 - (payroll - ceiling) / (double)(c.League.Team(ai).Budget / 10));
        return r;
    }

    public static TradeInterest Band(double ratio) => ratio >= Hot ? TradeInterest.Caliente
                                                    : ratio >= Warm ? TradeInterest.Tibio : TradeInterest.Frio;

    public static string BandWord(TradeInterest b) => b switch
    {
        TradeInterest.Caliente => "Acepta",
        TradeInterest.Tibio    => "Se lo piensa",
        TradeInterest.Frio     => "No le interesa",
        _                      => "—",
    };

    // ===================== VALIDACIÓN =====================

    /// <summary>
    /// Qué impide un cambio y qué avisa de él, desde la perspectiva de <paramref name="from"/>. Bloquean la ventana
    /// cerrada, el exceso de piezas, un clásico, las piezas bloqueadas o que ya no son de quien las ofrece, los
    /// jugadores no disponibles y una nómina que pase el presupuesto; lo demás —el roster, los mínimos, el Sub-23,
    /// los Líderes y los contratos— se avisa.
    /// </summary>
    public static TradeCheck Check(Career c, int from, int to,
                                   IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get)
    {
        var blocks = new List<string>();
        var notes  = new List<string>();
        var league = c.League;
        int year   = c.State.Year;
        int human  = c.State.UserTeamId;

        // Cuándo se puede cambiar: en temporada regular y, ya terminada esta, en el receso. Los playoffs y el draft no.
        if (!WindowOpen(c.State))
            blocks.Add(c.State.Phase == SeasonPhase.Regular
                ? $"El cierre de cambios fue en la J{DeadlineJornada}. Vuelve a abrir en el receso."
                : "No hay cambios durante la postemporada ni el draft.");

        if (give.Count > MaxPieces || get.Count > MaxPieces)
            blocks.Add($"Máximo {MaxPieces} piezas por lado.");

        // Clásico: no se negocia un equipo que se odia, sea quien sea quien propone.
        if (Rivalries.Level(c.State, from, to) == RivalryLevel.Clasico)
            blocks.Add($"Con un clásico no hay cambios: {league.Team(from).Abbr} y {league.Team(to).Abbr} no negocian.");

        // Una pieza que está en un cambio pendiente no se puede mover otra vez.
        foreach (var x in give.Concat(get))
            if (HumanTrades.Locked(c, x))
                blocks.Add("Una de las piezas está en un cambio que el comisionado aún puede vetar.");

        foreach (var x in give) if (Holder(c, x) != from) blocks.Add("Una de las piezas ya no es de quien la ofrece.");
        foreach (var x in get)  if (Holder(c, x) != to)   blocks.Add("Una de las piezas ya no es de quien la ofrece.");

        foreach (var x in give.Concat(get).Where(x => x.IsPlayer))
            if (league.Player(x.PlayerId).Status is not (PlayerStatus.Active or PlayerStatus.Cantera))
                blocks.Add(league.Player(x.PlayerId).FullName + " no está disponible.");

        // Stops early so that the roster checks never run on pieces that are missing, locked,
        // unavailable or held by someone else. Duplicate messages, such as one per locked piece,
        // are collapsed here only.
        if (blocks.Count > 0) return new TradeCheck(blocks.Distinct().ToList(), notes);

        foreach (var (src, outSide, inSide) in new[] { (from, give, get), (to, get, give) })
        {
            var team    = league.Team(src);
            bool human_ = src == human;
            var outIds  = outSide.Where(x => x.IsPlayer).Select(x => x.PlayerId).ToHashSet();
            var incoming = inSide.Where(x => x.IsPlayer).Select(x => league.Player(x.PlayerId)).ToList();
            // Only incoming Active players join the 25-man roster. Incoming Cantera players are
            // counted against the Sub-23 instead.
            var remain  = league.ActiveRoster(src).Where(p => !outIds.Contains(p.Id)).Concat(
                          incoming.Where(p => p.Status == PlayerStatus.Active)).ToList();   // el Sub-23 aterriza en el Sub-23

            // Only incoming Cantera players under 24 count toward the Sub-23 limit of 15. Older
            // Cantera arrivals count toward neither total.
            int spSub = RosterAI.Sub23Squad(league, src, year).Count(p => !outIds.Contains(p.Id)) +
                        incoming.Count(p => p.Status == PlayerStatus.Cantera && p.Age(year) < LeagueGenerator.Sub23AgeOut);

            // Una nómina que pase el presupuesto del equipo bloquea el cambio.
            int payroll = PayrollAfter(league, src, from, give, get);
            if (payroll > team.Budget)
                blocks.Add(human_
                    ? $"Tu nómina quedaría en {PlayerText.Cup(payroll)}: pasa el tope de {PlayerText.Cup(team.Budget)}."
                    : $"La nómina de {team.Abbr} quedaría en {PlayerText.Cup(payroll)}: pasa el tope de {PlayerText.Cup(team.Budget)}.");

            int total  = remain.Count;
            int pitch  = remain.Count(p => p.IsPitcher);
            int catchC = remain.Count(p => p.Position == Position.C);

            // Going over 25 or below the minimums is only a note, never a block. AiFix or the user
            // has to repair the roster afterwards.
            if (total > RosterAI.RosterMax)
                notes.Add(human_
                    ? $"Quedarás con {total} en el roster: baja al Sub-23 o libera a {total - RosterAI.RosterMax} antes de la próxima jornada."
                    : $"{team.Abbr} bajará al Sub-23 o liberará a {total - RosterAI.RosterMax} para volver a {RosterAI.RosterMax}.");

            var need = new List<string>();
            if (pitch < RosterAI.MinPitchers)      need.Add($"{pitch} lanzadores (mín. {RosterAI.MinPitchers})");
            if (total - pitch < RosterAI.MinHitters) need.Add($"{total - pitch} de posición (mín. {RosterAI.MinHitters})");
            if (catchC < RosterAI.MinCatchers)      need.Add($"{catchC} receptor{(catchC == 1 ? "" : "es")} (mín. {RosterAI.MinCatchers})");
            if (need.Count > 0)
                notes.Add(human_
                    ? "Quedarás con " + string.Join(", ", need) + ": sube del Sub-23 o firma un agente libre antes de la próxima jornada."
                    : $"{team.Abbr} quedará con " + string.Join(", ", need) + ": subirá del Sub-23 o firmará a un reemplazo.");

            if (spSub > LeagueGenerator.Sub23Max)
                notes.Add(human_
                    ? $"Tu Sub-23 quedará con {spSub}: libera a {spSub - LeagueGenerator.Sub23Max} antes de la próxima jornada."
                    : $"{team.Abbr} liberará {spSub - LeagueGenerator.Sub23Max} del Sub-23 para volver a {LeagueGenerator.Sub23Max}.");

        }

        // Avisos sobre las personas: el Líder que se va y lo que trae quien llega.
        foreach (var lost in give.Where(x => x.IsPlayer).Select(x => league.Player(x.PlayerId))
                                .Where(p => p.Personality == Personality.Lider))
            notes.Add(from == human ? $"{lost.FullName} es Líder: cambiarlo baja la moral del equipo."
                                    : $"{lost.FullName} es Líder de {league.Team(from).Abbr}.");
        foreach (var p in get.Where(x => x.IsPlayer).Select(x => league.Player(x.PlayerId)))
        {
            if (p.Contract.Promise != Promise.Ninguna)
                notes.Add($"{p.FullName} llega con promesa de " + (p.Contract.Promise == Promise.Titular ? "titular" : "rotación") + ": viaja con su contrato.");
            if (p.Status == PlayerStatus.Active && p.Contract.Years == 1)
                notes.Add($"A {p.FullName} le queda 1 año de contrato.");
        }

        // Blocks added in the roster loop are returned without being deduplicated.
        return new TradeCheck(blocks, notes);
    }

    // ===================== EVALUACIÓN =====================

    public static TradeEval Evaluate(Career c, int rival, IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get)
    {
        int me = c.State.UserTeamId;
        var check = Check(c, me, rival, give, get);
        // Check runs first, so an empty offer still carries its validation result alongside the
        // prompt.
        if (give.Count == 0 || get.Count == 0)
            return new TradeEval(0, TradeInterest.Ninguno,
                give.Count == 0 && get.Count == 0 ? "Arma la oferta: elige qué ofreces y qué pides."
                : get.Count == 0 ? "¿Y qué quieres a cambio?" : "Así no. ¿Qué pones tú sobre la mesa?", check);

        // The ratio is taken from the rival's side: the rival gets what the user gives.
        double r = Ratio(c, rival, me, give, get);
        return new TradeEval(r, Band(r), Phrase(c, rival, give, get, r), check);
    }

    static string Phrase(Career c, int rival, IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get, double ratio)
    {
        var league = c.League;
        int payroll = PayrollAfter(league, rival, rival, get, give);
        // The payroll excuse is used only for a losing ratio, so a welcome offer is never refused
        // on salary in the text.
        if (ratio < 1.0 && payroll > Market.Ceiling(league.Team(rival), c.IsHuman(rival)))
            return "No tenemos espacio en la nómina para ese salario.";

        var want   = get.Where(x => x.IsPlayer).Select(x => league.Player(x.PlayerId)).OrderByDescending(p => p.Overall).FirstOrDefault();
        var aging  = give.Where(x => x.IsPlayer).Select(x => league.Player(x.PlayerId)).FirstOrDefault(p => p.Age(c.State.Year) >= 33);
        return Band(ratio) switch
        {
            TradeInterest.Frio    => aging != null ? aging.FullName + " tiene muchos años para nuestro proyecto."
                                     : want != null ? "Por " + want.FullName + " tienes que poner mucho más."
                                     : "Ese pick vale más de lo que ofreces.",
            TradeInterest.Tibio   => "Nos acercamos. Añade algo pequeño, un prospecto o un pick, y hablamos.",
            _                     => "Trato justo. Si lo propones, firmamos.",
        };
    }

    // ===================== EJECUCIÓN =====================

    /// <summary>Mueve las piezas, lo apunta en el historial y pone en regla a los equipos de la IA. Devuelve lo que hicieron.</summary>
    public static List<string> Execute(Career c, int from, int to,
                                       IReadOnlyList<TradePiece> give, IReadOnlyList<TradePiece> get)
    {
        var league = c.League;
        // The trade is logged before any piece moves, so the history sees the holders and pick
        // owners as they were before the trade.
        c.History.LogTrade(c, from, to, give, get);

        var moves = new[] { (from, to, give), (to, from, get) };
        foreach (var (src, other, pieces) in moves)
        {
            var team = league.Team(src);
            // The counterpart is what src receives: get for from and give for to.
            string counterpart = Describe(c, src == from ? get : give);

            foreach (var x in pieces)
            {
                // A pick moves by writing its new owner into PickOwners. Its key comes from
                // TradePiece.Key, which must match the PickKey format for Owner to find it.
                if (!x.IsPlayer) { c.State.Trades.PickOwners[x.Key] = other; continue; }

                var p = league.Player(x.PlayerId);
                // Sale de la alineación, la rotación y el cierre de su antiguo equipo.
                team.LineupOverride?.RemoveAll(s => s.PlayerId == p.Id);
                team.RotationOverride?.Remove(p.Id);
                if (team.CloserOverride == p.Id) team.CloserOverride = null;
                p.TeamId = other;
                p.Benched = 0;

                league.History?.Log(PlayerEventKind.Traded, p, other, src, 0,
                    $"Cambiado de {team.Abbr} a {league.Team(other).Abbr} por {counterpart}");

                // Perder a un Líder le sienta mal al vestuario que deja.
                if (p.Personality == Personality.Lider)
                    foreach (var m in league.Players.Values.Where(q => q.TeamId == src && q.Status is PlayerStatus.Active or PlayerStatus.Cantera))
                        m.Morale = Math.Clamp(m.Morale - LiderMoraleHit, 0, 100);
            }
        }

        // Un pick que vuelve a su equipo de origen no necesita entrada.
        foreach (var kv in c.State.Trades.PickOwners.Where(kv => kv.Key.EndsWith($"-{kv.Value}", StringComparison.Ordinal)).ToList())
            c.State.Trades.PickOwners.Remove(kv.Key);

        var notes = new List<string>();
        foreach (var src in new[] { from, to })
        {
            // Only AI teams are auto-repaired. Human teams are left to act on the Check notes and
            // UserIssues.
            if (!c.IsHuman(src))
                notes.AddRange(AiFix(c, src));
        }

        // Las ofertas que ya no se pueden cumplir caducan.
        foreach (var o in c.State.Trades.Offers.Where(o => o.Status == OfferStatus.Nueva))
            if (!Still(c, o)) o.Status = OfferStatus.Caducada;

        // Must run after the rotation and closer overrides change so that derived roles are
        // rebuilt.
        c.InvalidateEnvironment();     // los roles de rotación y relevo cambiaron
        return notes;
    }

    static bool Still(Career c, TradeOffer o) =>
        o.Give.All(x => Holder(c, x) == o.FromTeamId) && o.Get.All(x => Holder(c, x) == o.ToTeamId);

    /// <summary>Deja en regla la plantilla de un equipo de la IA tras un cambio.</summary>
    public static List<string> AiFix(Career c, int teamId)
    {
        var league = c.League;
        var team = league.Team(teamId);
        int year = c.State.Year;
        var notes = new List<string>();

        foreach (var p in c.TrimSub23(teamId))
            notes.Add($"{team.Abbr} libera a {p.FullName} ({PositionInfo.Abbr(p.Position)}) del Sub-23.");

        var fromCantera = new List<Player>();
        foreach (var p in RosterAI.Fill(league, team, year, c.Rng, false, fromCantera))
            notes.Add($"{team.Abbr} sube a {p.FullName} ({PositionInfo.Abbr(p.Position)}) al roster.");
        foreach (var p in fromCantera)
            notes.Add($"{team.Abbr} libera a {p.FullName} ({PositionInfo.Abbr(p.Position)}).");

        // Más de 25: baja o libera al que sobra (el más flojo que no rompa el mínimo) hasta llegar a 25.
        while (league.ActiveRoster(teamId).Count() > RosterAI.RosterMax)
        {
            // Picks the weakest player whose removal keeps the minimums. The roster is queried
            // again on every pass because the previous removal changed it.
            var out_ = league.ActiveRoster(teamId).Where(x => !BreaksMinimum(league, teamId, x)).OrderBy(x => x.Overall).FirstOrDefault();
            // Breaking out here avoids an endless loop when every candidate would break a minimum,
            // and can leave the roster above 25.
            if (out_ == null) break;   // no se puede más sin romper el mínimo: el comisionado decide
            // A player under 24 goes down only if the Sub-23 has room below 15. Otherwise he is
            // released.
            if (out_.Age(year) < LeagueGenerator.Sub23AgeOut && RosterAI.Sub23Squad(league, teamId, year).Count() < LeagueGenerator.Sub23Max)
            {
                out_.Status = PlayerStatus.Cantera;
                league.History?.Log(PlayerEventKind.SentDown, out_, teamId, 0, 0, "Baja al Sub-23");
                notes.Add($"{team.Abbr} baja a {out_.FullName} ({PositionInfo.Abbr(out_.Position)}) al Sub-23.");
            }
            else { Market.Release(league, team, out_); notes.Add($"{team.Abbr} libera a {out_.FullName} ({PositionInfo.Abbr(out_.Position)})."); }
            team.LineupOverride?.RemoveAll(s => s.PlayerId == out_.Id);
            team.RotationOverride?.Remove(out_.Id);
            if (team.CloserOverride == out_.Id) team.CloserOverride = null;
        }
        return notes;
    }

    /// <summary>Salir de un jugador no puede dejar al equipo por debajo de los mínimos (spec-15 §8).</summary>
    public static bool BreaksMinimum(League league, int teamId, Player p)
    {
        var roster = league.ActiveRoster(teamId).ToList();
        int pitchers   = roster.Count(x => x.IsPitcher);
        int catchers   = roster.Count(x => x.Position == Position.C);
        // The test uses the current roster including p, so at exactly 11 pitchers, 12 position
        // players or 2 catchers, removing one would go below the minimum.
        if (p.IsPitcher) return pitchers <= RosterAI.MinPitchers;
        return roster.Count - pitchers <= RosterAI.MinHitters || (p.Position == Position.C && catchers <= RosterAI.MinCatchers);
    }

    /// <summary>Lo que hay que arreglar antes de la próxima jornada, para caminos que no pasan por la mesa de Cambios.</summary>
    public static List<string> UserIssues(Career c)
    {
        var league = c.League;
        int human = c.State.UserTeamId;
        var roster = league.ActiveRoster(human).ToList();
        int pitchers   = roster.Count(x => x.IsPitcher);
        int catchers   = roster.Count(x => x.Position == Position.C);

        var issues = new List<string>();
        if (roster.Count > RosterAI.RosterMax)
            issues.Add($"Tienes {roster.Count} en el roster: baja o libera a {roster.Count - RosterAI.RosterMax}.");
        if (catchers < RosterAI.MinCatchers)
            issues.Add($"Te falta{(RosterAI.MinCatchers - catchers > 1 ? "n" : "")} {RosterAI.MinCatchers - catchers} receptor{(RosterAI.MinCatchers - catchers > 1 ? "es" : "")}: sube uno del Sub-23 o firma uno.");
        if (pitchers < RosterAI.MinPitchers)
            issues.Add($"Tienes {pitchers} lanzadores (mín. {RosterAI.MinPitchers}): sube del Sub-23.");
        if (roster.Count - pitchers < RosterAI.MinHitters)
            issues.Add($"Tienes {roster.Count - pitchers} jugadores de posición (mín. {RosterAI.MinHitters}): sube del Sub-23.");
        // The Sub-23 excess is not reported in preseason. The total shown is 15 plus the excess.
        if (c.State.Phase != SeasonPhase.Preseason && c.Sub23Excess is var exc and > 0)
            issues.Add($"Tu Sub-23 tiene {LeagueGenerator.Sub23Max + exc}: libera a {exc}.");
        return issues;
    }

    /// <summary>
    /// Intercambio armado desde el origen: escoge qué interesa de <paramref name="to"/> y busca contrapartida en
    /// <paramref name="from"/>. Sirve para las ofertas a los equipos humanos y, con otros umbrales, para los
    /// cambios entre IAs.
    /// </summary>
    public static (List<TradePiece> Give, List<TradePiece> Get)? MakeOffer(Career c, int from, int to, int? wantId,
                                                                           double minRatio, double maxRatio, Rng rng)
    {
        var league = c.League; int year = c.State.Year;

        // With no wantId, the top 8 of the target roster by value are shuffled, so the order tried
        // is random among them.
        var wants = league.ActiveRoster(to).Where(p => wantId == null || p.Id == wantId)
            .OrderByDescending(p => Value(league, p, from, year)).Take(wantId == null ? 8 : 1).ToList();
        rng.Shuffle(wants);

        foreach (var want in wants)
        {
            double wv = Value(league, want, from, year);
            // Offered pieces match the wanted player's type. A catcher is matched only by
            // catchers, and a non-catcher by any non-catcher position player.
            var give = league.ActiveRoster(from)
                .Where(q => want.IsPitcher ? q.IsPitcher : !q.IsPitcher &&
                            (q.Position == want.Position || (want.Position != Position.C && q.Position != Position.C)))
                .Select(q => (Player: q, Ratio: wv / (Value(league, q, from, year) * Endowment + 3)))
                .Where(x => x.Ratio >= minRatio && x.Ratio <= maxRatio)
                .OrderByDescending(x => Value(league, x.Player, from, year)).ToList();

            foreach (var g in give)
            {
                var pack = new List<TradePiece> { TradePiece.Of(g.Player) };
                var get  = new List<TradePiece> { TradePiece.Of(want) };

                // Un pick de relleno, el más barato, si con él el paquete sigue dentro del listón de quien ofrece.
                var extra = PicksOwnedBy(c.State, league, from).OrderBy(p => PickValue(league, p, PickYears(c.State)[0])).FirstOrDefault();
                // The filler pick is kept only if the ratio stays above both 93% of minRatio and
                // Warm.
                if (extra != null && Ratio(c, from, to, get, pack.Append(extra).ToList()) >= Math.Max(minRatio * 0.93, Warm))
                    pack.Add(extra);
                // Tolerates dropping to 90% of minRatio after the pick, below the filter used to
                // build the candidates.
                if (Ratio(c, from, to, get, pack) < minRatio * 0.90) continue;
                if (!Check(c, from, to, pack, get).Ok) continue; // el cambio tiene que pasar la validación
                return (pack, get);
            }
        }
        return null;
    }

    /// <summary>Caducan las ofertas viejas, llega alguna oferta a los humanos y, de vez en cuando, un cambio entre las propias IAs.</summary>
    public static void DailyAi(Career c)
    {
        var state = c.State;
        if (!WindowOpen(state)) return;
        // The seed depends on year, jornada and the saved RNG state, so the same day with the same
        // state reproduces the same AI decisions. The cast to ulong happens before the
        // multiplication.
        var rng = new Rng((ulong)(state.Year * 1000 + state.Jornada) * 2654435761UL ^ 8011237UL ^ state.RngState);

        foreach (var o in state.Trades.Offers.Where(o => o.Status == OfferStatus.Nueva))
            if (state.Jornada - o.Jornada > 6 || !Still(c, o)) o.Status = OfferStatus.Caducada;

        foreach (int h in c.Humans)
            if (rng.Chance(1.0 / 7.0)) OfferTo(c, h, rng);   // una oferta a la semana por equipo humano
        if (rng.Chance(0.06)) AiToAi(c, rng);                // lo mínimo para que el mundo no sea un roster congelado
    }

    /// <summary>La oferta de un rival al equipo del usuario.</summary>
    public static TradeOffer? OfferToUser(Career c, Rng rng) => OfferTo(c, c.State.UserTeamId, rng);

    /// <summary>La oferta de un equipo de la IA a un equipo humano: queda en Cambios y llega como noticia.</summary>
    public static TradeOffer? OfferTo(Career c, int me, Rng rng)
    {
        var league = c.League;
        var others = league.Teams.Where(t => !c.IsHuman(t.Id)).ToList();
        // There must be at least one AI team to pick from.
        var from = rng.Pick(others);

        var wants = league.ActiveRoster(me).OrderByDescending(p => Value(league, p, from.Id, c.State.Year))
            .Skip(2).Take(10).ToList();                      // no se le pide lo mejor: se le ataca una pieza
        if (wants.Count == 0) return null;

        var want = rng.Pick(wants);
        // The AI asks for a ratio between 1.12 and 1.80 in its own favour, so offers to humans
        // always lean toward the AI.
        var pack = MakeOffer(c, from.Id, me, want.Id, 1.12, 1.80, rng);
        if (pack == null) return null;                       // no hay nada que ofrecerle por él

        var o = new TradeOffer { Id = c.State.Trades.NextOfferId++, FromTeamId = from.Id, ToTeamId = me,
                                 Give = pack.Value.Give, Get = pack.Value.Get, Jornada = c.State.Jornada,
                                 Phase = c.State.Phase, Status = OfferStatus.Nueva };
        c.State.Trades.Offers.Insert(0, o);
        // Newest offers are inserted first, so the trim drops the oldest once there are more than
        // 40.
        if (c.State.Trades.Offers.Count > 40) c.State.Trades.Offers.RemoveRange(40, c.State.Trades.Offers.Count - 40);
        c.AddNews("Oferta de " + from.Province,
                  $"{from.Province} te ofrece {Describe(c, o.Give)} por {Describe(c, o.Get)}. " +
                  "Ábrela en Cambios para aceptarla, rechazarla o ajustarla.", "CAMBIOS", null, false, me);
        return o;
    }

    /// <summary>El mundo bulle aunque el comisionado no cambie a nadie (spec-15 §10).</summary>
    public static bool AiToAi(Career c, Rng rng)
    {
        var league = c.League;
        var teams = league.Teams.Where(t => !c.IsHuman(t.Id)).ToList();
        var from = rng.Pick(teams);
        // Needs at least two AI teams, otherwise the list to pick from is empty.
        var to   = rng.Pick(teams.Where(t => t.Id != from.Id).ToList());

        var made = MakeOffer(c, from.Id, to.Id, null, 0.95, 1.20, rng);     // el receptor debe estar a ≥85%
        if (made == null) return false;
        var (give, get) = made.Value;

        // The receiving AI must value the deal at 85% or more on its own side. MakeOffer only
        // checked the offering side.
        if (Ratio(c, to.Id, from.Id, give, get) < 0.85) return false;
        // The story is built before Execute, because afterwards Describe would show the pick
        // holders as they are after the trade.
        string story = $"{from.Province} envía {Describe(c, give)} a {to.Province} por {Describe(c, get)}.";
        var notes = Execute(c, from.Id, to.Id, give, get);
        c.AddNews("Cambio: " + from.Abbr + " y " + to.Abbr,
                  story + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""), "CAMBIOS", null, true, null);
        return true;
    }

    // ===================== TEXTO =====================

    public static string Describe(Career c, IEnumerable<TradePiece> pieces) =>
        string.Join(" y ", pieces.Select(x => x.IsPlayer
            ? $"{c.League.Player(x.PlayerId).FullName} ({PositionInfo.Abbr(c.League.Player(x.PlayerId).Position)})"
            : $"el pick R{x.Round} {x.Year}{(x.OriginalTeamId != Holder(c, x) ? " (de " + c.League.Team(x.OriginalTeamId).Abbr + ")" : "")}"));
}
