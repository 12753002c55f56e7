using System.Collections.Generic;
using System.Linq;
using QualeNix.Development;
using QualeNix.Models;
using Alnora.Game.Ui;
using QualeNix.Online;
using QualeNix.Season;
using Godot;

namespace Alnora.Game.Screens;

/// <summary>Cambio entre dos franquicias: banda de equipos arriba, Tu/Contrario en columnas y el ticket al medio,
/// con «Proponer cambio» como acción principal. La mecánica (vencimientos, listas, opinión) vive en los Cores;
/// esto solo arma las piezas.</summary>
/// <remarks>Se arma por pasos (<see cref="IStagedBuild"/>): la estructura y la barra van en <see cref="BuildSkeleton"/>
/// y los dos paneles se llenan por filas (<see cref="TradePanel"/>).</remarks>
public partial class TradeScreen : VBoxContainer, IStagedBuild
{
  /// <summary>La banda recuerda el último rival dentro de la sesión.</summary>
  static int _lastRival;

  /// <summary>
  /// This is the rival's team id. It starts at zero until SetRival assigns it.
  /// </summary>
  readonly Shell _shell;
  int _rival;

  Label _status; Button _offersBtn; TradePanel _mine, _theirs; HBoxContainer _bandRow;

  /// <summary>
  /// The preset is taken from the Shell once, at construction. Reopening the screen does not read
  /// it again.
  /// </summary>
  readonly (int? Rival, int? Player)? _preset;

  /// <summary>Oferta que se está contraproponiendo: si se cambia a otro rival que no la envió, se descarta.</summary>
  TradeOffer _counterOf;

  static readonly Color Navy = new(0.039f, 0.086f, 0.149f);          // #0a1626
  static readonly Color LiveDot = new(0.24f, 0.87f, 0.46f);          // #3ddd75 · latido «vivo»
  static readonly Color RedOnNavy = new(0.98f, 0.42f, 0.48f);        // traducción del rojo DT sobre navy

  static readonly StyleBoxFlat BandOn = ThemeFactory.BoxCached(new Color(Palette.Ink, 0.12f), null, 0, 4, 2, 1, 0);
  static readonly StyleBoxFlat BandOff = ThemeFactory.BoxCached(new Color(Palette.Ink, 0f), null, 0, 4, 2, 1, 0);

  /// <summary>Paso del armado en el que se fuerza una recarga de prueba; sin valor, no se prueba nada.</summary>
  static readonly int? QaReloadStep;

  /// <summary>Filas que cada panel suelta por cuadro.</summary>
  const int RowsPerFrame = 6;

  Career C => _shell.Career;
  int Me => C.State.UserTeamId;
  /// <summary>¿El rival es otro gerente? Se ofrece con <c>ProposeTrade</c> y queda en su bandeja.</summary>
  bool HumanRival => GameState.Online != null && C.IsHuman(_rival);
  /// <summary>
  /// Null when offline, or when no member plays with the rival's abbreviation.
  /// </summary>
  MemberDto RivalMember => GameState.Online is { } o
    ? o.Detail.Members.FirstOrDefault(m => m.Team == C.League.Team(_rival).Abbr) : null;

  readonly List<TradePiece> _give = new();
  readonly List<TradePiece> _get = new();
  readonly List<(Button B, int Team)> _band = new();

  /// <summary>Resultado del comité, creado al primer uso.</summary>
  TradeResult _result => _resultBox ??= new TradeResult(this) { Theme = ThemeFactory.Shared };
  TradeResult _resultBox;
  OffersBox _offers => _offersBox ??= new OffersBox(this) { Theme = ThemeFactory.Shared };
  OffersBox _offersBox;
  readonly PieceSlot[] _giveSlots = new PieceSlot[3];
  readonly PieceSlot[] _getSlots = new PieceSlot[3];
  readonly (TextureRect Logo, PayTrack Track, Label Text)[] _pay = new (TextureRect, PayTrack, Label)[2];
  readonly Label[] _checks = new Label[4];
  PanelContainer _ticket;
  TradeMeter _meter;
  Label _ask, _word, _who, _quote, _giveHead, _getHead, _rivalText;
  PanelContainer _rivalTag;
  TextureRect _giveLogo, _getLogo;
  Button _propose;
  PanelContainer _human;
  VBoxContainer _humanBox;

  /// <summary>Capa de los paneles superpuestos (resultado y ofertas).</summary>
  CanvasLayer _layer;
  IEnumerator<bool> _steps;
  bool _built;

  /// <summary>Cuerpo del ticket (CAMBIO, los dos lados, cuatro avisos y «Proponer cambio»): se arma aparte por
  /// pasos y recién al terminar se cuelga de <c>_ticket</c>.</summary>
  Control _ticketBody;
  bool _ticketDone;
  IEnumerator<bool> _ticketBuild;

  public TradeScreen(Shell shell)
  {
    _shell = shell;
    AddThemeConstantOverride("separation", 10);
    SizeFlagsVertical = SizeFlags.ExpandFill;
    _preset = _shell.TakeTradePreset();
  }

  bool _skeleton;
  IEnumerator<bool> _skelBuild;
  bool _inSkeleton;

  /// <summary>El árbol entero se arma en pasos: <c>MoveNext</c> avanza hasta cerrar un cacho y corta;
  /// la marca solo cuenta mientras corre el paso.</summary>
  bool SkeletonStep()
  {
    _skelBuild ??= BuildSkeleton();
    _inSkeleton = true;
    // The flag is only true for this one step. Callers outside the step then see the normal state
    // and force the rest of the build.
    var more = _skelBuild.MoveNext();
    _inSkeleton = false;
    // Once the enumerator is done, _skeleton stays true. From then on EnsureSkeleton returns at
    // once and BuildSteps skips this stage.
    if (!more) _skeleton = true;
    return more;
  }

  void EnsureSkeleton()
  {
    // Skipping while a step is running keeps callbacks fired from inside BuildSkeleton from
    // calling MoveNext on the same enumerator again. Without it the skeleton would be built twice
    // or the enumerator would be advanced by itself.
    if (_skeleton || _inSkeleton) return;   // adentro ya corre: esperar a que se cierre
    while (SkeletonStep()) { }
  }

  IEnumerator<bool> BuildSkeleton()
  {
    // La barra de tope: estado de la ventana de cambios y acceso a las ofertas.
    var head = UiKit.HBox(8);
    _status = Help.WithHelp(UiKit.Label("", 13, Palette.InkSoft), "cambios", true);
    head.AddChild(_status);
    _offersBtn = Help.WithHelp(UiKit.GhostButton("Ofertas", () => ToggleOverlay(_offers)), "ofertas");
    head.AddChild(_offersBtn);
    AddChild(head);
    yield return true;

    // Marco del cuadro: la banda de equipos arriba, Tu/Contrario en columnas y el ticket al medio.
    var frame = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
    frame.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 2, 8, 8, 8));
    AddChild(frame);
    _bandRow = UiKit.HBox(4);
    var body = UiKit.VBox(0,
      UiKit.Scroll(_bandRow),
      UiKit.Rule(2));
    frame.AddChild(body);
    _ticket = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
    var cols = UiKit.HBox(12, _mine = new TradePanel(this, true), _ticket, _theirs = new TradePanel(this, false));
    cols.SizeFlagsVertical = SizeFlags.ExpandFill;
    body.AddChild(cols);
    yield return true;

    _layer = new CanvasLayer();
    AddChild(_layer);
  }

  /// <summary>Botón por equipo con el logo de la franquicia: tocarlo arma el cambio con él.</summary>
  void BuildBand()
  {
    // Built once. Later calls return, so the band never gets duplicate buttons.
    if (_band.Count > 0) return;
    foreach (var t in C.League.Teams)
    {
      // The user's own team never shows up as a rival.
      if (t.Id == Me) continue;
      var b = new Button { CustomMinimumSize = new(62, 46), FocusMode = FocusModeEnum.None, TooltipText = t.Province, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseDefaultCursorShape = CursorShape.PointingHand };
      var logo = Art.Picture(Art.Logo(t.Abbr), 38, null);   // logo de la franquicia (no su emblema)
      logo.SetAnchorsPreset(LayoutPreset.Center);
      logo.GrowHorizontal = GrowDirection.Both;
      logo.GrowVertical = GrowDirection.Both;
      b.AddChild(logo);
      // The team id is captured in a local so each button opens its own team.
      var id = t.Id;
      b.Pressed += () => SetRival(id);
      _bandRow.AddChild(b);
      _band.Add((b, t.Id));
    }
    StyleBand();
  }

  /// <summary>El ticket al medio: banner CAMBIO, opinión del rival, los dos lados, el pie con salarios y
  /// «Proponer cambio». En tres tandas para no frenar el cuadro.</summary>
  IEnumerator<bool> BuildTicket()
  {
    _meter = new TradeMeter(200, 112);

    _rivalTag = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
    _rivalTag.Visible = false;

    // Aviso para cuando la contraparte es un gerente humano.
    _human = new PanelContainer();
    _human.Visible = false;
    _humanBox = UiKit.VBox(8);

    var tv = UiKit.VBox(7);   // el cuerpo del ticket

    // Cuerpo con scroll + pie de acción que se queda siempre a la vista.
    var foot = UiKit.VBox(6);
    var scroll = UiKit.Scroll(tv);
    scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
    _ticketBody = UiKit.VBox(6, scroll.Expand(), foot);

    { var topBanner = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
      topBanner.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 2, 10, 1, 0));
      topBanner.AddChild(UiKit.Label("CAMBIO", 15, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Center));
      tv.AddChild(topBanner);
    }
    _human.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Navy, Palette.Ink, 3, 0, 14, 12, 4));
    _human.AddChild(_humanBox);
    tv.AddChild(_human);
    _ask = UiKit.Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Center);
    tv.AddChild(Help.WithHelp(_ask, "cambio_opinion", true));
    tv.AddChild(Help.WithHelp(_meter, "cambio_opinion"));
    _word = UiKit.Label("—", 26, Palette.InkSoft, Fonts.Spaced(Fonts.Display, 2), HorizontalAlignment.Center);
    _who = UiKit.Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Center);
    _quote = UiKit.Label("", 14, Palette.Ink, Fonts.Body, HorizontalAlignment.Center);
    _quote.AutowrapMode = TextServer.AutowrapMode.WordSmart; _quote.CustomMinimumSize = new(280, 38);
    _rivalText = UiKit.Label("", 13, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Center);
    _rivalTag.AddChild(_rivalText);
    Help.WithHelp(_word, "cambio_opinion"); Help.WithHelp(_rivalTag, "rivalidad", true);
    tv.AddChild(_word);
    tv.AddChild(CardLink.Wrap(_who));
    tv.AddChild(_rivalTag);
    tv.AddChild(_quote);

    yield return true;

    (_giveHead, _giveLogo) = SideHead(tv);
    for (var i = 0; i < 3; i++) { _giveSlots[i] = new PieceSlot(this); tv.AddChild(_giveSlots[i]); }
    tv.AddChild(UiKit.Label("⇅", 18, Palette.InkSoft, Fonts.Display, HorizontalAlignment.Center));
    (_getHead, _getLogo) = SideHead(tv);
    for (var i = 0; i < 3; i++) { _getSlots[i] = new PieceSlot(this); tv.AddChild(_getSlots[i]); }

    yield return true;

    // Pie con el «cómo queda»: salarios de los dos lados contra el tope y las advertencias.
    foot.AddChild(UiKit.Rule(2));
    for (var side = 0; side < 2; side++)
    {
      var logo = Art.Picture(null, 24, 34);
      var track = new PayTrack();
      var val = UiKit.Label("", 12, Palette.Ink, Fonts.Mono, HorizontalAlignment.Right);
      val.CustomMinimumSize = new(124, 0);
      foot.AddChild(UiKit.HBox(8, CardLink.Wrap(logo), Help.WithHelp(track, "tope"),
        Help.WithHelp(val, "tope")));
      _pay[side] = (logo, track, val);
    }
    var checks = UiKit.VBox(3);
    for (var i = 0; i < _checks.Length; i++)
    {
      var l = UiKit.Label("", 13, Palette.Ink, Fonts.BodySemi, HorizontalAlignment.Left);
      l.AutowrapMode = TextServer.AutowrapMode.WordSmart; l.CustomMinimumSize = new(280, 0);
      l.Visible = false;
      checks.AddChild(Help.WithHelp(l, "cambio_checks"));
      _checks[i] = l;
    }
    foot.AddChild(checks);
    _propose = UiKit.PrimaryButton("Proponer cambio", Propose);
    _propose.FocusMode = FocusModeEnum.None; _propose.CustomMinimumSize = new(0, 46);
    _propose.AddThemeFontSizeOverride("font_size", 22);   // la foto es «Proponer cambio», no un botón accesorio
    foot.AddChild(_propose);
  }

  /// <summary>Arma el ticket de una vez (lo que quede) y lo cuelga de su marco.</summary>
  void EnsureTicket()
  {
    if (_ticketDone) return;
    _ticketBuild ??= BuildTicket();
    while (_ticketBuild.MoveNext()) { }
    _ticketDone = true;
    // The body may already have been attached piece by piece in TicketSteps. This check keeps it
    // from being added twice.
    if (_ticketBody.GetParent() == null) _ticket.AddChild(_ticketBody);
  }

  /// <summary>El ticket por pasos: primero su armado y después el colgado en el marco, también en tandas.</summary>
  IEnumerable<bool> TicketSteps()
  {
    _ticketBuild ??= BuildTicket();
    while (!_ticketDone && _ticketBuild.MoveNext()) yield return true;
    _ticketDone = true;
    // Same guard when going in stages. If EnsureTicket already attached the body, there is nothing
    // left to hang.
    if (_ticketBody.GetParent() != null) yield break;
    foreach (var b in ScreenStage.AddInPieces(_ticket, _ticketBody)) yield return true;
  }

  public IEnumerator<bool> StagedSteps() => _steps ??= MakeSteps();

  IEnumerator<bool> MakeSteps() =>
    QaReloadStep is { } step ? QaReloadAt(BuildSteps(), step) : BuildSteps();

  /// <summary>Prueba de recarga: mete una recarga en el paso <paramref name="n"/> del armado (0: al final)
  /// y al terminar deja en el log cómo quedó el cambio.</summary>
  IEnumerator<bool> QaReloadAt(IEnumerator<bool> inner, int n)
  {
    var count = 0;
    while (true)
    {
      count++;
      // Steps are counted from 1, so a reload is forced before step n runs. With n = 3, two steps
      // have already run.
      if (count == n) QaReload(count);
      if (!inner.MoveNext()) break;
      yield return true;
    }
    // n = 0 never matches the counter inside the loop. It only fires here, after the whole build.
    if (n == 0) QaReload(count);
    var gives = string.Join(",", _give.Select(x => x.Key));
    var gets = string.Join(",", _get.Select(x => x.Key));
    GD.Print($"QA trade reload: done after {count} steps · ofreces {gives} · pides {gets} · ticket «{_giveHead.Text}» «{_getHead.Text}» «{_word.Text}» · filas {_mine.VisibleRows}/{_theirs.VisibleRows}");
  }

  void QaReload(int step)
  {
    // El jugador de campo más barato de cada lado (sin lanzadores).
    Player Cheapest(int team) => C.League.ActiveRoster(team)
      .Where(p => !p.IsPitcher && p.Position != QualeNix.Models.Position.C)
      .OrderBy(p => p.Contract.Salary)
      .ThenBy(p => p.Id)
      .First();

    // The state is read before EnsureSkeleton, so the log shows whether the reload hit a screen
    // that was only half built.
    var skeletonWasBuilt = _skeleton;
    EnsureSkeleton();
    var give = TradePiece.Of(Cheapest(Me));
    var get = TradePiece.Of(Cheapest(_rival));
    // Pieces that are already on the ticket are not added again, so repeated reloads do not
    // duplicate them.
    if (!InTrade(give)) _give.Add(give);
    if (!InTrade(get)) _get.Add(get);
    var skeletonState = skeletonWasBuilt ? "built" : "not built";
    var ticketState = _ticketDone ? "built" : "not built";
    GD.Print($"QA trade reload: RefreshKeepingTicket at step {step} (skeleton {skeletonState}, ticket {ticketState}, band {_band.Count})");
    RefreshKeepingTicket();
  }

  /// <summary>Orden del armado: estructura, arte, banda, barra, ticket, los dos paneles y los superpuestos.</summary>
  IEnumerator<bool> BuildSteps()
  {
    while (!_skeleton && SkeletonStep()) yield return true;
    // This empty step gives one frame between the end of the skeleton and loading the art, even
    // when the skeleton was already built.
    yield return true;
    WarmArt();
    yield return true;
    BuildBand();
    yield return true;
    UpdateHeader();
    yield return true;
    foreach (var b in TicketSteps()) yield return true;
    UpdateTicket(false);
    yield return true;
    foreach (var b in _mine.PoolSteps()) yield return true;
    foreach (var b in _theirs.PoolSteps()) yield return true;
    foreach (var b in _mine.FillSteps()) yield return true;
    foreach (var b in _theirs.FillSteps()) yield return true;
    // Reading the property creates the box lazily. The following yield splits creating it from
    // attaching it into separate frames.
    _ = _result;
    yield return true;
    foreach (var b in ScreenStage.AddInPieces(_layer, _result)) yield return true;
    _ = _offers;
    yield return true;
    foreach (var b in ScreenStage.AddInPieces(_layer, _offers)) yield return true;
    // Viewport height marks the fold. Rows below it are held back by each panel.
    var fold = GetViewportRect().Size.Y;
    _mine.HoldBelowFold(fold);
    _theirs.HoldBelowFold(fold);
    // Set only after the overlays are attached, so _Process does not run the steps again.
    _built = true;
  }

  /// <summary>Cabecera de un lado del ticket: logo y título.</summary>
  static (Label, TextureRect) SideHead(VBoxContainer v)
  {
    var logo = Art.Picture(null, 20, 28);
    var title = UiKit.Label("", 15, Palette.Ink, Fonts.Spaced(Fonts.Display, 1), HorizontalAlignment.Left);
    title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    v.AddChild(UiKit.HBox(6, CardLink.Wrap(logo), Help.WithHelp(title, "piezas", true)));
    return (title, logo);
  }

  /// <summary>Pide por adelantado logos, gorras y letreros de todos los equipos.</summary>
  void WarmArt()
  {
    foreach (var t in C.League.Teams)
    {
      Art.Request(Art.LogoPath(t.Abbr));
      Art.Request(Art.CapMarkPath(t.Abbr));
      Art.Request(Art.WordmarkPath(t.Abbr));
    }
    Art.StartPending();
    SetProcess(true);
  }

  public override void _Process(double delta)
  {
    // If a frame arrives before the staged build has finished, the remaining steps run right here
    // in one go. The row release below then always finds both panels filled.
    if (!_built)
    {
      _steps ??= MakeSteps();
      while (_steps.MoveNext()) { }
      _built = true;
    }
    // The single `|` makes both panels release their rows every frame. With `||` the rival panel
    // would wait until the user's panel had no rows left.
    var rowsPending = _mine.Release(RowsPerFrame) | _theirs.Release(RowsPerFrame);
    // Processing stops only when no art is still loading and neither panel has rows pending.
    // WarmArt turns it back on.
    if (!Art.CollectStarted(2d, int.MaxValue) && !rowsPending) SetProcess(false);
  }

  public override void _Notification(int what)
  {
    if (what != NotificationPredelete) return;
    // Lo armado que nunca llegó a colgarse del árbol no se libera solo.
    foreach (var n in new Node[] { _ticketBody, _resultBox, _offersBox })
    {
      // Nodes built ahead but never attached to the tree have no parent to free them. Nodes that
      // are attached are left to their parent.
      if (n != null && IsInstanceValid(n) && n.GetParent() == null) n.Free();
    }
  }

  public Career Career => C;
  public int Rival => _rival;
  public int UserTeam => Me;
  public bool InTrade(TradePiece x) => _give.Concat(_get).Any(y => y.Key == x.Key);
  /// <summary>
  /// The side is chosen by who holds the piece. A piece held by anyone other than the user counts
  /// against the ask side.
  /// </summary>
  public bool SideFull(TradePiece x) => (Trades.Holder(C, x) == Me ? _give : _get).Count >= 3;

  /// <summary>Cambia el rival; <paramref name="refresh"/> refresca panel y ticket.</summary>
  void SetRival(int team, bool refresh = true)
  {
    EnsureSkeleton();       // la banda y los paneles tienen que existir para refrescarse
    // This early return only applies when refreshing. With refresh false the same team still
    // clears _get and resets the tab, which is how the rival can be reset silently.
    if (team == _rival && refresh) return;
    // La contraoferta solo sigue en pie con el mismo equipo que la envió.
    if (_counterOf != null && team != _counterOf.FromTeamId) _counterOf = null;
    _rival = team;
    _lastRival = team;
    // Pieces asked from the previous rival do not belong to the new one, so the ask side is always
    // emptied.
    _get.Clear();
    _theirs.Tab = "Roster";
    StyleBand();
    if (refresh) { _theirs.Fill(); UpdateTicket(true); }
  }

  void StyleBand()
  {
    foreach (var (b, team) in _band)
    {
      b.AddThemeStyleboxOverride("normal", team == _rival ? BandOn : BandOff);
      b.AddThemeStyleboxOverride("hover", team == _rival ? BandOn : ThemeFactory.BoxCached(new Color(Palette.Ink, 0.06f), null, 0, 4, 2, 1, 0));
      b.AddThemeStyleboxOverride("pressed", BandOn);
      b.Modulate = new Color(1, 1, 1, team == _rival ? 1 : 0.55f);
    }
  }

  public void Toggle(TradePiece x)
  {
    EnsureSkeleton();       // ambos paneles y la marca del ticket deben existir antes de mutar
    // With the window closed the ticket cannot change, even when the skeleton exists.
    if (!C.TradeWindowOpen) return;
    // Pieces held by a team that is neither the user's nor the rival's are ignored.
    var set = Trades.Holder(C, x) == Me ? _give : Trades.Holder(C, x) == _rival ? _get : null;
    if (set == null) return;
    var i = set.FindIndex(y => y.Key == x.Key);
    if (i >= 0) set.RemoveAt(i);
    else if (set.Count < 3) set.Add(x);     // tope físico de un ticket: tres por lado
    (ReferenceEquals(set, _give) ? _mine : _theirs).Refresh();
    UpdateTicket(true);
  }

  public void OpenFicha(Player p) => _shell.OpenPlayer(p.Id);

  public void Fix(Player p, string action)
  {
    // Las acciones del plantel van por el mismo <c>Act</c> que el resto del juego.
    var err = action switch
    {
      "Bajar" => GameState.Act(new SendDown(p.Id)),
      "Subir" => GameState.Act(new Promote(p.Id)),
      _ => GameState.Act(new Release(p.Id)),   // "Cortar"
    };
    // On error nothing is saved and the ticket stays as it was.
    if (err != null) { _shell.Alert("No permitido", err); return; }
    GameState.Save();
    // After a roster action the player leaves the offered side only. The ask side is rebuilt from
    // the rival's data when the panels are refreshed.
    _give.RemoveAll(x => x.IsPlayer && x.PlayerId == p.Id);
    // Una acción puede mover piezas de los dos paneles: se rearma todo parejo.
    RefreshAll();
    _shell.UpdateChrome();
  }

  void RefreshAll()
  {
    EnsureSkeleton();
    _mine.Fill(); _theirs.Fill(); UpdateHeader(); UpdateTicket(false);
  }

  void UpdateHeader()
  {
    EnsureSkeleton();   // la barra de estado y el botón de ofertas están en el skeleton
    var s = C.State;
    _status.Text = s.Phase switch
    {
      SeasonPhase.Preseason or SeasonPhase.Offseason => "Ventana abierta hasta la J45",
      SeasonPhase.Regular when C.TradeWindowOpen => $"Cierre de cambios: J45 · faltan {45 - s.Jornada + 1} jornadas",
      _ => "Cambios cerrados hasta el receso",
    };
    _status.AddThemeColorOverride("font_color", C.TradeWindowOpen ? Palette.InkSoft : Palette.Red);
    // The badge only shows a number when there are open offers. At zero it reads «Ofertas» alone.
    var n = C.OpenOffers.Count();
    _offersBtn.Text = n > 0 ? $"Ofertas ({n})" : "Ofertas";
  }
}
