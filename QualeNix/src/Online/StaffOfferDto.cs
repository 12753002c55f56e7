namespace QualeNix.Online;

// An open renewal offer for a staff member: the length in years and the word that goes with it.
public sealed record StaffOfferDto(int StaffId, int Years, string Word);
