using System.Globalization;
using QualeNix.Models;

namespace QualeNix.Util;

/// <summary>Los textos de la ficha de un jugador: dinero, grado de potencial, carácter y moral.</summary>
public static class PlayerText
{
    /// <summary>Los grados de potencial, del mejor (índice 0) al peor.</summary>
    static readonly string[] Grades = ["A", "B", "C", "D"];

    /// <summary>Potencial mínimo (escala interna) de los grados A, B y C; por debajo es D.</summary>
    static readonly int[] GradeFloors = [70, 60, 50];

    /// <summary>Dinero en pesos cubanos: «$1 400 000 CUP».</summary>
    public static string Cup(int amount)
    {
        var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        nf.NumberGroupSeparator = " ";
        return (amount < 0 ? "-$" : "$") + Math.Abs((long)amount).ToString("#,0", nf) + " CUP";
    }

    public static string GradeFor(int potential)
    {
        for (int i = 0; i < GradeFloors.Length; i++)
            if (potential >= GradeFloors[i]) return Grades[i];
        return Grades[^1];
    }

    /// <summary>Índice del grado (0 = A). Un grado vacío o desconocido cuenta como el peor.</summary>
    public static int GradeIndex(string grade)
    {
        int i = Array.IndexOf(Grades, grade);
        return i < 0 ? Grades.Length - 1 : i;
    }

    /// <summary>El grado de un índice; fuera de rango se queda en el extremo.</summary>
    public static string GradeAt(int index) => Grades[Math.Clamp(index, 0, Grades.Length - 1)];

    public static string Personality(Personality p) => p switch
    {
        Models.Personality.Profesional => "Profesional",
        Models.Personality.Lider => "Líder",
        Models.Personality.Guerrero => "Guerrero",
        Models.Personality.Estrella => "Estrella",
        Models.Personality.Bonchero => "Bonchero",
        _ => p.ToString(),
    };

    public static string Region(Region r) => r switch
    {
        Models.Region.Occidente => "Occidente",
        Models.Region.Centro => "Centro",
        Models.Region.Oriente => "Oriente",
        _ => r.ToString(),
    };

    public static string Promise(Promise p) => p switch
    {
        Models.Promise.Titular => "Titular",
        Models.Promise.Rotacion => "Rotación",
        _ => "Ninguna",
    };

    /// <summary>Lo bueno y lo malo de cada carácter, en frases cortas para la ficha.</summary>
    public static (string[] Pros, string[] Cons) ProsCons(Personality p) => p switch
    {
        Models.Personality.Profesional => (["Se desarrolla más rápido", "Su moral casi no se mueve"], ["No suma química", "Sigue al dinero"]),
        Models.Personality.Lider => (["Suma química", "Calma al equipo en las derrotas"], ["Pide promesa de rol", "Cambiarlo baja la moral de todos"]),
        Models.Personality.Guerrero => (["Crece bajo presión", "Vuelve antes de las lesiones"], ["Se lesiona más", "Sufre las derrotas"]),
        Models.Personality.Estrella => (["Rinde más en los juegos grandes"], ["Cobra más y exige jugar", "Choca con otras estrellas"]),
        Models.Personality.Bonchero => (["Alegra el vestuario", "Firma barato en su región"], ["Irregular", "Se desarrolla lento"]),
        _ => ([], []),
    };

    /// <summary>La moral en cinco palabras: Encendido, Contento, Normal, Molesto, Quemado.</summary>
    public static string Morale(double morale) => morale switch
    {
        >= 80 => "Encendido",
        >= 65 => "Contento",
        >= 45 => "Normal",
        >= 30 => "Molesto",
        _ => "Quemado",
    };

    /// <summary>Hacia dónde va la moral: +1 sube, -1 baja, 0 estable (frente a su memoria, MoraleRef).</summary>
    public static int MoraleTrend(Player p)
    {
        double d = p.Morale - p.MoraleRef;
        return d >= 1 ? 1 : d <= -1 ? -1 : 0;
    }

    public static string MoraleArrow(Player p) => MoraleTrend(p) switch { > 0 => "▲", < 0 => "▼", _ => "=" };
}
