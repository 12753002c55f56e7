namespace QualeNix.Online;

// One season objective of the board. Target and Beat are the raw numbers; MetText and BeatText are the
// words that go with them, sent beside them so the client prints the line without re-deriving it.
public sealed record StaffGoalDto(
    int Season,
    Staff.GoalKind Kind,
    string Title,
    string MetText,
    string BeatText,
    int Target,
    int Beat,
    Staff.GoalResult Result,
    int Reached,
    int Points
);
