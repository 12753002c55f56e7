using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;

namespace Alnora.Game.Online {
    /// <summary>Juego en vivo de Online Duel. El servidor arbitra: de él llegan las tomas, los
    /// lanzamientos, los resultados, las jugadas de campo y el estado del juego, y a él van los picks
    /// y los swings de este equipo.</summary>
    public sealed class NetDuel {
        readonly League _league;
        // nivel local previo al que impuso el juego: se devuelve al cerrar
        static string _localFeel;
        bool _closed;
        public NetGameInfo Info { get; }
        public Guid Id => Info.Id;
        public int MyTeam { get; }
        /// <summary>
        /// This assumes MyTeam is one of the two teams in Info. Any other id yields HomeId.
        /// </summary>
        public int RivalTeam => MyTeam == Info.HomeId ? Info.AwayId : Info.HomeId;
        /// <summary>Manager del rival, o null si el juego es contra la IA.</summary>
        public string RivalDirector => RivalTeam == Info.HomeId ? Info.HomeDirector : Info.AwayDirector;
        public bool VsHuman => RivalDirector is not null;
        public NetStatus Status { get; private set; }
        /// <summary>Última jugada que ve este equipo (la que hay que pedir ahora mismo).</summary>
        public NetPa Pa { get; private set; }
        public PaRequest Current { get; private set; }
        /// <summary>Reloj local (segundos de Clock) en que acaba la ventana de la toma actual.</summary>
        public double PickEndsAt { get; private set; }
        public GameResult Final { get; private set; }

        public event Action<PaRequest> PaArrived;
        public event Action RivalLocked;
        public event Action<NetPitch> PitchArrived;
        public event Action<NetResult> ResultArrived;
        public event Action<NetPlayStart> PlayStarted;
        public event Action<NetFrames> FramesArrived;
        public event Action<NetStatus> StatusChanged;

        public event Action<string> Declined;
        /// <summary>
        /// Milliseconds since engine start, turned into seconds. It is the base for PickEndsAt.
        /// </summary>
        public static double Clock => Godot.Time.GetTicksMsec() / 1000.0;
        NetDuel(NetGameInfo info, int myTeam, League league) {
            Info = info; MyTeam = myTeam; _league = league;
            OnlineClient.Live += OnLive;
        }

        /// <summary>Se une al juego y espera la primera toma (o la siguiente que trae un resultado);
        /// si no llega a tiempo, falla.</summary>
        public static async Task<NetDuel> Open(Guid gameId, League league, int myTeam) {
            var first = new TaskCompletionSource<NetPa>();
            NetStatus status = null;
            void OnJoinLive(Guid g, string m, object x) {
                if (g != gameId) return;
                // A Result carrying a Next at-bat also counts as the first at-bat, so a join that
                // lands mid-play still resolves. TrySetResult keeps only the first one.
                if (m == "Pa") first.TrySetResult((NetPa)x);
                else if (m == "Result" && ((NetResult)x).Next is { } nx) first.TrySetResult(nx);
                else if (m == "Status") status = (NetStatus)x;
            }
            // The handler is subscribed before JoinGame is invoked, so a Pa, Result or Status that
            // arrives during the join is not lost.
            OnlineClient.Live += OnJoinLive;
            NetDuel d = null;
            try {
                var info = await OnlineClient.Invoke<NetGameInfo>("JoinGame", gameId)
                    ?? throw new OnlineError("El juego ya no está en curso.");
                d = new NetDuel(info, myTeam, league);
                // se espera (con tope) a la primera toma; si no llega, es que el rival no entró a tiempo
                if (await Task.WhenAny(first.Task, Task.Delay(20000)) != first.Task)
                    throw new OnlineError("El juego no empezó: el rival no entró.");
                // el Status recibido antes de existir el duelo vale solo si no llegó otro después
                if (d.Current == null) d.SetPa(first.Task.Result);
                // The same rule applies here: a Status applied by OnLive is newer than the one
                // buffered by the temporary handler.
                if (d.Status == null && status != null) d.Status = status;
            } catch {
                // On any failure, including the 20 s timeout, the half-built duel is closed. That
                // unsubscribes it, restores the local feel and sends LeaveGame before the
                // exception is rethrown.
                d?.Close();
                throw;
            } finally {
                // The temporary handler is always removed, on success or failure. After this point
                // only OnLive listens.
                OnlineClient.Live -= OnJoinLive;
            }
            return d;
        }

        public void Close() {
            // This is set first so Alive stops before the LeaveGame message goes out.
            _closed = true;
            OnlineClient.Live -= OnLive;
            if (_localFeel != null) {
                ArcadeDuel.UsePitchFeel(_localFeel);
                _localFeel = null;
            }
            OnlineClient.Fire("LeaveGame", Id);
        }

        void OnLive(Guid game, string method, object payload) {
            if (game != Id) return;
            switch (method) {
                case "Pa":
                    SetPa((NetPa)payload);
                    PaArrived?.Invoke(Current);
                    break;
                case "Locked":
                    RivalLocked?.Invoke();
                    break;
                case "Pitch":
                    PitchArrived?.Invoke((NetPitch)payload);
                    break;
                case "Result":
                    var r = (NetResult)payload;
                    // Final is only replaced when a result brings one, so a later result without
                    // it keeps the final score.
                    if (r.Final != null) Final = r.Final;
                    ResultArrived?.Invoke(r);
                    break;
                case "PlayStart":
                    PlayStarted?.Invoke((NetPlayStart)payload);
                    break;
                case "Frames":
                    FramesArrived?.Invoke((NetFrames)payload);
                    break;
                case "Status":
                    var s = (NetStatus)payload;
                    Status = s;
                    // el reloj del árbitro se toma solo con el juego vivo o en pausa
                    if (Pa != null && s.State is "vivo" or "pausa")
                        PickEndsAt = Clock + s.Clock;
                    StatusChanged?.Invoke(s);
                    break;
                case "Declined":
                    Declined?.Invoke((string)payload);
                    break;
            }
        }

        Player P(int id) => _league.Player(id);
        /// <summary>
        /// This overload is for optional ids; a null id gives a null player instead of a lookup.
        /// </summary>
        Player P(int? id) => id is int i ? _league.Player(i) : null;

        /// <summary>Fija una toma recibida del servidor, aplica su nivel de lanzamiento (guardando el local)
        /// y la pasa a PaRequest.</summary>
        public PaRequest SetPa(NetPa pa) {
            Pa = pa;
            if (pa.PitchFeel is { } feel && feel != ArcadeDuel.PitchFeel) {
                var prev = ArcadeDuel.PitchFeel;
                // The local level is saved only when the switch succeeds and nothing is saved yet.
                // A second server feel must not overwrite the original with a server value.
                if (ArcadeDuel.UsePitchFeel(feel) && _localFeel == null)
                    _localFeel = prev;
            }
            // The server sends the remaining window in seconds and it is converted to a local
            // deadline. For example, Clock 100.0 plus pa.Clock 25 gives PickEndsAt 125.0.
            PickEndsAt = Clock + pa.Clock;
            return Current = Request(pa);
        }

        public PaRequest Request(NetPa pa) {
            bool atk = pa.OffenseId == MyTeam;
            var req = new PaRequest {
                Home = _league.Team(pa.HomeId), Away = _league.Team(pa.AwayId),
                Offense = _league.Team(pa.OffenseId), Defense = _league.Team(pa.DefenseId),
                Batter = P(pa.BatterId), Pitcher = P(pa.PitcherId),
                Bases = pa.Bases.Select(P).ToArray(),
                HomeBox = pa.HomeBox, AwayBox = pa.AwayBox,
                Inning = pa.Inning, Outs = pa.Outs, HomeRuns = pa.HomeRuns, AwayRuns = pa.AwayRuns,
                PitcherPitches = pa.PitcherPitches, CatcherDefense = pa.CatcherDefense, Bottom = pa.Bottom,
                UserBatting = atk, UserPitching = !atk, PitcherFatigue = pa.PitcherFatigue,
                TeamDefense = pa.TeamDefense,
                Ctx = new DuelContext { Pressure = pa.Pressure, BigGame = pa.BigGame,
                    BatterDay = pa.BatterDay, PitcherDay = pa.PitcherDay,
                    CatcherDefense = pa.CatcherDefense },
                Streak = atk ? PitchStreak.Empty : pa.Streak ?? PitchStreak.Empty
            };
            req.OnDeck.AddRange(pa.OnDeck.Select(P));
            // The bullpen is filled only when this team is pitching, since only the defense can
            // change pitchers.
            if (!atk) req.Bullpen.AddRange(pa.Bullpen.Select(P));
            // alineaciones y cambios de la IA tal como los manda el servidor
            if (pa.HomeLineup != null) req.HomeLineup = Lineup(pa.HomeLineup);
            if (pa.AwayLineup != null) req.AwayLineup = Lineup(pa.AwayLineup);
            // A missing list of AI substitutions is treated as empty.
            foreach (var x in pa.AiSubs ?? new())
                req.AiSubs.Add(new SubReport { In = P(x.InId), Out = P(x.OutId), TeamId = x.TeamId, Text = x.Text });
            return req;
        }

        LiveLineup Lineup(NetLineup n) {
            var l = new LiveLineup { TeamId = n.TeamId, Next = n.Next, SubUsed = n.SubUsed };
            l.Order.AddRange(n.Order.Select(P));
            l.Pos.AddRange(n.Pos);
            l.Bench.AddRange(n.Bench.Select(P));
            l.Gone.AddRange(n.Gone.Select(P));
            return l;
        }

        /// <summary>¿Esta toma es la del manager local?</summary>
        public bool MineNow(NetPa pa) => pa.OffenseId == MyTeam ? pa.OffenseHuman : pa.DefenseHuman;

        /// <summary>Pasa un resultado recibido del servidor a PlayReport.</summary>
        public PlayReport Report(NetReport r) {
            // A missing report passes through as null.
            if (r == null) return null;
            var rep = new PlayReport {
                Outcome = r.Outcome, Batter = P(r.BatterId), BasesBefore = r.BasesBefore.Select(P).ToArray(),
                BasesAfter = r.BasesAfter.Select(P).ToArray(), OutsBefore = r.OutsBefore, OutsAfter = r.OutsAfter,
                Note = r.Note, NewPitcher = P(r.NewPitcherId), DoublePlay = r.DoublePlay, SacFly = r.SacFly,
                FieldText = r.FieldText,
                Steal = r.Steal is { } st ? new StealReport { Runner = P(st.RunnerId), Success = st.Success, Pitchout = st.Pitchout, ByAi = st.ByAi } : null
            };
            rep.Scored.AddRange(r.Scored.Select(P));
            if (r.Sub is { } su)
                rep.Sub = new SubReport { In = P(su.InId), Out = P(su.OutId), TeamId = su.TeamId, Text = su.Text };
            if (r.Field is { } fi)
                rep.Field = new FieldResult { Outcome = fi.Outcome, InfieldHit = fi.InfieldHit,
                    DoublePlay = fi.DoublePlay, TriplePlay = fi.TriplePlay, SacFly = fi.SacFly, GroundRuleDouble = fi.GroundRuleDouble, Mark = fi.Mark, HrFeet = fi.HrFeet };
            return rep;
        }

        /// <summary>Jugada de campo dirigida por el servidor, para verla en este cliente.</summary>
        public FieldPlay Puppet(NetPlayStart s) {
            var f = new FieldPlay();
            // este lado maneja su parte del campo solo si es la suya y la lleva un humano
            bool atk = Pa?.OffenseId == MyTeam;
            f.BeginRemote(P(s.BatterId), s.Bases.Select(P).ToArray(), s.Fielders.Select(P).ToArray(),
                atk && s.OffenseHuman, !atk && s.DefenseHuman);
            return f;
        }

        // ---- picks ----
        public void Aim(PitchCall call, bool hitAndRun = false) => Pick(new NetPick(
            Pa.Seq, "aim", default, default, hitAndRun, default, -1, default, -1, call.Effort, call.Accuracy, call.Type, call.TargetX));

        public void Ready(bool hitAndRun = false) => Pick(new NetPick(
            Pa.Seq, "ready", default, default, hitAndRun, default, -1, default, -1, default, default, default, default));

        public void Steal() => Pick(new NetPick(
            Pa.Seq, "steal", default, default, default, default, -1, default, -1, default, default, default, default));

        public void Pitchout() => Pick(new NetPick(
            Pa.Seq, "pitchout", default, default, false, default, -1, default, -1, default, default, default, default));

        public void ChangePitcher(int id) => Pick(new NetPick(
            Pa.Seq, "change", default, default, false, id, -1, default, -1, default, default, default, default));

        public void Substitute(LineupSub s) => Pick(new NetPick(
            Pa.Seq, s.Kind == SubKind.Replace ? "sub" : "swap", default, default, false,
            default, s.Slot, s.InId, s.OtherSlot, default, default, default, default));

        void Pick(NetPick p) => Call("Pick", Id, p);

        public void Swing(double? timingErrMs, int dir) => Call("Swing", Id, new NetSwing(
            Pa.Seq, default, timingErrMs, timingErrMs.HasValue ? dir : 0));

        // ---- campo ----
        /// <summary>Comando de campo para la jugada en curso, sin esperar respuesta.</summary>
        public void PlayCommand(string kind, int b = 0) => OnlineClient.Fire("PlayCommand", Id, new NetPlayCmd(Pa.Seq, kind, b));
        /// <summary>Pide saltar la jugada en curso.</summary>
        public void SkipPlay() => OnlineClient.Fire("SkipPlay", Id);

        // ---- peticiones ----
        /// <summary>Petición al juego en curso. Devuelve el motivo del rechazo, o null.</summary>
        public Task<string> Request(string kind) => Call("Request", Id, kind);
        /// <summary>Decisión del manager sobre una petición entrante. Devuelve el motivo del rechazo, o null.</summary>
        public Task<string> Respond(bool accept) => Call("RespondRequest", Id, accept);
        /// <summary>Pausa ↔ juego.</summary>
        public Task<string> Resume() => Call("Resume", Id);
        /// <summary>Señal de vida al servidor mientras el duelo siga abierto.</summary>
        public void Alive() {
            // Once closed, no more keep-alives are sent, even if a timer still calls this.
            if (!_closed) OnlineClient.Fire("Alive", Id);
        }

        public event Action<string> Refused;

        async Task<string> Call(string method, params object[] args) {
            // Both kinds of refusal raise Refused and return the reason: a non-null string from
            // the server, or an OnlineError. Other exceptions are not caught and surface through
            // the returned task.
            try { var r = await OnlineClient.Invoke<string>(method, args); if (r != null) Refused?.Invoke(r); return r; } catch (OnlineError e) { Refused?.Invoke(e.Message); return e.Message; }
        }
    }

    public class OnlineError : Exception {
        public OnlineError(string message, bool verify = false) : base(message) => Verify = verify;
        public bool Verify { get; }
    }
}
