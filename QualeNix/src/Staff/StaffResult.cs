/*
 * Result of a staff action: success flag, optional error, and a trade-interest band shown through
 * Trades.BandWord.
 */
using QualeNix.Development;

namespace QualeNix.Staff;

public sealed record StaffResult(bool Ok, string? Error, TradeInterest Band = TradeInterest.Ninguno)
{
    public static readonly StaffResult Done = new(true, null);
    public static StaffResult Fail(string error) => new(false, error);

    /// The shared interest word of the band.
    public string Word => Trades.BandWord(Band);
}
