/*
 * Holds one cached Godot StringName for each of a long list of DuelScreen member names, so code
 * that refers to those members by name can reuse a ready-made StringName instead of converting a
 * C# string every time. The cache sits in a nested PropertyName class that derives from
 * Control.PropertyName, so the names Control already publishes stay reachable through
 * DuelScreen.PropertyName alongside the ones added here. Every field is static readonly and built
 * from a string literal identical to its own identifier. All of them are created together the
 * first time the nested class is touched. A nested SignalName class derives from
 * Control.SignalName but adds nothing, so signal names reached through it come only from Control.
 */
using Godot;

namespace Alnora.Game.Screens
{
    public partial class DuelScreen : Control
    {
        public partial class PropertyName : Control.PropertyName
        {
        /// <summary>
        /// Field initializers in this class run in the order written, all at once, on first access
        /// to any member of DuelScreen.PropertyName. Each one performs the explicit
        /// string-to-StringName conversion a single time. Later reads such as
        /// DuelScreen.PropertyName.BoxAllowed return that same object for the rest of the run
        /// rather than building a new one. This first run of names, ending at DebugBenchOpen, is
        /// PascalCase with no leading underscore, and every literal copies its identifier character
        /// for character.
        /// </summary>
        public static readonly StringName BoxAllowed = (StringName) "BoxAllowed";
        public static readonly StringName PrePitch = (StringName) "PrePitch";
        public static readonly StringName CoverUp = (StringName) "CoverUp";
        public static readonly StringName UserBatting = (StringName) "UserBatting";
        public static readonly StringName HumanPitches = (StringName) "HumanPitches";
        public static readonly StringName HumanBats = (StringName) "HumanBats";
        public static readonly StringName OffensePre = (StringName) "OffensePre";
        /// <summary>
        /// Each entry holds only a name and no value of the member it names. Reading Nameplate here
        /// yields the text "Nameplate" as a StringName, never the state stored under that name, so
        /// these fields cannot go stale when the screen's state changes.
        /// </summary>
        public static readonly StringName Nameplate = (StringName) "Nameplate";
        public static readonly StringName PlanSigma = (StringName) "PlanSigma";
        public static readonly StringName PitcherAt = (StringName) "PitcherAt";
        public static readonly StringName MeterRadius = (StringName) "MeterRadius";
        public static readonly StringName CrowdGap = (StringName) "CrowdGap";
        public static readonly StringName SetHeld = (StringName) "SetHeld";
        public static readonly StringName Jornada = (StringName) "Jornada";
        /// <summary>
        /// When a name is edited, change the identifier and the literal together. A lookup by name
        /// compares the literal's text, not the C# identifier, so a field called LecturaWanted
        /// holding different text would quietly refer to another member.
        /// </summary>
        public static readonly StringName LecturaWanted = (StringName) "LecturaWanted";
        public static readonly StringName NetHold = (StringName) "NetHold";
        public static readonly StringName MeDropped = (StringName) "MeDropped";
        public static readonly StringName AwayUrgent = (StringName) "AwayUrgent";
        public static readonly StringName PauseOpen = (StringName) "PauseOpen";
        public static readonly StringName IsFriendly = (StringName) "IsFriendly";
        public static readonly StringName NoticeMayFocus = (StringName) "NoticeMayFocus";
        /// <summary>
        /// QaFinalUp, QaBreaker and QaHbpX share a Qa prefix with many underscore names further
        /// down. The prefix is kept exactly as written, and nothing in this class groups or treats
        /// these entries differently from the others.
        /// </summary>
        public static readonly StringName QaFinalUp = (StringName) "QaFinalUp";
        public static readonly StringName QaBreaker = (StringName) "QaBreaker";
        public static readonly StringName DebugCovered = (StringName) "DebugCovered";
        public static readonly StringName QaHbpX = (StringName) "QaHbpX";
        public static readonly StringName ReplayOn = (StringName) "ReplayOn";
        public static readonly StringName SkipReplayReady = (StringName) "SkipReplayReady";
        public static readonly StringName NetNotMine = (StringName) "NetNotMine";
        /// <summary>
        /// Because identifiers in one class must be unique and each literal equals its identifier,
        /// no two fields here carry the same text. Adding a duplicate literal under a new
        /// identifier would give two distinct StringName objects with equal text.
        /// </summary>
        public static readonly StringName UserTeamId = (StringName) "UserTeamId";
        public static readonly StringName BenchAllowed = (StringName) "BenchAllowed";
        public static readonly StringName DebugBenchOpen = (StringName) "DebugBenchOpen";
        /// <summary>
        /// From here to the end every name starts with an underscore, and the underscore is part of
        /// the literal. A lookup must pass "_main", not "main", to match this entry; "main" would
        /// match nothing declared here.
        /// </summary>
        public static readonly StringName _main = (StringName) "_main";
        public static readonly StringName _park = (StringName) "_park";
        public static readonly StringName _inset = (StringName) "_inset";
        public static readonly StringName _bug = (StringName) "_bug";
        public static readonly StringName _card = (StringName) "_card";
        public static readonly StringName _stage = (StringName) "_stage";
        /// <summary>
        /// Short names like _ov, _bug and _box are kept exactly as written; a typo in the literal
        /// would not stop the build, only the match by name.
        /// </summary>
        public static readonly StringName _ov = (StringName) "_ov";
        public static readonly StringName _meter = (StringName) "_meter";
        public static readonly StringName _wipe = (StringName) "_wipe";
        public static readonly StringName _finalLayer = (StringName) "_finalLayer";
        public static readonly StringName _deck = (StringName) "_deck";
        public static readonly StringName _strip = (StringName) "_strip";
        public static readonly StringName _netTab = (StringName) "_netTab";
        public static readonly StringName _box = (StringName) "_box";
        public static readonly StringName _boxDim = (StringName) "_boxDim";
        public static readonly StringName _scAt = (StringName) "_scAt";
        public static readonly StringName _uiTw = (StringName) "_uiTw";
        /// <summary>
        /// Names such as _relAt, _liftAt, _pressAt and _contactAt share an At ending, but here they
        /// are plain, independent names. Their order in the list affects only the order in which
        /// the initializers run, not any pairing between them.
        /// </summary>
        public static readonly StringName _phase = (StringName) "_phase";
        public static readonly StringName _hnr = (StringName) "_hnr";
        public static readonly StringName _pitchout = (StringName) "_pitchout";
        public static readonly StringName _ptype = (StringName) "_ptype";
        public static readonly StringName _target = (StringName) "_target";
        public static readonly StringName _relAt = (StringName) "_relAt";
        public static readonly StringName _liftAt = (StringName) "_liftAt";
        public static readonly StringName _speedOnBoard = (StringName) "_speedOnBoard";
        public static readonly StringName _pressAt = (StringName) "_pressAt";
        public static readonly StringName _contactAt = (StringName) "_contactAt";
        public static readonly StringName _aiPressAt = (StringName) "_aiPressAt";
        public static readonly StringName _takeAt = (StringName) "_takeAt";
        public static readonly StringName _pitchCalled = (StringName) "_pitchCalled";
        public static readonly StringName _swingDone = (StringName) "_swingDone";
        /// <summary>
        /// _setT, _setDone and _pickAt sit together only by declaration order. Reordering fields
        /// inside this class changes nothing visible to callers, since each is read by its own
        /// identifier.
        /// </summary>
        public static readonly StringName _setT = (StringName) "_setT";
        public static readonly StringName _pickAt = (StringName) "_pickAt";
        public static readonly StringName _setDone = (StringName) "_setDone";
        public static readonly StringName _revealAt = (StringName) "_revealAt";
        public static readonly StringName _nextAt = (StringName) "_nextAt";
        public static readonly StringName _shownAt = (StringName) "_shownAt";
        public static readonly StringName _reviewAt = (StringName) "_reviewAt";
        public static readonly StringName _openAt = (StringName) "_openAt";
        public static readonly StringName _playStarted = (StringName) "_playStarted";
        public static readonly StringName _liveAway = (StringName) "_liveAway";
        public static readonly StringName _liveHome = (StringName) "_liveHome";
        public static readonly StringName _liveOuts = (StringName) "_liveOuts";
        /// <summary>
        /// _holdT and the later _holdDir are separate entries with different literals, as are _hot
        /// and _hud below. Similar spelling gives no shared lookup, so each must be referenced
        /// through its own field.
        /// </summary>
        public static readonly StringName _holdT = (StringName) "_holdT";
        public static readonly StringName _hot = (StringName) "_hot";
        public static readonly StringName _fanSeat = (StringName) "_fanSeat";
        public static readonly StringName _cover = (StringName) "_cover";
        public static readonly StringName _aimKey = (StringName) "_aimKey";
        public static readonly StringName _aimText = (StringName) "_aimText";
        public static readonly StringName _takePosed = (StringName) "_takePosed";
        public static readonly StringName _hbpShown = (StringName) "_hbpShown";
        public static readonly StringName _hbpTrotIn = (StringName) "_hbpTrotIn";
        public static readonly StringName _qaSwung = (StringName) "_qaSwung";
        public static readonly StringName _qaLocked = (StringName) "_qaLocked";
        /// <summary>
        /// _holdDir and _runDir appear again later in the form _netRunDir. That one is a separate
        /// name with its own literal and is not an alias of _runDir.
        /// </summary>
        public static readonly StringName _holdDir = (StringName) "_holdDir";
        public static readonly StringName _runDir = (StringName) "_runDir";
        public static readonly StringName _ctlShown = (StringName) "_ctlShown";
        public static readonly StringName _qaThrowAt = (StringName) "_qaThrowAt";
        public static readonly StringName _qaMfPlays = (StringName) "_qaMfPlays";
        public static readonly StringName _qaMfOut = (StringName) "_qaMfOut";
        public static readonly StringName _qaMfIn = (StringName) "_qaMfIn";
        public static readonly StringName _qaMfRev = (StringName) "_qaMfRev";
        public static readonly StringName _qaMfPending = (StringName) "_qaMfPending";
        public static readonly StringName _qaMfAt = (StringName) "_qaMfAt";
        /// <summary>
        /// _lastProcess and the four _wd names that follow are kept in one block. The shared prefix
        /// is purely a naming pattern, and this class places no tie or order on them beyond
        /// declaration order.
        /// </summary>
        public static readonly StringName _lastProcess = (StringName) "_lastProcess";
        public static readonly StringName _wdPhase = (StringName) "_wdPhase";
        public static readonly StringName _wdSince = (StringName) "_wdSince";
        public static readonly StringName _wdFired = (StringName) "_wdFired";
        public static readonly StringName _wdLast = (StringName) "_wdLast";
        /// <summary>
        /// _liveBaseMask continues the _live names started earlier with _liveAway, _liveHome and
        /// _liveOuts. They are split across the list, and lookups are unaffected because each field
        /// is reached by identifier, not by position.
        /// </summary>
        public static readonly StringName _liveBaseMask = (StringName) "_liveBaseMask";
        public static readonly StringName _simT0 = (StringName) "_simT0";
        public static readonly StringName _finalCard = (StringName) "_finalCard";
        public static readonly StringName _finalBtn = (StringName) "_finalBtn";
        public static readonly StringName _finalWarm = (StringName) "_finalWarm";
        public static readonly StringName _logTotal = (StringName) "_logTotal";
        public static readonly StringName _qaFichasStarted = (StringName) "_qaFichasStarted";
        public static readonly StringName _lect = (StringName) "_lect";
        public static readonly StringName _lectFed = (StringName) "_lectFed";
        public static readonly StringName _lectContact = (StringName) "_lectContact";
        public static readonly StringName _lectAt = (StringName) "_lectAt";
        public static readonly StringName _lectWarm = (StringName) "_lectWarm";
        /// <summary>
        /// The _net names stand apart from the PascalCase NetHold and NetNotMine entries above.
        /// Despite the shared stem their literals differ in case and prefix, so one cannot stand in
        /// for the other in a lookup by name.
        /// </summary>
        public static readonly StringName _netDelay = (StringName) "_netDelay";
        public static readonly StringName _netRunDir = (StringName) "_netRunDir";
        public static readonly StringName _netPlayDone = (StringName) "_netPlayDone";
        public static readonly StringName _netSpectate = (StringName) "_netSpectate";
        public static readonly StringName _rivalLocked = (StringName) "_rivalLocked";
        public static readonly StringName _myLocked = (StringName) "_myLocked";
        public static readonly StringName _netFrameIdx = (StringName) "_netFrameIdx";
        public static readonly StringName _netEvFrames = (StringName) "_netEvFrames";
        public static readonly StringName _clockShown = (StringName) "_clockShown";
        public static readonly StringName _netPlayAt = (StringName) "_netPlayAt";
        public static readonly StringName _netLastFrameAt = (StringName) "_netLastFrameAt";
        /// <summary>
        /// The _hud and _ia names come in parallel pairs such as _hudClock with _iaClock and
        /// _hudPick with _iaPick. Each pair member is its own StringName, so touching one entry
        /// leaves its partner as it was.
        /// </summary>
        public static readonly StringName _hud = (StringName) "_hud";
        public static readonly StringName _iaBanner = (StringName) "_iaBanner";
        public static readonly StringName _hudTag = (StringName) "_hudTag";
        public static readonly StringName _hudDot = (StringName) "_hudDot";
        public static readonly StringName _hudName = (StringName) "_hudName";
        public static readonly StringName _hudSub = (StringName) "_hudSub";
        public static readonly StringName _hudTagText = (StringName) "_hudTagText";
        public static readonly StringName _hudClock = (StringName) "_hudClock";
        public static readonly StringName _iaText = (StringName) "_iaText";
        public static readonly StringName _iaClock = (StringName) "_iaClock";
        public static readonly StringName _hudPick = (StringName) "_hudPick";
        public static readonly StringName _iaPick = (StringName) "_iaPick";
        public static readonly StringName _netLayer = (StringName) "_netLayer";
        /// <summary>
        /// A field declared here with the same name as one in Control.PropertyName would hide the
        /// inherited one for code that goes through DuelScreen.PropertyName. No such clash occurs
        /// only as long as the names stay distinct from Control's.
        /// </summary>
        public static readonly StringName _awayCard = (StringName) "_awayCard";
        public static readonly StringName _awayEndsAt = (StringName) "_awayEndsAt";
        public static readonly StringName _netAliveAt = (StringName) "_netAliveAt";
        public static readonly StringName _netPausedAt = (StringName) "_netPausedAt";
        public static readonly StringName _netActDirty = (StringName) "_netActDirty";
        public static readonly StringName _netWinHooked = (StringName) "_netWinHooked";
        /// <summary>
        /// _meDroppedSeen and _rivalDroppedSeen are separate from the PascalCase MeDropped entry
        /// near the top. The two spellings produce two unrelated names.
        /// </summary>
        public static readonly StringName _meDroppedSeen = (StringName) "_meDroppedSeen";
        public static readonly StringName _rivalDroppedSeen = (StringName) "_rivalDroppedSeen";
        public static readonly StringName _netWin = (StringName) "_netWin";
        public static readonly StringName _iaTitle = (StringName) "_iaTitle";
        public static readonly StringName _myAbbr = (StringName) "_myAbbr";
        public static readonly StringName _rivalAbbr = (StringName) "_rivalAbbr";
        public static readonly StringName _netAutoN = (StringName) "_netAutoN";
        public static readonly StringName _netHeardAt = (StringName) "_netHeardAt";
        public static readonly StringName _netBeatAt = (StringName) "_netBeatAt";
        /// <summary>
        /// The _qaHbp and _qaMb groups repeat the pattern of one shared prefix with differing
        /// endings. The entries are independent static objects, and deleting one affects only code
        /// that reads that specific field.
        /// </summary>
        public static readonly StringName _qaHbpSeq = (StringName) "_qaHbpSeq";
        public static readonly StringName _qaHbpShot = (StringName) "_qaHbpShot";
        public static readonly StringName _qaHbpT0 = (StringName) "_qaHbpT0";
        public static readonly StringName _qaHbpReview = (StringName) "_qaHbpReview";
        public static readonly StringName _qaHbpShotsDone = (StringName) "_qaHbpShotsDone";
        public static readonly StringName _qaMbPlays = (StringName) "_qaMbPlays";
        public static readonly StringName _qaMbSeq = (StringName) "_qaMbSeq";
        public static readonly StringName _qaMbDrawn = (StringName) "_qaMbDrawn";
        public static readonly StringName _qaMbStarve = (StringName) "_qaMbStarve";
        public static readonly StringName _qaMbCtlLast = (StringName) "_qaMbCtlLast";
        public static readonly StringName _qaMbLagCtl = (StringName) "_qaMbLagCtl";
        public static readonly StringName _qaMbShotPlays = (StringName) "_qaMbShotPlays";
        public static readonly StringName _qaMbShot = (StringName) "_qaMbShot";
        public static readonly StringName _qaMbLagT0 = (StringName) "_qaMbLagT0";
        public static readonly StringName _qaMbBallT = (StringName) "_qaMbBallT";
        public static readonly StringName _qaMbHeldAt = (StringName) "_qaMbHeldAt";
        public static readonly StringName _qaMbStallAt = (StringName) "_qaMbStallAt";
        public static readonly StringName _qaMbStallMax = (StringName) "_qaMbStallMax";
        public static readonly StringName _qaMbSwitched = (StringName) "_qaMbSwitched";
        public static readonly StringName _qaMbThrown = (StringName) "_qaMbThrown";
        public static readonly StringName _qaMbProbed = (StringName) "_qaMbProbed";
        public static readonly StringName _qaMbManual = (StringName) "_qaMbManual";
        public static readonly StringName _qaMbCtl = (StringName) "_qaMbCtl";
        /// <summary>
        /// _pause, _leaving and _pauseKey are distinct from the public PauseOpen entry. An
        /// underscore name and a PascalCase name never match each other, even where the stems look
        /// related.
        /// </summary>
        public static readonly StringName _pause = (StringName) "_pause";
        public static readonly StringName _leaving = (StringName) "_leaving";
        public static readonly StringName _pauseKey = (StringName) "_pauseKey";
        public static readonly StringName _qaFlowPending = (StringName) "_qaFlowPending";
        public static readonly StringName _qaFlowAt = (StringName) "_qaFlowAt";
        public static readonly StringName _qaOut3At = (StringName) "_qaOut3At";
        public static readonly StringName _qaGotStrike = (StringName) "_qaGotStrike";
        public static readonly StringName _qaGotBall = (StringName) "_qaGotBall";
        public static readonly StringName _qaGotPit = (StringName) "_qaGotPit";
        public static readonly StringName _qaSweepDone = (StringName) "_qaSweepDone";
        public static readonly StringName _qaErr = (StringName) "_qaErr";
        public static readonly StringName _qaHold = (StringName) "_qaHold";
        public static readonly StringName _qaBat = (StringName) "_qaBat";
        public static readonly StringName _qaPit = (StringName) "_qaPit";
        public static readonly StringName _qaShotStep = (StringName) "_qaShotStep";
        public static readonly StringName _qaShotPending = (StringName) "_qaShotPending";
        public static readonly StringName _qaShotAt = (StringName) "_qaShotAt";
        public static readonly StringName _qaMark = (StringName) "_qaMark";
        /// <summary>
        /// _qpI, _qpStage and the other _qp names are kept exactly as they stand. Like every entry,
        /// each is only the text of a member name held as a StringName.
        /// </summary>
        public static readonly StringName _qpI = (StringName) "_qpI";
        public static readonly StringName _qpStage = (StringName) "_qpStage";
        public static readonly StringName _qpBat = (StringName) "_qpBat";
        public static readonly StringName _qpRel = (StringName) "_qpRel";
        public static readonly StringName _qpPending = (StringName) "_qpPending";
        public static readonly StringName _qpAt = (StringName) "_qpAt";
        public static readonly StringName _qaHrCutBusy = (StringName) "_qaHrCutBusy";
        public static readonly StringName _qaHrCutN = (StringName) "_qaHrCutN";
        public static readonly StringName _qaPossStep = (StringName) "_qaPossStep";
        public static readonly StringName _qaPossWait = (StringName) "_qaPossWait";
        public static readonly StringName _qaPossAt = (StringName) "_qaPossAt";
        public static readonly StringName _qaHbpAt = (StringName) "_qaHbpAt";
        public static readonly StringName _qaHbpN = (StringName) "_qaHbpN";
        public static readonly StringName _qaLecStarted = (StringName) "_qaLecStarted";
        public static readonly StringName _qaLecDir = (StringName) "_qaLecDir";
        public static readonly StringName _qaCmd = (StringName) "_qaCmd";
        public static readonly StringName _qaTecStarted = (StringName) "_qaTecStarted";
        public static readonly StringName _qaVenStarted = (StringName) "_qaVenStarted";
        /// <summary>
        /// The _rep names form another prefix block; _repWait is a separate name from _qaPossWait,
        /// and the shared ending gives no link in lookups.
        /// </summary>
        public static readonly StringName _repAt = (StringName) "_repAt";
        public static readonly StringName _repCamIn = (StringName) "_repCamIn";
        public static readonly StringName _repVerdictDone = (StringName) "_repVerdictDone";
        public static readonly StringName _repOutDone = (StringName) "_repOutDone";
        public static readonly StringName _repWait = (StringName) "_repWait";
        public static readonly StringName _bugHr = (StringName) "_bugHr";
        public static readonly StringName _qaBugStarted = (StringName) "_qaBugStarted";
        public static readonly StringName _ticket = (StringName) "_ticket";
        public static readonly StringName _scSwapped = (StringName) "_scSwapped";
        public static readonly StringName _halfKey = (StringName) "_halfKey";
        public static readonly StringName _halfHits0 = (StringName) "_halfHits0";
        public static readonly StringName _halfErr0 = (StringName) "_halfErr0";
        public static readonly StringName _qaScStarted = (StringName) "_qaScStarted";
        public static readonly StringName _slideHinted = (StringName) "_slideHinted";
        public static readonly StringName _zoneMoveHints = (StringName) "_zoneMoveHints";
        /// <summary>
        /// The _qs names mirror several _qa endings, for example _qsBat and _qsPit beside _qaBat
        /// and _qaPit. These are still separate literals, so a lookup using one prefix never
        /// reaches the other.
        /// </summary>
        public static readonly StringName _qsStage = (StringName) "_qsStage";
        public static readonly StringName _qsTaps = (StringName) "_qsTaps";
        public static readonly StringName _qsBat = (StringName) "_qsBat";
        public static readonly StringName _qsPit = (StringName) "_qsPit";
        public static readonly StringName _qsDone = (StringName) "_qsDone";
        public static readonly StringName _qsMark = (StringName) "_qsMark";
        public static readonly StringName _qsAt = (StringName) "_qsAt";
        public static readonly StringName _qsBatAt = (StringName) "_qsBatAt";
        public static readonly StringName _qsTapAt = (StringName) "_qsTapAt";
        public static readonly StringName _qsPending = (StringName) "_qsPending";
        public static readonly StringName _qnTurn = (StringName) "_qnTurn";
        /// <summary>
        /// The _bench names sit near the public BenchAllowed and DebugBenchOpen entries only by
        /// spelling. _benchTeamId closes the list, so any name appended after it is initialized
        /// last.
        /// </summary>
        public static readonly StringName _bench = (StringName) "_bench";
        public static readonly StringName _benchJ1 = (StringName) "_benchJ1";
        public static readonly StringName _benchJ2 = (StringName) "_benchJ2";
        public static readonly StringName _subNote = (StringName) "_subNote";
        public static readonly StringName _benchTeamId = (StringName) "_benchTeamId";
        }

        /// <summary>
        /// Declared with new, this class hides Control.SignalName inside DuelScreen, and its body
        /// is empty. DuelScreen.SignalName.X therefore compiles only for names inherited from
        /// Control.SignalName. Referring to any other signal name this way needs an entry added
        /// here first.
        /// </summary>
        public new class SignalName : Control.SignalName
        {
        }
    }
}
