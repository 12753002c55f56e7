using System.Linq;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using QualeNix.Util;

namespace QualeNix.Online;

/// <summary>
/// Estado y reglas de un juego intercambiado por red entre uno o dos humanos: elecciones por
/// turno, duelo arcade de lanzamiento y bateo, jugada en vivo sobre el campo, pausa acordada,
/// detección de alejados y paso del juego a la IA.
/// </summary>
public sealed class OnlineGame
{
    public const double PitchWindup = 0.87;
    /// <summary>
    /// Velocidad a la que corre en vivo la jugada respecto del reloj. No toca el resultado: la
    /// sim es determinista y la presentación la sigue.
    /// </summary>
    public const double PlaySpeed = 1.4;

    public Guid LeagueId { get; }
    public Guid Id { get; } = Guid.NewGuid();
    public ScheduledGame Game { get; }
    public int Season { get; }
    public IReadOnlyCollection<int> Humans => _humans;
    public GameResult? Result { get; private set; }
    /// <summary>
    /// Finished is true only after End has run.
    /// </summary>
    public bool Finished => _st == St.Over;
    /// <summary>No hay nadie presente y el juego no pasó a la IA: no avanza.</summary>
    public bool Suspended => _st != St.Over && !_allAi && _present.Count == 0;
    public event Action<GameResult>? Over;
    public event Action<NetOut>? Out;

    private enum St { Pick, Flight, Play, Paused, Over }

    private readonly HashSet<int> _humans;
    private readonly HashSet<int> _present = new();
    private readonly Options _o;
    private readonly Func<double> _now;
    private readonly Rng _rng;
    private readonly IEnumerator<PaRequest> _it;
    private readonly GameSimulator _sim;

    private St _st = St.Pick;
    private int _seq;
    private double _deadline;
    private double _pausedLeft;
    private double _doneAt = -1;
    private bool _allAi;
    private bool _waiting;
    private bool _pauseNext;

    // Petición de inactivo y detección de alejados.
    private readonly Dictionary<int, double> _active = new();
    private readonly Dictionary<int, double> _awayUntil = new();
    private readonly HashSet<int> _dropped = new();
    private string? _pending;
    private int _pendingBy;
    private St _pausedFrom = St.Pick;
    private double _pausedAt;
    private readonly HashSet<int> _resume = new();

    // ---- Pick en curso (un turno) ----
    private PaRequest? _req;
    private NetPick? _off, _def;
    private PitchCall _call;

    // ---- Resolución arcade ----
    private PitchFlight? _flight;
    private PitchRelease? _release;
    private bool _pitchout, _hnr;

    // ---- Jugada en vivo ----
    private FieldPlay? _fp;
    private ArcadeResult? _playDuel;          // el duelo cuya jugada está reproduciéndose
    private readonly List<FieldFrame> _frames = new();
    private readonly List<(int team, NetPlayCmd c)> _cmds = new();
    private double _t0, _nextFrame, _flightLead;
    private int _evSent;
    private bool _aiField;                    // la IA defiende por un defensa que se fue
    private readonly HashSet<int> _subbed = new();   // quienes ya cambiaron en este turno
    private long _subKey = -1;                       // a qué turno corresponde _subbed

    public OnlineGame(Guid leagueId, ScheduledGame game, int season, GameSimulator sim, Rng rng,
                      IEnumerable<int> humans, IEnumerable<int> present, Func<double> now, Options? options = null)
    {
        LeagueId = leagueId; Game = game; Season = season; _sim = sim; _rng = rng; _now = now;
        _o = options ?? new Options();
        // Human teams not playing in this game are ignored.
        _humans = humans.Where(t => t == game.HomeId || t == game.AwayId).ToHashSet();
        // Only humans already present get an initial activity stamp.
        foreach (var c in present) if (_humans.Contains(c)) { _present.Add(c); _active[c] = now(); }
        // The sim asks Controls on each turn, so presence changes take effect on the next request.
        _it = sim.RunOnline(game, season, _humans, Controls).GetEnumerator();
    }

    /// <summary>Un equipo lo controla su humano mientras está presente y el juego no pasó a la IA.</summary>
    private bool Controls(int team) => !_allAi && _present.Contains(team);

    private double Now => _now();
    public bool IsPresent(int team) => _present.Contains(team);
    private int Other(int team) => team == Game.HomeId ? Game.AwayId : Game.HomeId;
    private bool BothHuman => _humans.Contains(Game.HomeId) && _humans.Contains(Game.AwayId);

    // ================================================= arranque y bucle

    /// <summary>Arranca el juego hasta el primer turno.</summary>
    public void Start()
    {
        // _seq starts at 0 and BeginPa raises it, so a second Start does nothing.
        if (_seq != 0) return;                 // arranque único
        foreach (var c in _present) _active[c] = Now;
        MoveNext();
        AfterSubmit(null, null, firstPa: true);
    }

    /// <summary>Avanza la simulación hasta el próximo turno de elección, jugada o final.</summary>
    private bool MoveNext()
    {
        if (_it.MoveNext()) { _req = _it.Current; return true; }
        _req = null; return false;
    }

    /// <summary>Suelta la elección ya completa. Devuelve el reporte del lance resuelto y se queda
    /// parada en lo que pasó después (próximo turno, jugada o final).</summary>
    private PlayReport? Submit()
    {
        MoveNext();
        return _sim.LastReport;
    }

    /// <summary>Tras resolver un turno, el juego se decide a dónde va: IA, final, jugada en vivo
    /// o próximo turno.</summary>
    private void AfterSubmit(ArcadeResult? duel, PlayReport? rep, bool firstPa = false)
    {
        if (_allAi) { RunAllAi(duel, rep); return; }
        if (_req == null) { End(duel, rep); return; }
        if (_req.Play != null) { StartPlay(duel!); return; }
        // Turnos sin elección humana: esperan a que entre alguien.
        if (!_req.UserBatting && !_req.UserPitching)
        {
            BeginPa(firstPa);
            // On a turn with no human choice, the previous result still goes out. The game then
            // stays in _waiting until someone joins.
            if (!firstPa) Send(null, "Result", ResultMsg(_seq - 1, duel, rep));
            _waiting = true;
            return;
        }
        BeginPa(firstPa);
        var pa = Pa();
        if (firstPa) Send(null, "Pa", pa);
        else Send(null, "Result", ResultMsg(_seq - 1, duel, rep, pa, null));
        // An agreed pause that arrived mid-turn takes effect only now, at the start of a pick.
        if (_pauseNext) { _pauseNext = false; Pause(); }
    }

    private void BeginPa(bool first)
    {
        _seq++;
        _st = St.Pick;
        _off = _def = null;
        _hnr = _pitchout = false;
        _waiting = false;
        _release = null;
        _flight = null;
        _deadline = Now + _o.PickSeconds + (first ? 0 : _o.RevealGrace);
    }
    /// <summary>
    /// A steal or pitchout is possible only with a runner on first and second base empty.
    /// </summary>
    private bool StealSpot => _req != null && _req.Bases[0] != null && _req.Bases[1] == null;

    // ================================================= entradas

    /// <summary>
    /// Elección de un turno: fijación del lanzamiento o del bateo, robo, pitchout, cambio de
    /// lanzador o sustitución.
    /// </summary>
    public string? Pick(int team, NetPick p)
    {
        // "ready", and the batter's own "aim", do not count as activity. These can be sent
        // automatically by the client, and counting them would hide an absent player.
        if (p.Kind != "ready" && !(p.Kind == "aim" && _req != null && team == _req.Offense.Id)) Touch(team);
        // During the flight, "aim" and "ready" from the batter for this turn are silently
        // accepted. `is "aim" or "ready"` binds inside the && chain.
        var aiming = _st == St.Flight && _req != null && p.Seq == _seq
                     && p.Kind is "aim" or "ready" && team == _req.Offense.Id;
        if (aiming) return null;
        var rebajando = _st == St.Paused && _pausedFrom == St.Pick;
        if (!(_st == St.Pick || rebajando) || _req == null || _waiting)
            return "No es momento de elegir.";
        // A pause during a pick still lets players set their pitch or swing. Lineup and pitcher
        // changes wait until play resumes.
        if (rebajando && p.Kind is "change" or "sub" or "swap") return "El juego está en pausa.";
        if (p.Seq != _seq) return "Ese turno ya pasó.";
        bool off = team == _req.Offense.Id, def = team == _req.Defense.Id;
        if (!off && !def || (off && !_req.UserBatting) || (def && !_req.UserPitching)) return "Ese lado no es tuyo ahora.";
        switch (p.Kind)
        {
            case "aim" or "ready":
                if (off)
                {
                    var hnr = p.HitAndRun && StealSpot;
                    _off = p with { Kind = "ready", HitAndRun = hnr };
                }
                else if (p.Kind == "aim")
                {
                    // Only defense "aim" picks are checked against the pitcher's repertoire and
                    // the streak rule. Offense picks are normalized to "ready", and hit-and-run is
                    // kept only when a steal is possible.
                    if (p.Type is { } t && !ArcadeDuel.Repertoire(_req.Pitcher).Contains(t))
                        return "Ese lanzamiento no está en su repertorio.";
                    if (_req.Streak.Refusal(p.Call(_req.Pitcher)) is { } prohibido) return prohibido;
                    _def = p;
                }
                else return "Orden no válida.";
                break;
            case "steal":
                if (!off || !StealSpot) return "No hay robo posible.";
                _off = p; break;
            case "pitchout":
                if (!def || !StealSpot) return "No hay pitchout posible.";
                _def = p; break;
            case "change":
                if (!def) return "Solo el que lanza cambia de lanzador.";
                if (_req.Bullpen.All(x => x.Id != p.NewPitcherId)) return "Ese lanzador no está disponible.";
                _req.Action = PaAction.ChangePitcher; _req.NewPitcherId = p.NewPitcherId;
                { var r = Submit(); AfterSubmit(null, r); }
                return null;
            case "sub" or "swap":
                SyncSubs();
                if (_subbed.Contains(team)) return "Ya hiciste un cambio en este turno.";
                var lin = off ? _req.OffenseLineup : _req.DefenseLineup;
                var sub = new LineupSub(team, p.Kind == "sub" ? SubKind.Replace : SubKind.Swap, p.Slot, p.InId, p.Other);
                if (Substitution.Check(lin, off, sub) is { } refuse) return refuse;
                _req.Action = PaAction.Substitute; _req.Sub = sub;
                { var r = Submit(); if (r?.Sub != null) _subbed.Add(team); AfterSubmit(null, r); return r?.SubError; }
            default:
                return "Orden no válida.";
        }
        // The opponent learns only that a choice is locked, never its content.
        if (BothHuman) Send(Other(team), "Locked", _seq);
        TryResolvePicks();
        return null;
    }

    /// <summary>Se resuelve cuando cada humano presente dio su fijación. Si falta alguno, espera al
    /// plazo de <see cref="_deadline"/>.</summary>
    private void TryResolvePicks()
    {
        if (_st != St.Pick || _req == null || _waiting) return;
        var needOff = _req.UserBatting && _present.Contains(_req.Offense.Id);
        var needDef = _req.UserPitching && _present.Contains(_req.Defense.Id);
        // The && binds first. The offense pick is awaited only when the defense is not needed;
        // with both sides human the defense lock alone resolves, since the batter's client sends
        // no pick against a human pitcher unless it steals or hits and runs.
        if (needOff && !needDef && _off == null || needDef && _def == null) return;
        ResolvePicks();
    }

    /// <summary>Da por buenos los <see cref="_off"/>/<see cref="_def"/> dados. Un lado que no
    /// mandó nada deja la elección a la IA.</summary>
    private void ResolvePicks()
    {
        var r = _req!;
        // ---------- Robo solo (ningún lanzamiento) ----------
        if (_off is { Kind: "steal" } && StealSpot)
        {
            r.Action = PaAction.Steal; r.Pitchout = _def?.Kind == "pitchout";
            var rep = Submit(); AfterSubmit(null, rep);
            return;
        }
        var bat = r.Batter; var pit = r.Pitcher;
        _pitchout = _def?.Kind == "pitchout" && StealSpot;
        _hnr = _off?.HitAndRun ?? false;
        _call = _pitchout ? ArcadeDuel.Pitchout(bat, pit)
            : _def?.Kind == "aim" ? ArcadeDuel.Legalize(pit, _def.Call(pit), r.Streak)
              : ArcadeDuel.AiPitchCall(bat, pit, _rng, r.PitcherFatigue, r.Ctx, r.Streak);
        // The client's release data is kept only for a human "aim" that is not a pitchout, and it
        // is used later in the legacy result messages.
        _release = _pitchout || _def?.Kind != "aim" ? null : _def.Release;
        var flight = _flight = ArcadeDuel.Throw(pit, _call, _rng, r.PitcherFatigue, r.Ctx);
        r.Call = _call; r.Flight = flight;
        var point = ArcadeDuel.LegacyZonePoint(flight);
        var cross = ArcadeDuel.LegacyCrossTime(flight);
        var deadline = ArcadeDuel.LegacyDeadline(flight);
        var humanBat = r.UserBatting && _present.Contains(r.Offense.Id);
        if (humanBat)
        {
            _st = St.Flight;
            _flightLead = 0;
            // The human batter's swing deadline is the windup plus the flight time plus
            // FlightGrace. Past it, Tick treats the pitch as taken.
            _deadline = Now + _o.Windup + flight.FlightTime + _o.FlightGrace;
            var pitch = new NetPitch(_seq, cross, null, null, null, null, null, false, _pitchout,
                                  point.X, point.Y, deadline, flight, null);
            Send(r.Offense.Id, "Pitch", pitch);
            if (r.UserPitching && _present.Contains(r.Defense.Id)) Send(r.Defense.Id, "Pitch", pitch);
        }
        else
        {
            // When the AI bats, the live play waits the whole windup plus flight, so clients see
            // the pitch before the field play starts.
            _flightLead = _o.Windup + flight.FlightTime;
            var swing = ArcadeDuel.AiSwing(r.Batter, r.Pitcher, flight, r.Ctx, _rng);
            if (r.UserPitching && _present.Contains(r.Defense.Id))
                Send(r.Defense.Id, "Pitch", new NetPitch(
                    _seq, cross, null, null, null, null, swing.Swung ? 0.5 + swing.TimingErrMs / 1000.0 / cross : null,
                    !swing.Swung, _pitchout, point.X, point.Y, deadline, flight, swing));
            ResolveDuel(swing);
        }
    }

    /// <summary>Swing del bateador humano con su instante medido en el cliente. El punto de la
    /// zona se acepta solo como compatibilidad con clientes viejos.</summary>
    public string? Swing(int team, NetSwing s)
    {
        if (_st != St.Flight || _req == null || _flight == null) return "No hay lanzamiento en el aire.";
        if (s.Seq != _seq) return "Ese turno ya pasó.";
        if (team != _req.Offense.Id) return "Tú no bateas.";
        if (s.TimingErrMs != null || s.Point != null) Touch(team);
        // The timing error is clamped to ±2000 ms. A non-finite value counts as a take. With no
        // timing at all, the legacy zone point is converted instead.
        var swing = s.TimingErrMs is { } e ? double.IsFinite(e) ? SwingInput.Press(Math.Clamp(e, -2000, 2000), s.Dir) : SwingInput.Take
            : ArcadeDuel.FromLegacyPoint(_flight, s.Point, ArcadeDuel.LegacyDeadline(_flight));
        ResolveDuel(swing);
        return null;
    }

    private void ResolveDuel(SwingInput swing)
    {
        var r = _req!;
        var res = ArcadeDuel.Resolve(r.Batter, r.Pitcher, _flight!, swing, r.Ctx, _rng);
        r.Action = PaAction.Pitch; r.Outcome = res.Outcome; r.Batted = res.Batted; r.Arcade = res; r.HitAndRun = _hnr; r.Pitchout = _pitchout;
        var rep = Submit();
        AfterSubmit(res, rep);
    }

    // ---------- jugada en vivo ----------

    /// <summary>La sim ya tiene la jugada; ahora los clientes la ven correr sobre el campo.</summary>
    private void StartPlay(ArcadeResult duel)
    {
        _fp = _req!.Play!;
        _playDuel = duel;
        _st = St.Play;
        // La jugada arranca tras el margen de presentación y, si el bateo lo hizo la IA, tras el vuelo.
        _t0 = Now + _o.PlayLead + _flightLead;
        _nextFrame = _t0;
        _doneAt = -1;
        _evSent = 0;
        _frames.Clear(); _cmds.Clear();
        _aiField = false;
        // Solo defiende a mano el defensa humano presente.
        _fp.ManualDefense = _fp.UserDefense && _present.Contains(_req.Defense.Id);
        int?[] occ = new int?[9];
        for (int i = 0; i < 9; i++) occ[i] = _fp.F[i].Player?.Id;
        int?[] bb = new int?[3];
        for (int b = 1; b <= 3; b++) bb[b - 1] = _fp.R[b]?.Player.Id;
        Send(null, "PlayStart", new NetPlayStart(_seq, ArcadeDuel.ToLegacy(duel, _release), occ, _fp.R[0].Player.Id, bb,
                                                _fp.UserOffense, _fp.UserDefense, _o.PlayLead + _flightLead, duel));
    }

    /// <summary>Una orden a mitad de jugada: el ataque manda a sus corredores, la defensa elige
    /// los tiros y, con control manual, mueve y cambia de fielder.</summary>
    public string? PlayCommand(int team, NetPlayCmd c)
    {
        if (!(_st == St.Play || _st == St.Paused && _pausedFrom == St.Play) || _fp == null || _req == null) return "No hay jugada en curso.";
        if (c.Seq != _seq) return "Esa jugada ya terminó.";
        bool off = team == _req.Offense.Id && _fp.UserOffense, def = team == _req.Defense.Id && _fp.UserDefense;
        bool manual = def && _fp.ManualActive;
        var ok = c.Kind switch {
            "send" => off && c.Base is >= 1 and <= 4,
            "all" or "hold" => off,
            "throw" => def && c.Base is >= 1 and <= 4,
            "cutoff" => def,
            "move" => manual && c.Base is >= 0 and <= 8,
            "switch" => manual,
            _ => false,
        };
        if (!ok) return "Orden no válida.";
        Touch(team);
        // Once the AI has taken over a departed defender, later defensive commands are ignored but
        // still count as activity.
        if (def && _aiField) return null;                 // la IA ya defiende por él
        // Antes de que arranque la jugada solo se acepta el movimiento.
        if (Now < _t0 && c.Kind != "move") return null;
        _cmds.Add((team, c));                              // se aplican a la jugada, no al duelo
        return null;
    }

    /// <summary>Aplica a la jugada las órdenes encoladas.</summary>
    private void ApplyCommands(FieldPlay fp)
    {
        foreach (var (_, c) in _cmds) switch (c.Kind)
        {
            case "send": fp.CmdSend(c.Base); break;
            case "all": fp.CmdSendAll(); break;
            case "hold": fp.CmdHoldAll(); break;
            case "throw": fp.CmdThrow(c.Base); break;
            case "cutoff": fp.CmdCutoff(); break;
            case "move": fp.SetMoveDir(c.Base); break;
            case "switch": fp.CmdSwitch(); break;
        }
        _cmds.Clear();
    }

    /// <summary>Saltar la jugada: si el rival no la está mirando, la IA la corre hasta el final
    /// sin órdenes y el cierre sigue su curso normal.</summary>
    public string? SkipPlay(int team)
    {
        Touch(team);
        if (_st != St.Play || _fp == null) return null;
        if (_present.Contains(Other(team))) return "El rival también está mirando la jugada.";
        _cmds.Clear();                                   // sin mirar no se dio ninguna orden
        ManualFieldAi.RunToEnd(_fp);                     // controles manuales incluidos
        return null;
    }

    private void TickPlay()
    {
        var fp = _fp!;
        // La jugada corre PlaySpeed veces más rápido que el reloj desde su arranque.
        double now = Now;
        // Elapsed play time is wall time since _t0 scaled by PlaySpeed. At 1.4, two real seconds
        // advance the play to T = 2.8.
        double el = Math.Max(0, now - _t0) * PlaySpeed;
        // The cap of 2000 steps bounds the catch-up work in one tick after a long gap. Commands
        // queued before a step are applied to that step.
        for (int g = 0; !fp.Done && fp.T < el && g < 2000; g++)
        {
            if (_cmds.Count > 0) ApplyCommands(fp);
            if (_aiField) ManualFieldAi.Step(fp);
            fp.Step();
        }
        if (now < _t0) return;                           // aún no arranca
        // A frame also goes out on the tick the play finishes, so the final state always reaches
        // clients even if FrameEvery has not elapsed.
        if (now >= _nextFrame || (fp.Done && _doneAt < 0))
        {
            // Only events after _evSent go into the frame, so each event is sent once.
            _frames.Add(fp.Capture(_evSent));
            _evSent = fp.Events.Count;
            _nextFrame = now + _o.FrameEvery;
        }
        if (fp.Done && _doneAt < 0) _doneAt = now;
        if (_frames.Count > 0)
        {
            Send(null, "Frames", new NetFrames(_seq, _frames.ToList()));
            _frames.Clear();
        }
        // A home run stays on screen for HrHold (1.6 s) after the play ends, other plays for
        // EndHold (1.0 s). After that the play is handed back to the sim.
        if (_doneAt >= 0 && now >= _doneAt + (fp.IsHomeRun ? _o.HrHold : _o.EndHold)) FinishPlay();
    }

    private void FinishPlay()
    {
        var duel = _playDuel!;
        _fp = null; _playDuel = null; _cmds.Clear(); _aiField = false;
        var rep = Submit();
        AfterSubmit(duel, rep);
    }

    // ---------- reloj y presencia ----------

    public void Tick()
    {
        if (_st == St.Over || Suspended) return;
        CheckAway();
        if (_st == St.Over || Suspended) return;
        switch (_st)
        {
            case St.Pick:
                if (!_waiting && Now >= _deadline) ResolvePicks();
                break;
            case St.Flight:
                if (Now >= _deadline) ResolveDuel(SwingInput.Take);   // no reclama: lo toma como strike
                break;
            case St.Play:
                TickPlay();
                break;
            default: break;
        }
    }

    /// <summary>Un humano entra (o vuelve) al juego y recupera su control donde estaba.</summary>
    public void Join(int team)
    {
        if (!_humans.Contains(team) || _st == St.Over) return;
        bool frozen = Suspended;
        _present.Add(team);
        _dropped.Remove(team);
        Touch(team);
        // A join while the game is waiting releases the idle turn right away.
        if (_waiting) { _waiting = false; var r = Submit(); AfterSubmit(null, r); }
        // Si no había nadie, el plazo de elección vuelve a empezar.
        else if (frozen && _st == St.Pick) _deadline = Now + _o.PickSeconds;
        SendStatus();
    }

    /// <summary>Un humano se va: se cancela la petición pendiente y la IA toma lo que le tocaba
    /// (su defensa en la jugada o su swing en vuelo).</summary>
    public void Leave(int team)
    {
        if (!_present.Remove(team) || _st == St.Over) return;
        // Si era el último alejado, se levanta la pausa.
        if (_awayUntil.Remove(team) && _awayUntil.Count == 0) Unpause();
        if (_pending != null) _pending = null;
        _resume.Remove(team);
        // If everyone still present had already asked to resume, the one who left no longer blocks
        // the agreed pause.
        if (_st == St.Paused && _awayUntil.Count == 0 && _present.Count > 0
            && _present.All(_resume.Contains)) Resume(_present.First());
        // A play paused for absence still hands a departed defender to the AI.
        var st = _st == St.Paused ? _pausedFrom : _st;
        if (_st == St.Pick) TryResolvePicks();
        else if (st == St.Play && _fp != null && _req != null && team == _req.Defense.Id && _fp.UserDefense)
            AiFields(team);
        else if (_st == St.Flight && _req != null && team == _req.Offense.Id && _flight != null)
            ResolveDuel(ArcadeDuel.AiSwing(_req.Batter, _req.Pitcher, _flight, _req.Ctx, _rng));
        SendStatus();
    }

    /// <summary>La IA maneja el campo de un defensa que se fue: sus órdenes encoladas se pierden.</summary>
    private void AiFields(int team)
    {
        var fp = _fp!;
        _cmds.RemoveAll(x => x.team == team);
        fp.ManualDefense = false;
        // The AI only moves fielders while manual control is active. The move direction is reset
        // so the departed player's last input does not persist.
        if (!fp.ManualActive) return;
        fp.SetMoveDir(0);
        _aiField = true;
    }

    /// <summary>Pedir la pausa o que la simulación siga sola. Si el rival humano no está presente,
    /// la simulación se acepta de inmediato.</summary>
    public string? Request(int team, string kind)
    {
        if (_st == St.Over) return "El juego terminó.";
        if (!_present.Contains(team)) return "No estás en el juego.";
        Touch(team);
        if (kind is not ("pausa" or "simular")) return "Petición no válida.";
        // Pausing needs two present humans. Against the AI or an absent opponent, "simular" goes
        // to the AI at once.
        var humanOtro = BothHuman && _present.Contains(Other(team));
        if (!humanOtro)
        {
            if (kind == "simular") { RunAllAi(null, null); return null; }
            else return "Contra la IA no hace falta pausar: puedes salir y volver.";
        }
        if (_pending != null) return "Ya hay una petición pendiente.";
        if (kind == "pausa" && _st == St.Paused) return "El juego ya está en pausa.";
        _pending = kind; _pendingBy = team;
        SendStatus();
        return null;
    }

    public string? Respond(int team, bool accept)
    {
        Touch(team);
        // Only the other human can answer, and an answer clears the request whether it is accepted
        // or refused.
        if (_pending == null || team == _pendingBy || !_humans.Contains(team)) return "No hay ninguna petición para ti.";
        var kind = _pending; _pending = null;
        if (!accept)
        {
            Send(_pendingBy, "Declined", kind);
            SendStatus();
            return null;
        }
        if (kind == "simular") { RunAllAi(null, null); return null; }
        // La pausa no parte por la mitad la jugada que ya se está viviendo.
        if (_st == St.Pick && !_waiting) Pause(); else _pauseNext = true;
        SendStatus();
        return null;
    }

    private void Pause()
    {
        _resume.Clear();
        _pausedFrom = St.Pick;
        _pausedAt = Now;
        _pausedLeft = Math.Max(0, _deadline - Now);
        _st = St.Paused;
        SendStatus();
    }

    public string? Resume(int team)
    {
        if (_st != St.Paused) return "El juego no está en pausa.";
        if (!_present.Contains(team)) return "No estás en el juego.";
        // Mientras haya alejados, reanudar solo confirma la presencia.
        if (_awayUntil.Count > 0) { Touch(team); return null; }
        _active[team] = Now;                       // ya está respondiendo: no lo cuenta como inactivo
        _resume.Add(team);                         // los dos listos: el juego arranca solo
        // Play restarts only when every present human has asked to resume.
        if (!_present.All(_resume.Contains)) { SendStatus(); return null; }
        Unpause();
        SendStatus();
        return null;
    }

    private void Unpause()
    {
        var now = Now;
        var paused = Math.Max(0, now - _pausedAt);
        // Activity stamps move forward by the time spent paused, so the pause never counts toward
        // AwayAfter. The stamp is capped at now: last seen at 10, paused from 20 to 50, gives 40.
        foreach (var k in _active.Keys.ToList()) _active[k] = Math.Min(now, _active[k] + paused);
        _resume.Clear();
        _st = _pausedFrom;
        switch (_st)
        {
            // The pick deadline gets back what was left at pause time plus ResumeGrace. For
            // example, 12 s left becomes 15 s after resuming.
            case St.Pick: _deadline = now + _pausedLeft + _o.ResumeGrace; break;
            // A play resumes where it stopped. Its start, next frame and end time all move by the
            // paused span, so the elapsed play time does not jump ahead.
            case St.Play: _t0 += paused; _nextFrame += paused; if (_doneAt >= 0) _doneAt += paused; break;
        }
        if (_pauseNext && _st == St.Pick && !_waiting) { _pauseNext = false; Pause(); }
        else if (_st == St.Pick) TryResolvePicks();
    }

    // ---------- humano inactivo ----------

    /// <summary>Cualquier mensaje del humano confirma que sigue aquí.</summary>
    public string? Alive(int team)
    {
        if (!_humans.Contains(team)) return "No juegas en este juego.";
        Touch(team);
        return null;
    }

    /// <summary>El humano fue desconectado por inactivo y todavía no volvió.</summary>
    public bool DroppedAway(int team) => _dropped.Contains(team) && !_present.Contains(team);

    /// <summary>Registra actividad del humano; si estaba marcado como alejado, deja de estarlo y,
    /// si era el último, se reanuda el juego.</summary>
    private void Touch(int team)
    {
        if (!_humans.Contains(team) || _st == St.Over) return;
        _active[team] = Now;
        // Touch unpauses only when the player was marked away. Any message during the grace period
        // cancels their away mark.
        if (!_awayUntil.Remove(team)) return;
        if (_awayUntil.Count == 0) Unpause();               // regresó antes de que venciera la gracia
        SendStatus();
    }

    /// <summary>Detecta a los inactivos: pausa el juego y, si no responden dentro de la gracia,
    /// los desconecta.</summary>
    private void CheckAway()
    {
        var now = Now;
        if (_st == St.Paused)
        {
            // While paused, only the away grace periods are checked. When one expires the player
            // is dropped and the game continues without them.
            if (_awayUntil.Count == 0) return;
            List<int>? expired = null;
            foreach (var (k, u) in _awayUntil) if (now >= u) (expired ??= new()).Add(k);
            if (expired != null) foreach (var k in expired) DropAway(k);
            return;
        }
        // Away detection runs only while a human choice is open or a live play has started. A
        // waiting turn, a pitch in flight or the lead-in before a play never counts as inactivity,
        // so nobody is marked away for time they had no way to act.
        if (_allAi || (_st != St.Pick || _waiting) && !(_st == St.Play && now >= _t0)) return;
        List<int>? away = null;
        // A team with no activity entry counts as active now. With AwayAfter = 60, a human last
        // seen at 100 becomes away at 160 or later.
        foreach (var k in _present) if (now - _active.GetValueOrDefault(k, now) >= _o.AwayAfter) (away ??= new()).Add(k);
        if (away == null) return;
        // Pausa por alejados: el juego les espera la respuesta antes de seguir sin ellos.
        _pausedFrom = _st;
        _pausedAt = now;
        // Only a pick deadline is kept across the pause. Flight and Play have no countdown to
        // carry, so their remaining time is zero.
        _pausedLeft = _st == St.Pick ? Math.Max(0, _deadline - now) : 0;
        _st = St.Paused;
        _resume.Clear();
        foreach (var k in away) _awayUntil[k] = now + _o.AwayGrace;
        SendStatus();
    }

    /// <summary>Desconecta a un alejado cuya gracia venció; el juego sigue sin él.</summary>
    private void DropAway(int team)
    {
        _awayUntil.Remove(team);
        _dropped.Add(team);
        if (_awayUntil.Count == 0) Unpause();
        // Leave runs after Unpause, so the restored state (pick, play or flight) is handed to the
        // AI.
        Leave(team);
    }

    /// <summary>Termina con la IA el juego que sigue abierto.</summary>
    public void FinishWithAi()
    {
        if (_st != St.Over) RunAllAi(null, null);
    }

    /// <summary>IA en global: corre lo que queda del juego sin duelo arcade, con las jugadas
    /// resueltas por la IA, hasta el final.</summary>
    private void RunAllAi(ArcadeResult? duel, PlayReport? rep)
    {
        // Once _allAi is set, Controls returns false for both teams, so the sim decides every
        // choice. Status, queued pauses and away checks stop affecting the game.
        if (_st == St.Over) return;
        _allAi = true; _st = St.Pick; _waiting = false;
        _awayUntil.Clear();
        // The 5000 iteration cap bounds the loop if the sim never ends the game.
        for (int safety = 0; _req != null && safety++ < 5000; )
        {
            // Pending live plays are run to their end by the AI. Pitch requests clear any partial
            // arcade data so the sim resolves them itself.
            if (_req.Play != null) { _cmds.Clear(); ManualFieldAi.RunToEnd(_req.Play); }
            else
            {
                _req.Action = PaAction.Pitch;
                _req.Outcome = null; _req.Batted = null; _req.Flight = null; _req.Arcade = null;
            }
            Submit();
        }
        End(null, null, simulated: true);
    }

    private void End(ArcadeResult? duel, PlayReport? rep, bool simulated = false)
    {
        // End runs only once, even when reached from several paths.
        if (_st == St.Over) return;
        _st = St.Over;
        Result = _sim.LastResult;
        Send(null, "Result", ResultMsg(_seq, duel, rep, null, Result));
        SendStatus();
        // Result comes from the sim. Listeners get it together with the final status.
        Over?.Invoke(Result!);
    }

    // ================================================= envío y resúmenes

    private void Send(int? team, string method, object payload) => Out?.Invoke(new NetOut(team, method, payload));

    private NetResult ResultMsg(int seq, ArcadeResult? duel, PlayReport? rep, NetPa? next = null, GameResult? final = null)
        => new NetResult(seq, duel == null ? null : ArcadeDuel.ToLegacy(duel, _release), Map(rep), next, final, duel);

    public NetStatus Status() => new NetStatus(
        Id,
        _st == St.Over ? "final" : _st == St.Paused ? "pausa" : Suspended ? "suspendido" : "vivo",
        new[] { Game.HomeId, Game.AwayId }.ToDictionary(t => t, Controls),
        new[] { Game.HomeId, Game.AwayId }.ToDictionary(t => t, _present.Contains),
        _pending, _pending != null ? _pendingBy : null,
        _st == St.Paused ? _pausedLeft : _st == St.Pick ? Math.Max(0, _deadline - Now) : 0,
        _resume.ToList(),
        _st != St.Paused ? null : _awayUntil.Count > 0 ? "away" : "acordada",
        _awayUntil.Count > 0 ? _awayUntil.ToDictionary(kv => kv.Key, kv => Math.Max(0, kv.Value - Now)) : null,
        _dropped.Count > 0 ? _dropped.Where(t => !_present.Contains(t)).ToList() : null);

    private void SendStatus() => Send(null, "Status", Status());

    /// <summary>El turno de elección en curso, si lo hay, para quien se conecta a mitad del juego.</summary>
    public NetPa? CurrentPa()
        => _st is St.Pick or St.Paused && _req != null && _req.Play == null && !_waiting ? Pa() : null;

    public LiveGameDto Summary(Func<int, string> abbr) => new(
        Id, Game.Id, abbr(Game.HomeId), abbr(Game.AwayId),
        Result?.Home.Runs ?? _req?.HomeRuns ?? 0, Result?.Away.Runs ?? _req?.AwayRuns ?? 0,
        _req?.Inning ?? Result?.Innings ?? 1, _req?.Bottom ?? true, Status().State);

    /// <summary>Llave del turno: inning, mitad y apariciones al bate acumuladas de ambos equipos.</summary>
    private static long AtBatKey(PaRequest r)
        => (r.Inning * 2 + (r.Bottom ? 1 : 0)) + 64L * (r.HomeBox.Batters.Sum(b => b.Line.PA)
                                                      + r.AwayBox.Batters.Sum(b => b.Line.PA));

    private void SyncSubs()
    {
        if (_req == null) return;
        var k = AtBatKey(_req);
        // The per-turn substitution set is cleared only when the key changes, so it survives
        // re-sends of the same turn.
        if (k != _subKey) { _subKey = k; _subbed.Clear(); }
    }

    private NetPa Pa()
    {
        SyncSubs();
        var r = _req!;
        return new NetPa(
            _seq, r.Inning, r.Bottom, r.Outs, r.AwayRuns, r.HomeRuns,
            r.Home.Id, r.Away.Id, r.Offense.Id, r.Defense.Id,
            r.Batter.Id, r.Pitcher.Id,
            r.Bases.Select(b => b?.Id).ToArray(),
            r.PitcherPitches, r.CatcherDefense, r.PitcherFatigue, r.TeamDefense, r.Ctx.Pressure, r.Ctx.BigGame, r.Ctx.BatterDay, r.Ctx.PitcherDay,
            r.OnDeck.Select(x => x.Id).ToList(), r.Bullpen.Select(x => x.Id).ToList(),
            r.UserBatting, r.UserPitching, LiveJson.Clone(r.AwayBox), LiveJson.Clone(r.HomeBox),
            _st == St.Paused ? _pausedLeft : Math.Max(0, _deadline - Now),
            Net(r.HomeLineup), Net(r.AwayLineup),
            r.AiSubs.Count > 0 ? r.AiSubs.Select(s => new NetSub(s.TeamId, s.In.Id, s.Out.Id, s.Text)).ToList() : null,
            ArcadeDuel.PitchFeel, r.Streak);
    }

    private NetLineup Net(LiveLineup l) => new(
        l.TeamId, l.Order.Select(p => p.Id).ToList(), l.Pos.ToList(),
        l.Bench.Select(p => p.Id).ToList(), l.Gone.Select(p => p.Id).ToList(), l.Next,
        _subbed.Contains(l.TeamId));

    private static NetReport? Map(PlayReport? r)
    {
        if (r == null) return null;
        FieldFrameEnd? fieldEnd = r.Field is { } f
            ? new FieldFrameEnd(f.Outcome, f.InfieldHit, f.DoublePlay, f.TriplePlay, f.SacFly, f.GroundRuleDouble, f.Mark, f.HrFeet, f.Outcome == PaOutcome.HomeRun, 0, 0)
            : null;
        return new NetReport(
            r.Outcome, r.Batter?.Id, Ids(r.BasesBefore), Ids(r.BasesAfter), r.Scored.Select(x => x.Id).ToList(), r.OutsBefore, r.OutsAfter, r.Note,
            r.Steal is { } s ? new NetSteal(s.Runner.Id, s.Success, s.Pitchout, s.ByAi) : null,
            r.NewPitcher?.Id, r.DoublePlay, r.SacFly, fieldEnd, r.FieldText, r.Sub is { } q ? new NetSub(q.TeamId, q.In.Id, q.Out.Id, q.Text) : null);
    }

    internal static int?[] Ids(Player?[] b) => b.Select(x => x?.Id).ToArray();

    /// <summary>Tiempos por defecto del juego. Se pasan por <see cref="OnlineGame"/> para poder
    /// probarlos con otros valores.</summary>
    public sealed class Options
    {
        public double PickSeconds = 30;         // plazo de elección de un turno
        public double RevealGrace = 3;          // … y un vistazo al resultado del turno pasado
        public double FlightGrace = 3;          // margen para que el swing del bateador llegue
        public double PlayLead = 0.5;           // espera antes de arrancar la jugada en vivo
        public double FrameEvery = 0.05;        // un cuadro cada 50 ms
        public double EndHold = 1.0;            // resumen de jugada
        public double HrHold = 1.6;             // un jonrón dura un poco más
        public double ResumeGrace = 3;          // gracia al reanudar tras una pausa
        public double Windup = OnlineGame.PitchWindup;
        /// <summary>Segundos sin actividad tras los que un humano se considera alejado.</summary>
        public double AwayAfter = 60;
        public double AwayGrace = 30;           // gracia antes de desconectar al alejado
    }
}
