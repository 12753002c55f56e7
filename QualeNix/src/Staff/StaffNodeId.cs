/*
 * Gives each skill-tree node a fixed integer, in five column blocks of consecutive values: 1–20,
 * 21–40, 41–60, 61–68 and 69–80. The JSON converter reads and writes member names, so renaming a
 * member breaks saved data but renumbering does not. The explicit numbers matter only where the
 * enum is converted to or from an integer.
 */
using System.Text.Json.Serialization;

namespace QualeNix.Staff;

// Identificador estable de cada nodo del árbol de habilidades.
// Cada nodo tiene una clave única.
[JsonConverter(typeof(JsonStringEnumConverter<StaffNodeId>))]
public enum StaffNodeId
{
    /// <summary>
    /// Zero is the enum's default, so an unset field or a default-initialized variable reads as
    /// None instead of a real node.
    /// </summary>
    None = 0,

    // ── Col 1 — Club ────────────────────────────────────────────────────
    VestuarioUnido = 1,
    ManoDura = 2,
    PromesaEsPromesa = 3,
    CharlaDeNovatos = 4,
    SinEstrellas = 5,
    Paciencia = 6,
    PuertasAbiertas = 7,
    EscuelaDeNovatos = 8,
    CafeConElEquipo = 9,
    Rutina = 10,
    CharlaEnElDugout = 11,
    HorarioFijo = 12,
    PunoDeHierro = 13,
    PlanDeReceso = 14,
    QuimicaDeGrupo = 15,
    CuerpoSano = 16,
    BancaTranquila = 17,
    PadreDelEquipo = 18,
    ElQueManda = 19,
    PalabraDeDirector = 20,

    // ── Col 2 — Izquierda · Pitcheo ─────────────────────────────────────
    TallerLanzadores = 21,
    BrazoDeGoma = 22,
    BrazoEterno = 23,
    ControlFino = 24,
    RolClaro = 25,
    Agarre = 26,
    HieloEnElBrazo = 27,
    EscuelaDeVeteranos = 28,
    Respeto = 29,
    PiernasDeLanzador = 30,
    CharlaDeBullpen = 31,
    CanteraDeBrazos = 32,
    BullpenUnido = 33,
    RectaViva = 34,
    Reposo = 35,
    BullpenDePractica = 36,
    Confianza = 37,
    FabricaDeBrazos = 38,
    Hierro = 39,
    BrazoDeHierro = 40,

    // ── Col 3 — Derecha · Bateo ─────────────────────────────────────────
    JaulaDeBateo = 41,
    PiernasFrescas = 42,
    EscuelaDePoder = 43,
    GuanteYBrazo = 44,
    EstrellasContentas = 45,
    TeeDeContacto = 46,
    BuenAmbiente = 47,
    Fuerza = 48,
    CharlaDeCajon = 49,
    PiernasDeAtleta = 50,
    TurnosParaTodos = 51,
    JaulaLlena = 52,
    BancaViva = 53,
    BrazoDeJardinero = 54,
    DugoutEncendido = 55,
    SwingDeVerano = 56,
    Camerino = 57,
    ProfeDeVeteranos = 58,
    AtletaCompleto = 59,
    FabricaDeJonrones = 60,

    // ── Col 4 — Scout derecha ───────────────────────────────────────────
    RedDeProvincias = 61,
    /// <summary>
    /// This column has only eight nodes (61–68), so the next column starts at 69 rather than 81.
    /// </summary>
    LibretaDeRivales = 62,
    Olfato = 63,
    MapaDeLaIsla = 64,
    LosMios = 65,
    Cuaderno = 66,
    CharlaConLosChamacos = 67,
    Video = 68,

    // ── Col 5 — Scout izquierda ─────────────────────────────────────────
    PromesasContentas = 69,
    ArchivoDeRivales = 70,
    InformeAlVestuario = 71,
    GiraDeDraft = 72,
    OjoClinico = 73,
    ContactosEnLaEide = 74,
    EntrenadorDelSub23 = 75,
    SegundaGira = 76,
    Fogueo = 77,
    OjoDeAguila = 78,
    ArchivoCompleto = 79,
    /// <summary>
    /// 80 is the highest value in use. A new node should take an unused number so that no existing
    /// value gets a second meaning.
    /// </summary>
    DiamanteEnBruto = 80,
}
