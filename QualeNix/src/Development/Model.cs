using System.Diagnostics.CodeAnalysis;

namespace QualeNix.Development;

/// <summary>
/// Resultado de simular una oferta sin mutar datos reales.
/// </summary>
public sealed record TradeCheck(List<string> Errors, List<string> Warnings)
{
	/// <summary>
	/// Warnings never block; only errors make the check fail.
	/// </summary>
	public bool Ok => Errors.Count == 0;
}

/// <summary>
/// Respuesta simbólica del sistema — no muerde.
/// </summary>
public sealed record TradeEval(
	double Ratio,
	TradeInterest Band,
	string Phrase,
	TradeCheck Check)
{
	public bool CanPropose => Band != TradeInterest.Ausente && Check.Ok;
	/// <summary>
	/// Accepting requires CanPropose too, so a Caliente band with any check error is never
	/// accepted.
	/// </summary>
	public bool Accepts    => CanPropose && Band == TradeInterest.Caliente;
}
