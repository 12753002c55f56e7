/*
 * Drives a scripted QA run of the staff screens in an online league and logs one line per step.
 * Run splits the script into steps and sends staff actions through whatever StaffActions.Current
 * returns. It also opens and keys the staff tree UI and waits on time, phases or pending sends.
 * State and Tree format the career and the last tree view for the log, and unrecognized steps go
 * to CardOnlineQa.Step.
 */
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Staff;
using Alnora.Game.Online;
using Alnora.Game.Screens;

namespace Alnora.Game.Staff;

public static class OnlineStaffQa
{
    private static void P(string s) => GD.Print("QA staff: " + s);

    /// <summary>
    /// Builds one log line from StaffSystem.Step for the user's team: each member's contract, tier
    /// and tree points, the user's own offers, and how many offers other teams' GMs hold in this
    /// copy (0 without staff data).
    /// </summary>
    private static string State(Career c)
    {
        StaffStep step = StaffSystem.Step(c, c.State.UserTeamId);
        string staff = string.Join(" · ", step.Staff.Select(m =>
            $"{StaffPerks.RoleName(m.Role)} #{m.Id} {m.FullName} ({m.ContractSeasons}a{(m.Expiring ? ", termina" : "")}, P{m.Tier}, {m.TreePoints}pt)"));
        string offers = string.Join(" · ", step.Offers.Where(o => o.TeamId == c.State.UserTeamId).Select(o => $"#{o.StaffId}×{o.Years}"));
        int others = c.League.Staff?.Gms.Values.Where(g => g.TeamId != c.State.UserTeamId).Sum(g => g.Offers.Count) ?? 0;
        return $"{c.League.Team(c.State.UserTeamId).Abbr} {c.State.Phase} · puntos {step.Points} · {staff} · mis ofertas [{offers}] · ofertas ajenas en mi copia {others}";
    }

    /// <summary>
    /// Describes the most recent StaffTreeView, or reports none when it is missing or already
    /// freed; the focused node is shown only when Focus is not negative.
    /// </summary>
    private static string Tree()
    {
        StaffTreeView view = StaffTreeView.Last;
        if (view == null || !GodotObject.IsInstanceValid(view))
        {
            return "sin vista";
        }

        int focus = view.Canvas.Focus;
        string nodes = focus >= 0 ? $"{view.Canvas.S[focus].Id} P{view.Canvas.S[focus].Tier} {view.Canvas.S[focus].St}" : "—";
        return $"abierta {view.IsOpen} · pestaña {(StaffRole)System.Math.Max(0, view.Tab)} · foco {nodes} · vista #{view.GetInstanceId() % 100000}";
    }

    public static async Task Run(string steps)
    {
        OnlineLeague league = GameState.Online;
        if (league == null)
        {
            P("no hay liga en línea");
            return;
        }

        // Logs the version and career state each time the league raises Changed, so updates appear
        // between the scripted steps.
        league.Changed += () =>
        {
            if (GameState.Career is { } view)
            {
                P($"copia v{league.Version} · {State(view)}");
            }
        };
        P("inicio · " + State(GameState.Career));

        // Steps are comma separated, trimmed and non-empty, each as name:arg:arg; "offer:12:3"
        // offers staff 12 a three-year contract.
        foreach (string step in steps.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            string[] p = step.Split(':');
            Career c = GameState.Career;
            int team = c.State.UserTeamId;
            IStaffActions actions = StaffActions.Current;
            StaffResult result = null;
            switch (p[0])
            {
                case "fire":
                    // fire, extend and buy take a role name, which is resolved to the id of that
                    // role's current holder.
                    result = actions.Fire(c, Role(p[1]));
                    break;
                case "extend":
                    result = actions.Extend(c, Role(p[1]), int.Parse(p[2]));
                    break;
                case "offer":
                    result = actions.MakeOffer(c, int.Parse(p[1]), int.Parse(p[2]));
                    break;
                case "withdraw":
                    result = actions.WithdrawOffer(c, int.Parse(p[1]));
                    break;
                case "buy":
                {
                    int staffId = Role(p[1]);
                    // With "next" the node is StaffTree.DefaultNext of that member; otherwise the
                    // text is parsed as a node name, and 0 is used when neither works.
                    StaffMember member = p[2] == "next" ? c.League.Staff.Get(staffId) : null;
                    StaffNodeId node = p[2] == "next" && member != null
                        ? StaffTree.DefaultNext(member)
                        : System.Enum.TryParse(p[2], out StaffNodeId named) ? named : 0;
                    result = actions.BuyNode(c, staffId, node);
                    break;
                }

                case "tree":
                    // Asks every Shell in the scene to show the Staff screen, then waits before
                    // opening the tree on the given role and again before logging it.
                    foreach (Node node in ((SceneTree)Engine.GetMainLoop()).Root.FindChildren("*", recursive: true, owned: false))
                    {
                        if (node is Shell shell)
                        {
                            shell.Navigate("Staff");
                        }
                    }

                    await Task.Delay(800);
                    StaffTreeView.Last?.Open((int)System.Enum.Parse<StaffRole>(p[1]), null);
                    await Task.Delay(300);
                    P("árbol · " + Tree());
                    break;
                case "treekey":
                {
                    Key key = System.Enum.Parse<Key>(p[1]);
                    // A press and a release go through Input so the tree receives a real
                    // keystroke; logging waits for the delay and GameState.Sent.
                    Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                    Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
                    await Task.Delay(700);
                    await GameState.Sent;
                    P("árbol " + p[1] + " · " + Tree() + " · " + State(GameState.Career));
                    break;
                }

                case "treeprint":
                    P("árbol · " + Tree());
                    break;
                case "wait":
                    await Task.Delay(System.TimeSpan.FromSeconds(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "print":
                    P(State(c));
                    break;
                case "advance":
                    P("el comisionado avanza (fase)");
                    await league.Advance(AdvanceStep.Fase);
                    break;
                case "until":
                {
                    SeasonPhase until = System.Enum.Parse<SeasonPhase>(p[1]);
                    // Polls every 500 ms for at most 360 rounds, about three minutes, then logs
                    // whether the phase was reached.
                    for (int guard = 0; guard < 360 && GameState.Career?.State.Phase != until; guard++)
                    {
                        await Task.Delay(500);
                    }
                    P($"fase {GameState.Career?.State.Phase} ({(GameState.Career?.State.Phase == until ? "llegó" : "no llegó")})");
                    break;
                }

                default:
                    // Unknown names go to the card QA steps; continue skips the result report
                    // below, since these steps set no result.
                    if (!await Alnora.Game.Online.CardOnlineQa.Step(p, step))
                    {
                        P("paso desconocido: " + step);
                    }

                    continue;
            }

            if (result == null)
            {
                continue;
            }

            // Waits for pending sends, then refreshes every Shell so the screens show the new
            // state before the outcome is logged.
            await GameState.Sent;
            if (Engine.GetMainLoop() is SceneTree tree)
            {
                foreach (Node node in tree.Root.FindChildren("*", recursive: true, owned: false))
                {
                    if (node is Shell shell)
                    {
                        shell.Refresh();
                    }
                }
            }

            P($"{step} → {(result.Ok ? "ok" : "no")} · {result.Word}{(result.Error != null ? " · " + result.Error : "")} · v{league.Version}");

            // Gives -1 when the team has no holder for the role, and the action then receives that
            // id.
            int Role(string role) => c.League.Staff.Holder(team, System.Enum.Parse<StaffRole>(role))?.Id ?? -1;
        }

        P("fin · " + State(GameState.Career));
    }
}
