/*
 * Turns the staff tree nodes owned by every staff member into one set of numeric modifiers and
 * flags, then answers per-player questions about growth and attribute extras. Build collects all
 * owned nodes and runs two passes over them. Set applies fixed-level nodes, mostly by keeping the
 * larger boost or the smaller cut. Stack then adds or multiplies onto whatever Set left. Growth
 * and Extra only read the fields, combining age, role and status groups into a capped multiplier
 * or an additive attribute bonus. Build always starts from a new instance holding the defaults.
 */
using QualeNix.Models;
using System.Collections.Generic;
using System.Linq;

namespace QualeNix.Staff;

/// <summary>What a directorate does to the world: deal offers, player growth and
/// development, injuries, rest and scouting. Rebuilt from every member's owned
/// nodes on each build. Multipliers above 1 boost, below 1 cut.</summary>
public sealed class StaffMods
{
    /// <summary>
    /// Growth applies this last, after the role raise has been multiplied by the already capped
    /// age/season stack.
    /// </summary>
    public const double MaxGrowth = 1.35;          // ceiling of the whole growth multiplier
    /// <summary>
    /// Caps only the product of the rookie, 25-27, 22-27 and under-27 factors; the role raises sit
    /// outside it, so the total can pass 1.20 up to MaxGrowth.
    /// </summary>
    public const double DirectorMaxGrowth = 1.20;  // ceiling of the age/season stack
    public const double MinLossScale = 0.30;

    // growth multipliers by group (1 = default)
    public double YoungPitchers = 1, YoungBatters = 1;  // <= 24
    public double Rookies = 1;                          // debut season
    public double Sub23 = 1;                            // Cantera
    public double Mid25To27 = 1;                        // everyone 25-27
    public double Mid22To27 = 1;                        // everyone 22-27
    public double Under27 = 1;                          // 27 and under
    public double Pitchers25To27 = 1;                   // pitchers 25-27
    public double YoungRoster = 1;                      // active roster, <= 23 (Fogueo)
    public double Bonchero = 1;                         // Bonchero personality
    /// <summary>
    /// Growth returns these directly for a negative roll, with no cap or floor.
    /// </summary>
    public double AgingPitchers = 1, AgingBatters = 1;  // < 1 weakens decline
    /// <summary>
    /// Extra reads these as 1 minus the fade, so the default 1 gives no sustain and 0 gives the
    /// full bonus.
    /// </summary>
    public double SpeedFade = 1, ArmFade = 1, StaminaFade = 1; // < 1 weakens decline of Speed/Arm/Stamina
    /// <summary>
    /// Each starts at 1 and is only lowered here, by Min in Set or by multiplying in Stack.
    /// </summary>
    public double LossAll = 1, LossPitchers = 1, LossBatters = 1, LossYoung = 1, Bench = 1, EstrellaBench = 1, EstrellaClash = 1;
    /// <summary>
    /// These start from the Draft defaults; Set raises them only to a higher node level, then Stack
    /// adds 0.05 for each owned map or tour node.
    /// </summary>
    public double PoolAway = Development.Draft.KnowledgeAway;
    public double PoolHome = Development.Draft.KnowledgeHome;
    public double Learn = 1;
    /// <summary>
    /// Only lowered here: by Min in Set, then multiplied down in Stack.
    /// </summary>
    public double InjuryPitchers = 1, InjuryBatters = 1, InjuryLengthPitchers = 1, InjuryLengthBatters = 1;

    // chemistry and morale floors
    public double ChemFloor;
    public double MoraleFloor;
    /// <summary>
    /// Purely additive: every occurrence of a chemistry node adds in either pass, so the same node
    /// owned by two members counts twice.
    /// </summary>
    public double ChemBonus;
    public bool BumpPitcher, BumpBatter, BumpSub23;
    public bool RookieBenchFree;                      // Los Míos
    public bool RegionFree;                           // Puertas abiertas
    public bool TitularPromiseFree, RotationPromiseFree; // Promesa es promesa / Rol claro
    public bool SeesPotential;                        // scouting sees POT exact
    /// <summary>
    /// Additive like ChemBonus; a repeated node adds again.
    /// </summary>
    public double Rest;
    public double RestPitchers, RestBatters, RestYoung;
    public double RestVetPitchers;                   // Respeto
    public double RivalFloor;                        // Archivo/Conocimiento
    /// <summary>
    /// Additive points that Extra returns; zero unless a node is owned. Movement and Contact grow
    /// only in Stack, the others are set by Max.
    /// </summary>
    public double ControlExtra, MovementExtra, ContactExtra, FieldArmExtra, PowerExtra24, PowerExtra27;

    /// <summary>Rival floor at Archivo and at Conocimiento.</summary>
    public const double RivalFloorArchivo = 0.35;
    /// <summary>
    /// Set keeps the larger, so owning both archive nodes leaves 0.60.
    /// </summary>
    public const double RivalFloorKnowledge = 0.60;

    /// <summary>
    /// Every Set must finish before any Stack runs, because stacking nodes build on the level a
    /// fixed node chose. Example: TallerLanzadores with BullpenDePractica gives YoungPitchers 1.10
    /// + 0.03 = 1.13; in the reverse order, Max(1.03, 1.10) would drop the stacked 0.03.
    /// </summary>
    public static StaffMods Build(IEnumerable<StaffMember> staff)
    {
        var m = new StaffMods();
        // All members' owned lists are flattened with duplicates kept, then materialized so both
        // passes walk the same sequence.
        var owned = staff.SelectMany(s => s.Owned).ToList();
        foreach (StaffNodeId id in owned)
            m.Set(id);
        foreach (StaffNodeId id in owned)
            m.Stack(id);
        return m;
    }

    /// <summary>
    /// Fixed-level nodes. Most cases take Max of a boost or Min of a cut, so a node owned twice, or
    /// a weaker and a stronger node on one field, keeps the stronger value; the += cases add once
    /// per occurrence. Ids not listed change nothing.
    /// </summary>
    void Set(StaffNodeId id)
    {
        switch (id)
        {
            case StaffNodeId.VestuarioUnido:
                ChemBonus += 5;
                break;
            case StaffNodeId.ManoDura:
                // Evaluates to about 1.167.
                Bonchero = System.Math.Max(Bonchero, 1.5 - 10.0 / 30);
                break;
            case StaffNodeId.PromesaEsPromesa:
                TitularPromiseFree = true;
                break;
            case StaffNodeId.SinEstrellas:
                EstrellaClash = System.Math.Min(EstrellaClash, 0.5);
                break;
            case StaffNodeId.Paciencia:
                Mid22To27 = System.Math.Max(Mid22To27, 1.05);
                break;
            case StaffNodeId.PuertasAbiertas:
                RegionFree = true;
                break;
            case StaffNodeId.EscuelaDeNovatos:
                Rookies = System.Math.Max(Rookies, 1.15);
                break;
            case StaffNodeId.HorarioFijo:
                Mid25To27 = System.Math.Max(Mid25To27, 1.2);
                break;
            case StaffNodeId.PunoDeHierro:
                LossAll = System.Math.Min(LossAll, 0.5);
                break;
            case StaffNodeId.PadreDelEquipo:
                ChemFloor = System.Math.Max(ChemFloor, 40);
                break;
            case StaffNodeId.ElQueManda:
                MoraleFloor = System.Math.Max(MoraleFloor, 40);
                break;
            case StaffNodeId.PalabraDeDirector:
                Rest += 6;
                break;
            case StaffNodeId.TallerLanzadores:
                YoungPitchers = System.Math.Max(YoungPitchers, 1.10);
                break;
            case StaffNodeId.BrazoDeGoma:
                InjuryPitchers = System.Math.Min(InjuryPitchers, 0.75);
                break;
            case StaffNodeId.BrazoEterno:
                AgingPitchers = System.Math.Min(AgingPitchers, 0.75);
                break;
            case StaffNodeId.ControlFino:
                ControlExtra = System.Math.Max(ControlExtra, ControlFino);
                break;
            case StaffNodeId.RolClaro:
                RotationPromiseFree = true;
                break;
            case StaffNodeId.EscuelaDeVeteranos:
                Pitchers25To27 = System.Math.Max(Pitchers25To27, 1.12);
                break;
            case StaffNodeId.Respeto:
                RestVetPitchers += 5;
                break;
            case StaffNodeId.CanteraDeBrazos:
                YoungPitchers = System.Math.Max(YoungPitchers, CanteraDeBrazos);
                break;
            case StaffNodeId.BullpenUnido:
                LossPitchers = System.Math.Min(LossPitchers, 0.5);
                break;
            case StaffNodeId.FabricaDeBrazos:
                BumpPitcher = true;
                break;
            case StaffNodeId.Hierro:
                InjuryPitchers = System.Math.Min(InjuryPitchers, 0.5);
                InjuryLengthPitchers = System.Math.Min(InjuryLengthPitchers, 0.5);
                break;
            case StaffNodeId.BrazoDeHierro:
                AgingPitchers = System.Math.Min(AgingPitchers, 0.5);
                // Zero outright, so a later halving in Stack keeps it at 0 and Extra gives
                // pitchers the full stamina sustain from 32.
                StaminaFade = 0.0;
                break;
            case StaffNodeId.JaulaDeBateo:
                YoungBatters = System.Math.Max(YoungBatters, 1.10);
                break;
            case StaffNodeId.PiernasFrescas:
                SpeedFade = System.Math.Min(SpeedFade, 0.5);
                break;
            case StaffNodeId.EscuelaDePoder:
                PowerExtra24 = System.Math.Max(PowerExtra24, EscuelaDePoder);
                break;
            case StaffNodeId.GuanteYBrazo:
                FieldArmExtra = System.Math.Max(FieldArmExtra, GuanteYBrazo);
                break;
            case StaffNodeId.EstrellasContentas:
                EstrellaBench = System.Math.Min(EstrellaBench, 0.5);
                break;
            case StaffNodeId.BuenAmbiente:
                Rest += 3;
                break;
            case StaffNodeId.Fuerza:
                PowerExtra27 = System.Math.Max(PowerExtra27, Fuerza);
                break;
            case StaffNodeId.JaulaLlena:
                YoungBatters = System.Math.Max(YoungBatters, JaulaLlena);
                break;
            case StaffNodeId.BancaViva:
                Bench = System.Math.Min(Bench, 0.5);
                break;
            case StaffNodeId.ProfeDeVeteranos:
                AgingBatters = System.Math.Min(AgingBatters, 0.5);
                break;
            case StaffNodeId.AtletaCompleto:
                // Both fades go to zero, giving the full Speed bonus from 28 and the full Arm
                // bonus from 31 in Extra.
                SpeedFade = 0.0;
                ArmFade = 0.0;
                AgingBatters = System.Math.Min(AgingBatters, 0.75);
                break;
            case StaffNodeId.FabricaDeJonrones:
                BumpBatter = true;
                break;
            case StaffNodeId.RedDeProvincias:
                // If GiraDeDraft is also owned, the higher 0.45 wins whatever the order.
                PoolAway = System.Math.Max(PoolAway, 0.30);
                break;
            case StaffNodeId.LibretaDeRivales:
                Learn = System.Math.Max(Learn, 1.5);
                break;
            case StaffNodeId.Olfato:
                Sub23 = System.Math.Max(Sub23, 1.10);
                break;
            case StaffNodeId.LosMios:
                RookieBenchFree = true;
                break;
            case StaffNodeId.Video:
                Learn = System.Math.Max(Learn, 2.0);
                break;
            case StaffNodeId.PromesasContentas:
                LossYoung = System.Math.Min(LossYoung, 0.5);
                break;
            case StaffNodeId.ArchivoDeRivales:
                RivalFloor = System.Math.Max(RivalFloor, RivalFloorArchivo);
                break;
            case StaffNodeId.InformeAlVestuario:
                ChemBonus += 3;
                break;
            case StaffNodeId.GiraDeDraft:
                PoolAway = System.Math.Max(PoolAway, 0.45);
                break;
            case StaffNodeId.OjoClinico:
                Sub23 = System.Math.Max(Sub23, OjoClinico);
                break;
            case StaffNodeId.ContactosEnLaEide:
                PoolHome = System.Math.Max(PoolHome, 0.70);
                break;
            case StaffNodeId.OjoDeAguila:
                SeesPotential = true;
                break;
            case StaffNodeId.ArchivoCompleto:
                RivalFloor = System.Math.Max(RivalFloor, RivalFloorKnowledge);
                break;
            case StaffNodeId.DiamanteEnBruto:
                BumpSub23 = true;
                break;
        }
    }

    /// <summary>
    /// Cumulative nodes, applied after Set and repeated for each occurrence. Two CharlaEnElDugout
    /// give LossAll 0.85 * 0.85 = 0.7225, or with PunoDeHierro 0.5 * 0.7225 ≈ 0.361. Multiplied
    /// cuts reach zero only where Set already put zero.
    /// </summary>
    void Stack(StaffNodeId id)
    {
        switch (id)
        {
            case StaffNodeId.CharlaDeNovatos:
                Rookies += 0.05;
                break;
            case StaffNodeId.CafeConElEquipo:
                Rest += 2;
                break;
            case StaffNodeId.Rutina:
                // One node cuts the injury rate on both sides.
                InjuryPitchers *= 0.9;
                InjuryBatters *= 0.9;
                break;
            case StaffNodeId.CharlaEnElDugout:
                LossAll *= 0.85;
                break;
            case StaffNodeId.PlanDeReceso:
                Under27 += SmallGrowth;
                break;
            case StaffNodeId.QuimicaDeGrupo:
                ChemBonus += 3;
                break;
            case StaffNodeId.CuerpoSano:
                InjuryLengthPitchers *= 0.85;
                InjuryLengthBatters *= 0.85;
                break;
            case StaffNodeId.BancaTranquila:
                Bench *= 0.8;
                break;
            case StaffNodeId.Agarre:
                MovementExtra += Agarre;
                break;
            case StaffNodeId.HieloEnElBrazo:
                InjuryPitchers *= 0.9;
                break;
            case StaffNodeId.PiernasDeLanzador:
                StaminaFade *= 0.5;
                break;
            case StaffNodeId.CharlaDeBullpen:
                LossPitchers *= 0.85;
                break;
            case StaffNodeId.RectaViva:
                AgingPitchers *= 0.9;
                break;
            case StaffNodeId.Reposo:
                InjuryLengthPitchers *= 0.85;
                break;
            case StaffNodeId.BullpenDePractica:
                YoungPitchers += SmallGrowth;
                break;
            case StaffNodeId.Confianza:
                RestPitchers += 2;
                break;
            case StaffNodeId.TeeDeContacto:
                ContactExtra += TeeDeContacto;
                break;
            case StaffNodeId.CharlaDeCajon:
                LossBatters *= 0.85;
                break;
            case StaffNodeId.PiernasDeAtleta:
                AgingBatters *= 0.9;
                break;
            case StaffNodeId.TurnosParaTodos:
                Bench *= 0.8;
                break;
            case StaffNodeId.BrazoDeJardinero:
                ArmFade *= 0.5;
                break;
            case StaffNodeId.DugoutEncendido:
                RestBatters += 2;
                break;
            case StaffNodeId.SwingDeVerano:
                YoungBatters += SmallGrowth;
                break;
            case StaffNodeId.Camerino:
                ChemBonus += 2;
                break;
            case StaffNodeId.MapaDeLaIsla:
                PoolAway += 0.05;
                break;
            case StaffNodeId.Cuaderno:
                Learn += 0.25;
                break;
            case StaffNodeId.CharlaConLosChamacos:
                RestYoung += 2;
                break;
            case StaffNodeId.EntrenadorDelSub23:
                Sub23 += Sub23Small;
                break;
            case StaffNodeId.SegundaGira:
                PoolAway += 0.05;
                break;
            case StaffNodeId.Fogueo:
                YoungRoster += FogueoSmall;
                break;
        }
    }

    /// Multiplier on a player's growth roll this season: the role and age raises,
    /// times the age/season stack capped at DirectorMaxGrowth, all capped at
    /// MaxGrowth. On decline, the aging cut.
    public double Growth(Player p, int age, int season, double growth)
    {
        // A negative roll is a decline, so the aging cut for the player's side is returned
        // uncapped; a zero roll gets no change.
        if (growth < 0) return p.IsPitcher ? AgingPitchers : AgingBatters;
        if (growth == 0) return 1;
        // raise collects role, status and personality factors; extra collects season and age
        // factors, which are capped together before joining raise.
        double raise = 1, extra = 1;
        // Groups overlap, and every group that matches multiplies in: a 23-year-old Active pitcher
        // gets both YoungPitchers and YoungRoster.
        if (age <= 24) raise *= p.IsPitcher ? YoungPitchers : YoungBatters;
        if (p.Status == PlayerStatus.Cantera) raise *= Sub23;
        if (p.Status == PlayerStatus.Active && age <= 23) raise *= YoungRoster;
        if (age >= 25 && age <= 27 && p.IsPitcher) raise *= Pitchers25To27;
        if (p.Personality == Personality.Bonchero) raise *= Bonchero;
        if (p.DebutSeason == season) extra *= Rookies;
        if (age >= 25 && age <= 27) extra *= Mid25To27;
        if (age >= 22 && age <= 27) extra *= Mid22To27;
        if (age <= 27) extra *= Under27;
        // Example with other factors at 1: a 23-year-old pitcher with YoungPitchers 1.13,
        // Mid22To27 1.05 and Under27 1.03 gets extra 1.0815, under 1.20, then raise 1.13 * 1.0815
        // ≈ 1.222, under the 1.35 cap.
        raise *= System.Math.Min(extra, DirectorMaxGrowth);
        return System.Math.Min(raise, MaxGrowth);
    }

    /// Extra on a visible attribute: the scouting nodes' raises up to 27, and past
    /// 28 the sustain of declining Speed/Arm/Stamina.
    public double Extra(Player p, int age, string attr)
    {
        // Cases are tried in order and the first matching guard returns; IsPitcher keeps pitcher
        // and batter attributes apart, and any other name or age gets 0.
        switch (attr)
        {
            case "Control" when p.IsPitcher && age <= 27: return ControlExtra;
            case "Movement" when p.IsPitcher && age <= 27: return MovementExtra;
            case "Contact" when !p.IsPitcher && age <= 27: return ContactExtra;
            case "Defense" when !p.IsPitcher && age <= 27: return FieldArmExtra;
            case "Arm" when !p.IsPitcher && age <= 27: return FieldArmExtra;
            // Batter Arm gets the scouting raise up to 27, nothing from 28 to 30, and from 31 a
            // value scaled by how far ArmFade was cut: ArmFade 0.5 gives 0.3.
            case "Arm" when !p.IsPitcher && age >= 31: return 0.6 * (1 - ArmFade);
            // Under 25 the better of the two power extras is used, not their sum; 25-27 gets only
            // PowerExtra27, older players 0.
            case "Power" when !p.IsPitcher: return age <= 24 ? System.Math.Max(PowerExtra24, PowerExtra27) : (age <= 27 ? PowerExtra27 : 0);
            // Default SpeedFade 1 yields 0; PiernasFrescas (0.5) yields 0.5, AtletaCompleto (0)
            // yields 1.0.
            case "Speed" when !p.IsPitcher && age >= 28: return 1.0 * (1 - SpeedFade);
            case "Stamina" when p.IsPitcher && age >= 32: return 1.0 * (1 - StaminaFade);
        }
        return 0.0;
    }

    /// Node values.
    public const double CanteraDeBrazos = 1.17;
    public const double JaulaLlena = 1.17;
    public const double OjoClinico = 1.20;
    public const double TeeDeContacto = 0.20;
    public const double ControlFino = 0.10;
    public const double Agarre = 0.05;
    public const double GuanteYBrazo = 0.10;
    public const double Fuerza = 0.30;
    public const double EscuelaDePoder = 0.30;
    /// <summary>
    /// Stack adds this once per owned occurrence to YoungPitchers, YoungBatters or Under27.
    /// </summary>
    public const double SmallGrowth = 0.03;
    public const double Sub23Small = 0.03;
    public const double FogueoSmall = 0.03;

}
