using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Generation;

/// <summary>
/// Informe de ojeador en lenguaje llano, hecho a partir de los valores de <see cref="RatingMath.Display"/>.
/// </summary>
public static class ScoutReport
{
    private static int D(double v) => RatingMath.Display(v);

    private static string Where(Position p) => p switch
    {
        Position.C => "detrás del plato",
        Position.B1 => "en primera",
        Position.B2 => "en segunda",
        Position.B3 => "en tercera",
        Position.SS => "en el campo corto",
        Position.LF => "en el izquierdo",
        Position.CF => "en el central",
        Position.RF => "en el derecho",
        _ => "",
    };

    /// <summary>Lo principal del jugador en dos o tres frases: «Tira duro y le cuesta encontrar la zona», «Rápido en las bases y flojo con el guante».</summary>
    public static string For(Player p, bool exact)
    {
        var bits = new List<string>();

        if (p.IsPitcher && p.Pitch is not null)
        {
            int v = D(p.Pitch.Velocity), c = D(p.Pitch.Control), st = D(p.Pitch.Stamina);
            string velo = v >= 15 ? "Tira duro" : v <= 7 ? "No tira duro" : "Tiene una recta normal";
            string ctrl = c >= 15 ? "pone la bola donde quiere" : c <= 6 ? "le cuesta encontrar la zona" : "controla lo justo";
            string aguanta = st >= 14 ? " y aguanta muchas entradas" : st <= 6 ? "; es de relevo corto" : "";
            bits.Add($"{velo} y {ctrl}{aguanta}.");
        }
        else
        {
            var b = p.Bat;
            int con = D(b.Contact), pow = D(b.Power), spd = D(b.Speed), def = D(b.Defense);
            string bat = pow >= 15 && con >= 14 ? "Batea para promedio y con poder" :
                         pow >= 15 ? "Bate de fuerza" :
                         con >= 15 ? "Bateador de contacto" :
                         pow <= 6 && con <= 7 ? "Le cuesta batear" : "Bate normal";

            // ¿Ante qué brazo tiene más trabajo? Si la diferencia es grande en el contacto o en el poder, se lo decimos.
            int dc = D(b.ContactR) - D(b.ContactL), dp = D(b.PowerR) - D(b.PowerL);
            // The larger split between contact and power decides the sentence. On a tie, contact
            // wins.
            int edge = Math.Abs(dc) >= Math.Abs(dp) ? dc : dp;
            // A gap under 4 display points is not mentioned. The sign of the gap picks which hand
            // is named.
            string vs = Math.Abs(edge) >= 4
                ? edge > 0 ? ". A los zurdos les hace menos daño" : ". A los derechos les hace menos daño"
                : "";
            bits.Add(bat + vs + ".");

            string speed = spd >= 15 ? "Rápido en las bases" : spd <= 6 ? "Lento en las bases" : "";
            string field = def >= 15 ? $"guante seguro {Where(p.Position)}" : def <= 6 ? "flojo con el guante" : "";
            int arm = D(b.Arm);
            string gun = arm >= 16 ? "un cañón por brazo" : arm <= 5 ? "poco brazo" : "";
            // Where returns an empty string for positions it does not list. Trimming drops the
            // space that "guante seguro " leaves behind.
            field = field.TrimEnd();
            string tail = (speed != "" && field != "") ? speed + " y " + field
                          : speed != "" ? speed : field;
            if (tail != "" && gun != "") tail += ", con " + gun;
            else if (gun != "") tail = "tiene " + gun;
            // The tail may start with "tiene" or a lowercase fielding phrase, so its first letter
            // is uppercased.
            if (tail != "") bits.Add(char.ToUpper(tail[0]) + tail[1..] + ".");
        }

        // Lo que no se ve con el stat en la mano, y lo que dice de él en la liga.
        var mind = p.Mind;
        int clutch = D(mind.Clutch), lead = D(mind.Leadership), dura = D(mind.Durability);
        // At most one mental trait is added, taken in this priority: clutch, then leadership, then
        // durability.
        if (clutch >= 15) bits.Add(p.IsPitcher ? "No se arruga con hombres en base." : "Se crece con hombres en base.");
        else if (clutch <= 5) bits.Add("Se achica en los momentos grandes.");
        else if (lead >= 16) bits.Add("Es la voz del camerino.");
        else if (dura <= 5) bits.Add("Se lesiona con facilidad.");

        // These notes describe what we don't know, so they are skipped when values are exact.
        if (!exact)
        {
            if (p.Knowledge < 0.4) bits.Add("Todavía no lo conocemos bien.");
            if (p.Morale < 40) bits.Add("Dicen que no está contento donde está.");
        }

        // Only the first three sentences are kept. The ratings lines come first, so the
        // low-knowledge and morale notes are the ones most often dropped.
        return "“" + string.Join(" ", bits.Take(3)) + "”";
    }
}
