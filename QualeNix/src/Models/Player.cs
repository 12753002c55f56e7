using System.Text.Json.Serialization;
using QualeNix.Sim;

namespace QualeNix.Models;

public sealed class BattingRatings
{
    /// <summary>Contacto = promedio de las versiones (el viejo valor único; DECISIONS.md §19).</summary>
    public int Contact => (ContactL + ContactR + 1) / 2;
    /// <summary>Poder = promedio de las versiones.</summary>
    public int Power => (PowerL + PowerR + 1) / 2;
    /// <summary>La versión del bateador contra un lanzador de esa mano.</summary>
    public int ContactVs(Hand pitcherThrows) => pitcherThrows == Hand.L ? ContactL : ContactR;
    public int PowerVs(Hand pitcherThrows) => pitcherThrows == Hand.L ? PowerL : PowerR;
    /// <summary>
    /// The weights sum to 1.0, so a batter at 50 everywhere scores exactly 50.
    /// </summary>
    public double OffenseScore => 0.41 * Contact + 0.385 * Power + 0.205 * Speed;

    /// <summary>Aplica un delta clampeado por-rating;
    /// f(valor, clave de VER_LO_QUE_ME_SALIO "cuidado con"). Para Ojo, ver Eye abajo.</summary>
    public void Adjust(Func<int, string, int> f)
    {
        // Both hand splits go through the same key, so f must be applied to each side
        // independently and can give them different results.
        ContactL = f(ContactL, "Contact");
        ContactR = f(ContactR, "Contact");
        PowerL = f(PowerL, "Power");
        PowerR = f(PowerR, "Power");
        Speed = f(Speed, "Speed");
        Defense = f(Defense, "Defense");
        Arm = f(Arm, "Arm");
    }

    // DECISIONS.md §19: cada bateador mide Contacto y Poder separados contra
    // pitcheo zurdo y diestro (el split agrega el plato zurdo/diestro del
    // bateador con el pitcheo de la misma mano).
    public int ContactL { get; set; } = 50;
    public int ContactR { get; set; } = 50;
    public int PowerL { get; set; } = 50;
    public int PowerR { get; set; } = 50;
    /// <summary>Se queda como está (estolenbases y todo). DECISIONS.md §13e.</summary>
    public int Speed { get; set; } = 50;
    /// <summary>Fildeo de los jardines (DECISIONS.md §13e): el promedio por puesto
    /// del que juega se usa en los lances batidos (CLAUDE.md §4) centrado en la
    /// neutralidad de liga (= DefensePerfPct medio de MEXDECISIONS.md §37c)
    /// para no crear una vía lateral al ERA.</summary>
    public int Defense { get; set; } = 50;
    /// <summary>Velocidad DE BRAZO de lanzamiento
    /// (decisión del dueño): NO es el Fildeo de los jardines y NO afecta el marcador;
    /// solo se muestra al comprar/firmar el jugador.</summary>
    public int Arm { get; set; } = 50;

    // DECISIONS.md §31f: tercera muestra del batir HBP.
    // DECISIONS.md §19: "existió un cálculo inicial con un tercer skill (ojo), pero a
    // últimas fechas se descartó". El tutorial (VER_LO_QUE_ME_SALIO §1 HBP, §2.5) habla
    // de un "Ojo" en su fórmula del HBP, pero ese propio
    // documento reporta HBP ~3.2%, muy arriba del 0.9% de la liga real; la calibración de MEXDECISIONS §38
    // bajó al éxito base (0.92->0.46) para corregirlo, así que Ojo no aporta
    // tirada extra ni está en BattingRatings. Se deja el getter por compatibilidad
    // con Scouting/tests viejos; la interfaz ya no lo muestra.
    [System.Obsolete("Ojo was removed (DECISIONS.md §19): batters have Contacto, Poder, Velocidad and Fildeo.")]
    [JsonIgnore] public int Eye => 50;
}

public sealed class PitchingRatings
{
    /// <summary>Portafolio de pitcheos del lanzador (DECISIONS.md §19). Toda escritura
    /// pasa por Normalize (tope 6; los extra vuelven al pool). La humanización
    /// asigna el repertorio por tipo; el test lo toca directo para acotar "peor del portafolio".
    /// </summary>
    public PitchType[] Pitches
    {
        get => _pitches;
        // Every assignment is normalized, including from deserialization, so the stored array
        // never exceeds the repertoire limit.
        set => _pitches = PitchRepertoire.Normalize(value);
    }
    private PitchType[] _pitches = PitchRepertoire.Default;
    /// <summary>
    /// Linear search; the repertoire is capped at six, so this stays cheap.
    /// </summary>
    public bool Throws(PitchType t) => Array.IndexOf(_pitches, t) >= 0;
    /// <summary>
    /// Weights sum to 1.0: an all-50 pitcher scores 50. Stamina is not part of it.
    /// </summary>
    public double StuffScore => 0.42 * Velocity + 0.38 * Control + 0.2 * Movement;

    // Ver BattingRatings.Adjust.
    public void Adjust(Func<int, string, int> f)
    {
        // Each key names the rating being adjusted, so f can clamp or scale each one differently.
        Velocity = f(Velocity, "Velocity");
        Control = f(Control, "Control");
        Movement = f(Movement, "Movement");
        Stamina = f(Stamina, "Stamina");
    }

    public int Velocity { get; set; } = 50;
    public int Control { get; set; } = 50;
    public int Movement { get; set; } = 50;
    public int Stamina { get; set; } = 50;
}

public sealed class MindRatings
{
    // Ver BattingRatings.Adjust.
    public void Adjust(Func<int, string, int> f)
    {
        Clutch = f(Clutch, "Clutch");
        Leadership = f(Leadership, "Leadership");
        Consistency = f(Consistency, "Consistency");
        GameSense = f(GameSense, "GameSense");
        Durability = f(Durability, "Durability");
    }

    public int Clutch { get; set; } = 50;
    public int Leadership { get; set; } = 50;
    public int Consistency { get; set; } = 50;
    public int GameSense { get; set; } = 50;
    public int Durability { get; set; } = 50;
}

public sealed class Contract
{
    public int Salary { get; set; }
    /// <summary>
    /// Defaults to a one-year contract when the value is not set.
    /// </summary>
    public int Years { get; set; } = 1;
    /// <summary>Principal (DECISIONS.md §26): la promesa de agenda que conviene
    /// (claves de PlayerPromises). String para la UI; None = sin promesa.</summary>
    public Promise Promise { get; set; }
}

public sealed class PlayerAward
{
    public int Season { get; set; }
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
}
