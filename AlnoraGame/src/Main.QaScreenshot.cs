/*
 * Builds one scene from the command-line arguments, drives it through debug calls and timed waits,
 * then saves a window capture and quits. The run reads the intro flags, may capture the loading
 * screen and stop early, and otherwise puts the window into windowed mode at a fixed size. It then
 * takes the first matching branch: park view, quick game, online, friendly, account, online mock,
 * or a career built for --team. Runs without a team fall through to the menu steps, and every run
 * that reaches the end waits for staging, portraits and drawn frames before saving. The steps
 * share state through `_current`, which holds the screen now shown, and through static QA switches
 * on GameIntro, DuelScreen and OnlineOverlay that must be set before the screens that read them
 * open.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Trade;
using Alnora.Game.Online;
using Alnora.Game.Screens;
using Alnora.Game.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game;

/// <summary>El piloto de capturas y QA (--screenshot, o --wait al grabar vídeo): monta la escena que piden los
/// argumentos y guarda la captura. Viene de Main.OtherBuild.cs, que queda fuera de la compilación.</summary>
public partial class Main : Control
{
    /// <summary>QA headless: los argumentos de línea de comandos montan una escena (parque, partida rápida, online,
    /// carrera, duelo, menú) y al final guardan una captura en <paramref name="outPath"/>.</summary>
    private async System.Threading.Tasks.Task Qa(string[] args, string outPath = "")
    {
        // Returns the argument after the first occurrence of key, or fallback when the key is
        // missing or is the last argument. For example, with args ["--team", "ABC"], Arg("--team",
        // "") gives "ABC", while ["--team"] alone gives "".
        string Arg(string key, string fallback)
        {
            int at = Array.IndexOf(args, key);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }

        // The intro is skipped unless --intro or --intro-at is present, so asking for a start time
        // also turns the intro on.
        GameIntro.QaSkip = Array.IndexOf(args, "--intro") < 0 && Array.IndexOf(args, "--intro-at") < 0;
        // The time is parsed with the invariant culture, so "1.5" reads the same on any locale. If
        // --intro-at is the last argument, QaAt is left unset but the intro still plays.
        int introAt = Array.IndexOf(args, "--intro-at");
        if (introAt >= 0 && introAt + 1 < args.Length)
            GameIntro.QaAt = double.Parse(args[introAt + 1], CultureInfo.InvariantCulture);

        // Captures the loading screen only while it is still the current screen. After 20 frames
        // this path saves, quits and returns before any window sizing or scene setup.
        if (Array.IndexOf(args, "--loading") >= 0 && _current is LoadingScreen)
        {
            for (int f = 0; f < 20; f++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Image loading = GetViewport().GetTexture().GetImage();
            // Downscales to a width of 1440, keeping the aspect ratio. For example, 2880x1800
            // becomes 1440x900, because 1800 * 1440 / 2880 = 900.
            if (loading.GetWidth() > 1440)
                loading.Resize(1440, (int)Math.Round(loading.GetHeight() * 1440d / loading.GetWidth()), Image.Interpolation.Lanczos);
            // An empty outPath saves nothing, but the app still quits.
            if (outPath != "")
            {
                loading.SavePng(outPath);
                GD.Print("Captura: " + outPath);
            }
            AppShutdown.Quit(GetTree(), 0);
            return;
        }

        // Las capturas se toman en ventana, no en pantalla completa.
        for (int f = 0; f < 600 && DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed; f++)
        {
            // Asks for windowed mode again every 20 frames. After 600 frames the run goes on in
            // whatever mode the window has.
            if (f % 20 == 0)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // The default capture size; the final capture is also scaled down to this width when no
        // custom size was given.
        Vector2I size = new Vector2I(1440, 900);
        bool customSize = false;
        // --shot-size takes the form WxH, so "1920x1080" splits into ["1920", "1080"]. A value
        // that does not split into exactly two integers keeps 1440x900 with customSize false.
        if (Arg("--shot-size", "").Split('x') is { Length: 2 } dims
            && int.TryParse(dims[0], out int width) && int.TryParse(dims[1], out int height))
        {
            size = new Vector2I(width, height);
            customSize = true;
        }
        // A requested width larger than the screen makes the window borderless and raises its
        // maximum size to the request before resizing.
        if (customSize && size.X > DisplayServer.ScreenGetSize().X)
        {
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
            DisplayServer.WindowSetMaxSize(size);
        }
        DisplayServer.WindowSetSize(size);
        // Four frames let the resize take effect before any scene is built.
        for (int f = 0; f < 4; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Logs the size the window actually got next to the size asked for, since the two can
        // differ.
        if (customSize)
            GD.Print($"shot-size: window {DisplayServer.WindowGetSize()} (asked {size}), mode {DisplayServer.WindowGetMode()}");

        // An empty team selects the non-career branches and the menu steps after the branch chain.
        string team = Arg("--team", "");
        string parkView = Arg("--park-view", "");
        // Only a three-character park code opens the park view. The hour maps "noche" and "tarde"
        // and treats anything else as day; the preview scale is 3 with --preview-scale and 8
        // without it.
        if (parkView is { Length: 3 })
        {
            string hour = Arg("--hour", "dia");
            var park = new ParkViewScreen(parkView,
                hour switch { "noche" => Duel.Hour.Noche, "tarde" => Duel.Hour.Tarde, _ => Duel.Hour.Dia },
                float.Parse(Arg("--zoom", "0.88")),
                Array.IndexOf(args, "--preview-scale") >= 0 ? 3f : 8f,
                Arg("--focus", ""), Arg("--team", ""));
            Swap(park);
            if (Array.IndexOf(args, "--figurin-sheet") >= 0)
                park.FigurinSheet();
            // Waits --wait seconds, 1.5 by default, before the bench step or the capture.
            await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "1.5"))), SceneTreeTimer.SignalName.Timeout);
            // The bench action gets a fixed 6.5-second wait after it.
            if (Array.IndexOf(args, "--bench") >= 0)
            {
                park.Bench();
                await ToSignal(GetTree().CreateTimer(6.5), SceneTreeTimer.SignalName.Timeout);
            }
        }
        else if (Array.IndexOf(args, "--quick") >= 0)
        {
            // Waits up to 3000 frames for the quick-game screen. The later steps check for that
            // screen themselves, so a timeout only skips them.
            ShowQuickGame();
            for (int f = 0; f < 3000 && _current is not QuickGameScreen; f++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Each quick-game action waits one second after the screen appears.
            if (Array.IndexOf(args, "--quick-play") >= 0 && _current is QuickGameScreen quickPlay)
            {
                await ToSignal(GetTree().CreateTimer(1), SceneTreeTimer.SignalName.Timeout);
                quickPlay.Play();
            }
            string quickPark = Arg("--quick-park", "");
            if (quickPark is { Length: > 0 } && _current is QuickGameScreen quickPick)
            {
                await ToSignal(GetTree().CreateTimer(1), SceneTreeTimer.SignalName.Timeout);
                string quickHour = Arg("--quick-hour", "dia");
                // Same hour mapping as the park view, defaulting to day.
                quickPick.DevSelect(quickPark,
                    quickHour switch { "noche" => Duel.Hour.Noche, "tarde" => Duel.Hour.Tarde, _ => Duel.Hour.Dia });
            }
            await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "2.5"))), SceneTreeTimer.SignalName.Timeout);
        }
        else if (Array.IndexOf(args, "--online-open") >= 0)
        {
            // These static switches are set before OnlineMock.OpenFirst, so the screens it opens
            // read the values from this run.
            OnlineOverlay.AutoAccept = Array.IndexOf(args, "--online-accept") >= 0;
            DuelScreen.AutoPick = Array.IndexOf(args, "--online-autopick") >= 0;
            // The scatter is parsed with the invariant culture and defaults to 0 ms.
            DuelScreen.AutoPickScatterMs = double.Parse(Arg("--online-autopick-scatter", "0"), CultureInfo.InvariantCulture);
            DuelScreen.AutoPickHbp = Array.IndexOf(args, "--online-autopick-hbp") >= 0;
            DuelScreen.AutoSimRest = double.Parse(Arg("--online-simrest", "0"));
            await OnlineMock.OpenFirst(this, Arg("--screen", ""));
            string sim = Arg("--qa-sim", "");
            // The simulation QA runs only if a Shell is current. The true flag marks the
            // online-open path; the mock branch passes false.
            if (sim is { Length: > 0 } && _current is Shell simShell)
                await SimScene.QaOnline(this, simShell, sim, true);
            string staff = Arg("--online-staff", "");
            if (staff is { Length: > 0 })
                await OnlineStaffQa.Run(staff);
            string awards = Arg("--online-premios", "");
            if (awards is { Length: > 0 })
                await SeasonAwardsScreen.QaOnline(awards);
            // Opens the live draft after --online-play-after seconds, 1 by default, and only when
            // an online session exists.
            if (Array.IndexOf(args, "--online-opendraft") >= 0 && GameState.Online is { } liveDraft)
            {
                await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--online-play-after", "1"))), SceneTreeTimer.SignalName.Timeout);
                await liveDraft.OpenLiveDraft();
            }
            string trade = Arg("--online-trade", "");
            // The trade and veto steps both need a Shell to be current and share a single delay.
            if ((trade is { Length: > 0 } || Array.IndexOf(args, "--online-veto") >= 0) && _current is Shell tradeShell)
            {
                await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--online-play-after", "1"))), SceneTreeTimer.SignalName.Timeout);
                string op = Arg("--online-trade", "");
                if (op.Length > 0 && FindTrade(tradeShell) is { } tradeScreen)
                {
                    // The op forms are "send:X", which passes the text after the five-character
                    // prefix (so "send:ABC" gives "ABC"), plus "counter", "accept" and "offers".
                    if (op.StartsWith("send:"))
                        tradeScreen.DebugSendTo(op[5..]);
                    else if (op == "counter")
                        tradeScreen.DebugCounter();
                    else if (op == "accept")
                        tradeScreen.DebugAcceptHuman();
                    else if (op == "offers")
                        tradeScreen.DebugOpenOffers();
                    // Printed whenever a trade screen was found, even if op matched none of the
                    // forms.
                    GD.Print($"--online-trade {op}: hecho en {tradeScreen.Name}");
                }
                if (Array.IndexOf(args, "--online-veto") >= 0)
                {
                    // Takes the first vetoable trade of the career. With no career or no such
                    // trade, nothing is done.
                    var veto = GameState.Career?.State.Trades.Vetoable.FirstOrDefault();
                    if (veto != null)
                    {
                        // Act returns null on success or an error text. The error is reported, and
                        // the shell is refreshed either way.
                        string error = GameState.Act(new VetoTrade(veto.OfferId));
                        if (error != null)
                            GD.PushError(error);
                        tradeShell.Refresh();
                    }
                }
            }
            if (Array.IndexOf(args, "--online-play") >= 0 && GameState.Online is { } livePlay)
            {
                await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--online-play-after", "1"))), SceneTreeTimer.SignalName.Timeout);
                // Starts live play after the same --online-play-after delay.
                await livePlay.Play(this);
            }
            // Lineup key or drag scripts run here only when a Shell is current.
            if ((Arg("--qa-keys", "") is { Length: > 0 } || Arg("--qa-drag", "") is { Length: > 0 }) && _current is Shell lineupShell)
                await QaLineup(lineupShell, args);
            if (Array.IndexOf(args, "--qa-online") >= 0)
            {
                // Waits up to 3600 frames for a duel. QaShot is set even if no duel appears, and
                // the duel QA then runs with --qa-online-max, 1500 by default.
                for (int f = 0; f < 3600 && _current is not DuelScreen; f++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                DuelScreen.QaShot = Arg("--qa-online-shot", "");
                if (_current is DuelScreen onlineDuel)
                    await onlineDuel.QaOnline(double.Parse(Arg("--qa-online-max", "1500"), CultureInfo.InvariantCulture));
            }
            if (Array.IndexOf(args, "--qa-sub") >= 0)
            {
                // Same wait as the online duel QA, capped at 1800 frames; the substitution pass is
                // given 60.
                for (int f = 0; f < 1800 && _current is not DuelScreen; f++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (_current is DuelScreen subOnline)
                    await subOnline.QaSubOnline(60);
            }
            // A final wait of --wait seconds, 2.5 by default, before the capture.
            await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "2.5"))), SceneTreeTimer.SignalName.Timeout);
        }
        else if (Arg("--qa-friendly", "") is { Length: > 0 } friendly)
        {
            // The friendly-lobby QA runs with the role text given to --qa-friendly.
            await FriendlyLobbyScreen.Qa(this, friendly);
        }
        else if (Arg("--qa-account", "") is { Length: > 0 } account)
        {
            // The account-screen QA runs with the value given to --qa-account.
            await AccountScreen.Qa(this, account);
        }
        else if (Arg("--online-mock", "") is { Length: > 0 } mock)
        {
            // Shows a mocked online session; the role defaults to "com".
            OnlineMock.Show(this, mock, Arg("--online-role", "com"), Arg("--screen", ""), Arg("--online-f2", ""), Arg("--online-f3", ""));
            string mockSim = Arg("--qa-sim", "");
            if (mockSim is { Length: > 0 } && _current is Shell mockShell)
                await SimScene.QaOnline(this, mockShell, mockSim, false);
            await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "1.5"))), SceneTreeTimer.SignalName.Timeout);
        }
        else if (team != "")
        {
            // --qa-load opens SavesDir/NAME.db. Without it, a new career named by --career
            // (default "captura") is created for the team.
            string load = Arg("--qa-load", "");
            var career = load is { Length: > 0 }
                ? GameState.Load(System.IO.Path.Combine(GameState.SavesDir, load + ".db"))
                : GameState.NewCareer(Arg("--career", "captura"), team);
            // Each QA season runs start, two phase ends, offseason, the full draft and the
            // under-23 trim, then logs the season number and the free-agent count.
            for (int seasons = int.Parse(Arg("--qa-seasons", "0")); seasons > 0; seasons--)
            {
                career.StartSeason();
                career.SimToPhaseEnd(false);
                career.SimToPhaseEnd(false);
                career.ProcessOffseason();
                career.DraftSimRest();
                career.FinishDraft();
                career.TrimSub23(career.State.UserTeamId);
                GD.Print($"QA seasons: {career.State.SeasonNumber} SN · {Market.FreeAgents(career.League).Count()} agentes libres");
            }
            // A positive --days simulates that many jornadas. Negative values count phases: -1
            // runs one phase end, -2 two, and -3 or less also runs the offseason and draft. For
            // example, -2 runs StartSeason and then SimToPhaseEnd twice.
            int days = int.Parse(Arg("--days", "0"));
            if (days != 0)
            {
                career.StartSeason();
                if (days < 0)
                {
                    career.SimToPhaseEnd(false);
                    if (days < -1)
                        career.SimToPhaseEnd(false);
                    if (days < -2)
                    {
                        career.ProcessOffseason();
                        career.DraftSimRest();
                        career.FinishDraft();
                    }
                }
                else
                    career.SimJornadas(days, false);
            }
            // --more adds jornadas after the --days step.
            int more = int.Parse(Arg("--more", "0"));
            if (more > 0)
                career.SimJornadas(more, false);
            // The draft setup applies only when the career is in the offseason.
            if (Array.IndexOf(args, "--draft") >= 0 && career.State.Phase == SeasonPhase.Offseason)
            {
                // Gives the user other teams' picks for the first pick year. Rounds cycle 1 to 3
                // and teams cycle through the list, so traded=4 gives round 1 from others[0],
                // round 2 from others[1], round 3 from others[2], then round 1 from others[3].
                int traded = int.Parse(Arg("--draft-traded", "0"));
                int year = Trades.PickYears(career.State)[0];
                var others = career.League.Teams.Where(t => t.Id != career.State.UserTeamId).ToList();
                for (int i = 0; i < traded; i++)
                    career.State.Trades.PickOwners[Trades.PickKey(year, i % 3 + 1, others[i % others.Count].Id)] = career.State.UserTeamId;
                // A negative count instead gives the user's own three picks to others[1],
                // others[2] and others[3].
                if (traded < 0)
                    for (int round = 1; round <= 3; round++)
                        career.State.Trades.PickOwners[Trades.PickKey(year, round, career.State.UserTeamId)] = others[round].Id;
                // Pick owners are rewritten before ProcessOffseason runs.
                career.ProcessOffseason();
                int picks = int.Parse(Arg("--draft-picks", "0"));
                // Advances up to --draft-picks picks, stopping early when the user is on the clock
                // or the draft is finished or missing.
                for (int i = 0; i < picks && !career.UserOnTheClock && career.State.Draft is { Done: false }; i++)
                    career.DraftAdvance();
                if (Array.IndexOf(args, "--draft-sim") >= 0)
                    career.DraftSimRest();
            }
            if (Array.IndexOf(args, "--rivals") >= 0)
                Rivalries.DebugSeed(career);
            // The career is saved before the duel or the shell opens.
            GameState.Save();
            if (Array.IndexOf(args, "--duel") >= 0)
            {
                // A preseason career is trimmed and started first. Then up to six jornadas are
                // simulated until the user has a game today.
                int tries = 0;
                if (career.State.Phase == SeasonPhase.Preseason)
                {
                    career.TrimSub23(career.State.UserTeamId);
                    career.StartSeason();
                }
                while (career.UserGameToday() == null && tries++ < 6)
                    career.SimJornada();
                // Resets the intro frame count. When the intro plays, the run waits up to 3000
                // frames for 8 intro frames.
                GameIntro.QaFrames = 0;
                // The local Arg is passed along, so DevSetup reads this run's arguments.
                ShowDuel(career.UserGameToday(), DevSetup(career, Arg));
                for (int f = 0; f < 4; f++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!GameIntro.QaSkip)
                    for (int f = 0; f < 3000 && GameIntro.QaFrames < 8; f++)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // --qa-tab takes a comma list of seconds. For example, "1.5,4" starts two timers,
                // and each sends one Tab press and release.
                string tabTimes = Arg("--qa-tab", "");
                if (tabTimes is { Length: > 0 })
                {
                    foreach (string at in tabTimes.Split(','))
                    {
                        GetTree().CreateTimer(double.Parse(at, CultureInfo.InvariantCulture)).Timeout += () =>
                        {
                            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Tab, PhysicalKeycode = Key.Tab, Pressed = true });
                            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Tab, PhysicalKeycode = Key.Tab, Pressed = false });
                        };
                    }
                }
                // The robot is started without awaiting, so it plays alongside the mode handling
                // below.
                string pitch = Arg("--qa-pitch", "");
                if (pitch is { Length: > 0 } && _current is DuelScreen pitchDuel)
                    QaPitchRobot(pitchDuel, double.Parse(pitch, CultureInfo.InvariantCulture), int.Parse(Arg("--qa-seed", "1")));
                // The mode is the value after --duel. It defaults to "pick", including when --duel
                // is the last argument.
                string mode = Arg("--duel", "pick");
                if (_current is DuelScreen hrDuel && mode == "hr")
                {
                    await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
                    hrDuel.DebugHomeRun();
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "2.6"))), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen playDuel && mode == "play")
                {
                    await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
                    playDuel.DebugPlay(Arg("--play", "grounder"));
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "2.0"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen sideDuel && mode == "side")
                {
                    await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
                    sideDuel.DebugSideChange();
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "1.4"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen boxDuel && mode == "box")
                {
                    await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
                    boxDuel.DebugBox(int.Parse(Arg("--skip", "14")));
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "0.5"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen subDuel && mode == "sub")
                {
                    await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
                    // A --qa-sub value starting with "field" selects fielding, and one ending in
                    // "-park" sets the second flag. For example, "field-park" gives (false, true),
                    // and the default "bat" gives (true, false).
                    await subDuel.QaSub(!Arg("--qa-sub", "bat").StartsWith("field"), Arg("--qa-sub", "bat").EndsWith("-park"));
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "0.6"), CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen shadowDuel && mode == "shadow")
                {
                    // Unlike the other modes, shadow acts at once, with no 2.5-second pause first.
                    shadowDuel.DebugShadow();
                    await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "0.6"))), SceneTreeTimer.SignalName.Timeout);
                }
                else if (_current is DuelScreen revealDuel && mode != "pick")
                {
                    // Any mode not handled above, other than "pick", goes to the reveal. "stadium"
                    // passes true and waits 2.4 s by default; the rest wait 0.9 s.
                    revealDuel.DebugReveal(mode == "stadium", int.Parse(Arg("--skip", "0")), false);
                    double wait = mode == "stadium" ? double.Parse(Arg("--wait", "2.4")) : double.Parse(Arg("--wait", "0.9"));
                    await ToSignal(GetTree().CreateTimer(wait), SceneTreeTimer.SignalName.Timeout);
                }
                else if (mode == "pick" && Arg("--wait", "") is { Length: > 0 } pickWait)
                {
                    // In pick mode, the run waits only when --wait is given.
                    await ToSignal(GetTree().CreateTimer(double.Parse(pickWait, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
            }
            else
                ShowShell();

            // These shell steps run only when a Shell is current, which is not the case after a
            // duel opens.
            if (_current is Shell shell)
            {
                // The roster tab is set before the shell navigates.
                string rosterTab = Arg("--roster-tab", "");
                if (rosterTab is { Length: > 0 })
                    RosterScreen.QaTab(int.Parse(rosterTab));
                // Navigates to --screen, with "Inicio" as the default.
                shell.Navigate(Arg("--screen", "Inicio"));
                string faShots = Arg("--fa-shots", "");
                if (faShots is { Length: > 0 } && FindChild<FreeAgentBoard>(shell) is { } board)
                    await board.QaShots(faShots);
                string history = Arg("--qa-historia", "");
                if (history is { Length: > 0 })
                    await HistoryScreen.QaShots(shell, history);
                string stars = Arg("--qa-estrellas", "");
                if (stars is { Length: > 0 })
                    await AllStarScreen.Qa(this, shell, stars, Array.IndexOf(args, "--qa-estrellas-play") >= 0);
                string shellSim = Arg("--qa-sim", "");
                if (shellSim is { Length: > 0 })
                    await SimScene.Qa(this, shell, shellSim);
                string calendar = Arg("--qa-calendario", "");
                if (calendar is { Length: > 0 })
                    await CalendarScreen.Qa(shell, calendar);
                string recess = Arg("--qa-receso", "");
                if (recess is { Length: > 0 })
                    await HallOfFameClassCard.QaReceso(shell, recess);
                // For "Resumen", an offseason career opens the recess view. Otherwise the latest
                // summary opens, for --resumen-season or that summary's season.
                if (Arg("--screen", "") == "Resumen")
                {
                    if (career.State.Phase == SeasonPhase.Offseason)
                        SeasonAwardsScreen.OpenReceso(shell);
                    else if (career.LatestSeasonSummary() is { } summary)
                        SeasonAwardsScreen.Open(shell, int.Parse(Arg("--resumen-season", summary.Season.ToString())));
                }
                // Waits --wait seconds on the awards or summary screens only when --wait is given.
                if ((Arg("--screen", "") is "Premios" or "Resumen") && Arg("--wait", "") is { Length: > 0 } awardsWait)
                    await ToSignal(GetTree().CreateTimer(double.Parse(awardsWait, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                // When a draft screen is present, it gets three frames before the ficha or reveal
                // actions.
                var draft = FindDraft(shell);
                if (draft != null)
                {
                    for (int f = 0; f < 3; f++)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    if (Array.IndexOf(args, "--draft-ficha") >= 0)
                        draft.DebugOpenFicha();
                    if (Array.IndexOf(args, "--draft-reveal") >= 0)
                        draft.DebugUserPick();
                    if (Arg("--wait", "") is { Length: > 0 } draftWait)
                        await ToSignal(GetTree().CreateTimer(double.Parse(draftWait, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                // --tab sets the index of the first TabContainer found in the shell.
                string tab = Arg("--tab", "");
                if (tab is { Length: > 0 } && FindChild<TabContainer>(shell) is { } tabContainer)
                    tabContainer.CurrentTab = int.Parse(tab);
                // The trade demo waits three frames, then runs, then waits for --wait if given.
                string demo = Arg("--trade", "");
                if (demo is { Length: > 0 } && FindTrade(shell) is { } tradeDemo)
                {
                    for (int f = 0; f < 3; f++)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    tradeDemo.DebugDemo(demo);
                    if (Arg("--wait", "") is { Length: > 0 } tradeWait)
                        await ToSignal(GetTree().CreateTimer(double.Parse(tradeWait, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                // Lineup scripts need a LineupScreen inside the shell.
                if ((Arg("--qa-keys", "") is { Length: > 0 } || Arg("--qa-drag", "") is { Length: > 0 }) && FindChild<LineupScreen>(shell) != null)
                {
                    await QaLineup(shell, args);
                    if (Arg("--wait", "") is { Length: > 0 } lineupWait)
                        await ToSignal(GetTree().CreateTimer(double.Parse(lineupWait, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
                }
                // The staff, card, wire and side-navigation QA passes run in this order, each only
                // when its argument has a value.
                string staffStep = Arg("--qa-staff", "");
                if (staffStep is { Length: > 0 })
                    await StaffStepScreen.Qa(shell, staffStep);
                string card = Arg("--qa-fichas-card", "");
                if (card is { Length: > 0 })
                    await CardQa.Run(shell, card);
                string wire = Arg("--qa-fichas-wire", "");
                if (wire is { Length: > 0 })
                    await CardWireQa.Run(shell, wire);
                string sideNav = Arg("--qa-sidenav", "");
                if (sideNav is { Length: > 0 })
                    await shell.Nav.Qa(sideNav);
                if (Array.IndexOf(args, "--open-box") >= 0)
                {
                    // Opens the box score of the user team's last played game, if any.
                    var lastGame = career.TeamGames(career.State.UserTeamId).LastOrDefault(x => x.Played);
                    if (lastGame != null)
                        shell.OpenBoxScore(lastGame.Id);
                }
                if (Array.IndexOf(args, "--open-player") >= 0)
                {
                    // "rival" picks from every player outside the user's active roster, "pitcher"
                    // from the user's pitchers, and any other value from the user's non-pitchers.
                    // The highest Overall is opened.
                    string which = Arg("--open-player", "");
                    var pool = which == "rival"
                        ? career.League.Players.Values.Where(p => !career.League.ActiveRoster(career.State.UserTeamId).Contains(p))
                        : career.League.ActiveRoster(career.State.UserTeamId).Where(p => p.IsPitcher == (which == "pitcher"));
                    shell.OpenPlayer(pool.OrderByDescending(p => p.Overall).First().Id);
                }
            }
        }

        // Runs without a team wait up to 3000 frames for the loading screen to finish.
        for (int f = 0; f < 3000 && team == "" && _current is LoadingScreen; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (team == "" && _current is MainMenuScreen)
        {
            string menuShots = Arg("--menu-shots", "");
            if (menuShots is { Length: > 0 })
            {
                // The menu-shots pass returns here without taking the final capture below.
                await QaMenuShots(menuShots);
                return;
            }
            // After the menu QA, a three-character --menu-team or the dialog flag opens the
            // new-career screen, with up to 3000 frames to appear.
            await QaMenu(args, Arg);
            if (Arg("--menu-team", "").Length == 3 || Array.IndexOf(args, "--new-career-dialog") >= 0)
            {
                ShowNewCareer();
                for (int f = 0; f < 3000 && _current is not NewCareerScreen; f++)
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }
        if (team == "" && Arg("--menu-team", "") is { Length: 3 } menuTeam && _current is NewCareerScreen teamPick)
        {
            for (int f = 0; f < 4; f++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Selects the team after four frames, then waits --wait seconds, 1.6 by default.
            teamPick.DebugSelect(menuTeam);
            await ToSignal(GetTree().CreateTimer(double.Parse(Arg("--wait", "1.6"))), SceneTreeTimer.SignalName.Timeout);
        }
        if (team == "" && Array.IndexOf(args, "--new-career-dialog") >= 0 && _current is NewCareerScreen nameDialog)
        {
            for (int f = 0; f < 4; f++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Opens the name dialog with the --new-career-dialog value and waits one second.
            nameDialog.DebugNameDialog(Arg("--new-career-dialog", ""));
            await ToSignal(GetTree().CreateTimer(1), SceneTreeTimer.SignalName.Timeout);
        }
        string help = Arg("--qa-help", "");
        // The help QA mode defaults to "click", and the close option defaults to empty.
        if (help is { Length: > 0 })
            await QaHelp(help, Arg("--qa-help-mode", "click"), Arg("--qa-help-close", ""));

        // Esperar a que termine la puesta en escena y a que carguen los retratos antes de capturar.
        for (int f = 0; f < 360 && _current is Shell { Staging: true }; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Waits up to 360 frames for pending portraits.
        for (int f = 0; f < 360 && Portrait.WaitingCount > 0; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // Waits at least 6 process frames and at least 6 drawn frames past this point, up to a cap
        // of 900.
        var drawn = Engine.GetFramesDrawn();
        for (int f = 0; f < 900 && (f < 6 || Engine.GetFramesDrawn() - drawn < 6); f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Image image = GetViewport().GetTexture().GetImage();
        // Only runs without --shot-size are scaled down to width 1440; custom sizes are saved as
        // drawn.
        if (!customSize && image.GetWidth() > 1440)
            image.Resize(1440, (int)Math.Round(image.GetHeight() * 1440d / image.GetWidth()), Image.Interpolation.Lanczos);
        if (outPath != "")
        {
            image.SavePng(outPath);
            GD.Print("Captura: " + outPath);
        }
        // Game state is closed before the app quits.
        GameState.Close();
        AppShutdown.Quit(GetTree(), 0);
    }
}
