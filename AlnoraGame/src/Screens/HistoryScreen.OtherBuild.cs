/*
 * Holds the Godot widget references and selection indices for a VBoxContainer screen that pairs a
 * TabBar with a pages control. Each group of fields (trade, draft, team, series, leader, records)
 * keeps its own labels, tables and index state, and the groups share the one class instance.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    private bool Built { get; set; }
    /// <summary>
    /// Read-only view of _recScope. It has no setter, so the scope changes only through assignments
    /// to the field itself.
    /// </summary>
    private string RecScope => _recScope;

    private LedgerIndex _tradeIndex;
    private Label _tradeSub, _tradeEmpty;
    private Control _tradeTable;

    private HistoryShell _shell;
    private TabBar _tabs;
    private Control _pages;

    private ChoiceChips _since;
    private int _path;

    private ChoiceChips _draftIndex;
    private Label _draftTitle, _draftSub, _draftEmpty;
    private Control _draftTable;
    private Button _draftGen;

    private VBoxContainer _teamList, _teamView;
    private int _shownTeam;
    private Label _tvTitle, _tvSpan;
    private CardLink _tvTitleLink;
    private Control _bandTrophies;
    private VBoxContainer _tvSeasons;

    private Label _serSub;
    private Label _h2hWait, _frWait;
    private VBoxContainer _frList;

    private int _leadIndex;
    private TabBar _poSeg;
    private Control _leadTable;
    private Label _leadTitle, _leadSub; private CardLink _leadLink;

    private int _recMode;
    private string _recScope;
    private int _seasonIndex;
    private int _gameIndex;
    private Control _seasonTable, _gameTable;
    private Label _recTitle; private CardLink _recLink;
    private int[] _gGameIds;

    private PanelContainer _plaque;
}
