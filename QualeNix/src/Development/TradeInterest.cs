namespace QualeNix.Development;

/// <summary>
/// La banda de interés que muestra un club de la IA (o un técnico del mercado) por una oferta.
/// El orden cuenta: de Frío a Caliente va de menos a más, y el staff compara con &lt; y &gt;=.
/// Ninguno (o Ausente) es la banda de lo que aún no es oferta: con ella no se puede proponer.
/// Interesado es el umbral del staff para oír una oferta: el Tibio que "se lo piensa"
/// (<see cref="Trades.Band"/> solo da Frío, Tibio o Caliente).
/// </summary>
public enum TradeInterest
{
    Ninguno,
    Frio,
    Tibio,
    Caliente,
    Interesado = Tibio,
    Ausente = Ninguno,
}
