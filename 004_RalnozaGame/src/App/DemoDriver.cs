using System;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Heat;
using Ralnoza.Core.Settings;
using Ralnoza.Core.Story;
using Ralnoza.Game.Apartment;
using Ralnoza.Game.Os.Aurelia;
using Ralnoza.Game.Os.Nox;

namespace Ralnoza.Game.App;

/// <summary>
/// Drives the real boot scene through a scripted session, saving a screenshot at each step
/// and printing self-checks. Quits with 0.
/// </summary>
public partial class DemoDriver : Node
{
    public Boot? Host { get; set; }
    public string OutputDirectory { get; set; } = "";
    private static GameRoot G => GameRoot.Instance;

    public override async void _Ready()
    {
        // The folder must exist before the first screenshot is saved into it.
        DirAccess.MakeDirRecursiveAbsolute(OutputDirectory);
        await Frames(10);
        await Shot("01_title");

        // The room runs in demo mode, and the assistant answers from its scripts.
        Room.DemoMode = true;
        G.Ai.ForceScripted = true;
        // A fixed seed keeps the session the same from run to run, so the screenshots line up.
        G.NewGame("Alex Kim", "nullroute", Difficulty.Operator, seed: 20351110UL);
        await Frames(20);
        await Shot("02_room");

        // The computer is not on the bed - sitting down takes a key.
        Press(Key.E);
        // Waits in real seconds rather than frames, giving the sit-down time to finish before
        // Seated is read.
        await ToSignal(GetTree().CreateTimer(1.4), SceneTreeTimer.SignalName.Timeout);
        Check("E sits down at the rig", Host!.Room.Seated);

        // The dock is a way onto the market, not only the text command.
        var marketIcon = FindButton(Host.Desktop!, G.T("ui.dock.market"));
        Check("dock button found", marketIcon is not null);
        if (marketIcon is not null)
        {
            var r = marketIcon.GetGlobalRect();
            Click(r.GetCenter());
            await Frames(4);
            Check("a click on the dock opens the market",
                Host.Desktop.Window<MarketApp>("market")!.Visible);
            Host.Desktop.CloseWindow("market");
        }

        Press(Key.Escape);
        await ToSignal(GetTree().CreateTimer(1.2), SceneTreeTimer.SignalName.Timeout);
        Check("Esc stands up", !Host.Room.Seated);
        // Sits straight back down without waiting, since standing up was only there to be checked.
        Host!.Room.SitDown(instantly: true);
        await Frames(6);
        await Shot("02_desktop");

        // The first mission makes the first move step by step: accept it, then draw the path
        // on the map that opens, following the briefing.
        G.Do(new AcceptContractCommand("contract.first_light"));
        G.PlannedRoute.AddRange(new[] { "relay.lattice.entry", "relay.reykjavik", "host.lattice.proving" });
        G.NotifyRouteChanged();
        await Frames(6);
        await Shot("03_route_planned");
        G.Do(new ConnectCommand(G.PlannedRoute.ToArray()));
        Start(ToolKind.MonitorBypass);
        Start(ToolKind.TraceTracker);
        G.FastForward(5);
        Start(ToolKind.BruteCracker, "guest");
        G.FastForward(3);
        await Frames(6);
        await Shot("04_cracking");
        G.FastForward(4);
        G.Do(new LoginCommand("guest", "guest"));
        Start(ToolKind.FileCopier, "welcome.txt");
        G.FastForward(0.5);
        await Frames(6);
        await Shot("05_copying");
        G.FastForward(3);
        G.Do(new DisconnectCommand());
        G.Do(new CompleteContractCommand("contract.first_light"));
        await Frames(6);
        await Shot("06_paid");

        // Sidekick: a paid program that proposes the next step from the state.
        G.Do(new BuySoftwareCommand("tool.mote.v1"));
        G.Do(new AcceptContractCommand("contract.polytechnic.minutes"));
        Host.Desktop?.OpenWindow("mote");
        await Frames(6);
        // The null-forgiving access throws if the "mote" window failed to open.
        Host.Desktop!.Window<SidekickApp>("mote")!.Ask(G.T("ui.mote.what_now.prompt"));
        await Frames(10);
        await Shot("06b_sidekick");
        Host.Desktop?.CloseWindow("mote");

        // The editor: open a small program and run it.
        Host.Desktop?.OpenWindow("editor");
        await Frames(6);
        Host.Desktop!.Window<EditorApp>("editor")!.OpenAndRun("first_job.js");
        G.FastForward(45);
        await Frames(8);
        await Shot("06c_editor");
        Host.Desktop?.CloseWindow("editor");

        // The second contract's route, held until the trace shows.
        G.PlannedRoute.Clear();
        G.PlannedRoute.AddRange(new[] { "relay.lattice.entry", "relay.toronto", "relay.reykjavik",
            "host.polytechnic.records" });
        G.NotifyRouteChanged();
        G.Do(new ConnectCommand(G.PlannedRoute.ToArray()));
        Start(ToolKind.MonitorBypass);
        Start(ToolKind.TraceTracker);
        G.FastForward(5);
        Start(ToolKind.DictionaryCracker, "registrar");
        G.FastForward(26);
        await Frames(8);
        await Shot("07_trace");
        G.Do(new DisconnectCommand());

        Host.Desktop?.OpenWindow("market");
        await Frames(6);
        await Shot("08_market");
        Host.Desktop?.OpenWindow("rig");
        Host.Desktop?.OpenWindow("wallet");
        await Frames(6);
        await Shot("09_rig_wallet");
        foreach (var id in new[] { "market", "rig", "wallet" })
        {
            Host.Desktop?.CloseWindow(id);
        }

        Host.Desktop?.OpenWindow("mail");
        await Frames(6);
        await Shot("10_mail");
        Host.Desktop?.CloseWindow("mail");
        var missions = G.State.Story.Missions;
        // TryGetValue keeps a missing mission entry a FAIL instead of an exception.
        Check("the first mission is done and the second is open",
            missions.TryGetValue("mission.first_light", out var firstStatus)
            && firstStatus == MissionStatus.Completed
            && missions.TryGetValue("mission.small_favours", out var secondStatus)
            && secondStatus == MissionStatus.Active);

        // The text command line reaches the same things.
        Host.Desktop?.OpenWindow("term");
        await Frames(6);
        var term = Host.Desktop!.Window<TerminalApp>("term")!;
        foreach (var cmd in new[]
        {
            "help", "hosts", "connect entry.lattice lakeshore proving", "scan",
        })
        {
            term.Type(cmd);
        }
        G.FastForward(5);
        foreach (var cmd in new[] { "info", "login guest", "ls", "ps", "dc", "status" })
        {
            term.Type(cmd);
        }

        await Frames(6);
        await Shot("11_terminal");

        // The work desk: the next phase brings the day job's tickets.
        G.Do(new EndPhaseCommand());
        await Frames(8);
        // One careful approach and one rushed one.
        var today = G.State.DayJob.Today;
        var catalog = G.Sim.Catalog;
        if (today.Count > 0)
        {
            // First throws if today's ticket id is not in the catalog.
            var first = catalog.Tickets.First(t => t.Id == today[0].DefId);
            // Falls back to the first ticket when none of today's is multiple choice.
            var second = today.Select(t => catalog.Tickets.First(d => d.Id == t.DefId))
                             .FirstOrDefault(d => d.Kind == TicketKind.Puzzle)
                         ?? first;
            // Option 0 is preselected only for a multiple-choice ticket; any other kind gets null.
            Host.Room.WorkDesk.Select(second.Id, second.Kind == TicketKind.Puzzle ? 0 : null);
            await Frames(8);
            await Shot("12_work_morning");
            // The careful approach sends the correct option for multiple choice and null
            // otherwise.
            G.Do(new WorkTicketCommand(first.Id, Approach.Careful,
                first.Kind == TicketKind.Puzzle ? first.CorrectOption : null));
            // The rushed approach needs a second ticket and is skipped when only one came.
            if (today.Count > 1)
            {
                G.Do(new WorkTicketCommand(today[1].DefId, Approach.Rush));
            }

            await Frames(8);
            await Shot("13_work_done");

            // The same morning carries a colleague, who waits in Aurelia: ask, answer, see.
            Check("a colleague has something to say", G.State.DayJob.Chat is { Answer: null });
            Host.Room.WorkDesk.ShowChat();
            await Frames(8);
            await Shot("13b_work_chat");
            G.Do(new AnswerChatCommand(0));
            await Frames(8);
            await Shot("13c_work_chat_answered");
            // Two phase ends in a row, so the report screen is up for the next shot.
            G.Do(new EndPhaseCommand());
            G.Do(new EndPhaseCommand());
        }

        await Frames(8);
        await Shot("14_report");
        Host.Desktop?.DismissReport();

        // The manual is a program the rig runs, open on its trace page.
        Host.Desktop?.OpenWindow("manual");
        Host.Desktop!.Window<ManualApp>("manual")!.Show("trace");
        await Frames(10);
        await Shot("14b_manual");
        Host.Desktop.CloseWindow("manual");

        // The menu saves under the name the player gave, lists it, and stands still.
        G.SaveAs("demo checkpoint");
        GameMenu.Instance.Open("game");
        // The tick is read after the menu opens and compared after 12 frames, so any advance while
        // it is open makes the check fail.
        var tickWhileOpen = G.State.Clock.Tick;
        await Frames(12);
        await Shot("15_menu");
        Check("a named save is in the list", G.Saves.List().Any(s => s.Name == "demo checkpoint" && s.Readable));
        Check("the game stands still while the menu is open", G.State.Clock.Tick == tickWhileOpen && G.Paused);

        // Settings reach the audio buses when they are sent up.
        GameMenu.Instance.Open("settings");
        await Frames(12);
        await Shot("16_settings");
        G.ChangeSettings(G.Settings.WithVolume(AudioBus.Music, 0));
        var musicBus = AudioServer.GetBusIndex("Music");
        // A missing "Music" bus gives -1 here, and the check then passes without looking at mute.
        Check("turning the music to zero mutes its channel", musicBus < 0 || AudioServer.IsBusMute(musicBus));
        // Puts the defaults back so later steps run with normal audio.
        G.ChangeSettings(new Ralnoza.Core.Settings.GameSettings());

        // A problem report carries the session's recording, which must play back to this game.
        var report = G.WriteReport("scripted demo");
        Check("a problem report was written", report is not null);
        // Passes only when a report exists and its recording was verified; a null report fails
        // this as well.
        Check("the session's recording plays back to exactly this game", report is { Report.Verified: true });
        GameMenu.Instance.Open("report");
        await Frames(12);
        await Shot("17_report");
        GameMenu.Instance.Close();

        // A failed break-in, and tonight's case file reading it.
        G.Do(new ConnectCommand(new[] { "relay.lattice.entry", "relay.reykjavik", "host.polytechnic.records" }));
        G.Do(new LoginCommand("registrar", "wrong"));
        G.Do(new DisconnectCommand());
        // The docket program is added to the rig directly rather than bought, so the wallet is
        // untouched.
        G.State.Rig.Software.Add("tool.docket.v1");
        Host.Desktop?.DismissReport();
        Host.Desktop?.OpenWindow("docket");
        await Frames(10);
        await Shot("18_docket");
        var file = CaseFiles.Build(G.State, G.Sim.Catalog);
        Check("the case file shows the open case and tonight's break-in",
            file is not null && file.Cases is { Count: > 0 } && file.Tonight is { Count: > 0 });

        GD.Print("RALNOZA_SHOTS_DONE");
        // Exit code 0 is returned whether or not any self-check failed.
        GetTree().Quit(0);
    }

    /// <summary>
    /// A failed check only prints a FAIL line and the session carries on; the exit code stays 0
    /// either way, so failures show only in the output.
    /// </summary>
    private static void Check(string what, bool ok)
    {
        GD.Print($"SELFCHECK {(ok ? "PASS" : "FAIL")}: {what}");
    }

    private static void Press(Key key)
    {
        // Both a press and a release are sent; without the release the key would stay held down in
        // the input state.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    /// <summary>A click at a screen position, as the player makes one.</summary>
    private static void Click(Vector2 position)
    {
        // The pointer moves there first so hover state matches the spot before the button goes
        // down and comes up.
        var move = new InputEventMouseMotion { Position = position, GlobalPosition = position };
        Input.ParseInputEvent(move);
        var down = new InputEventMouseButton
        {
            Position = position, GlobalPosition = position,
            ButtonIndex = MouseButton.Left, Pressed = true,
        };
        Input.ParseInputEvent(down);
        var up = new InputEventMouseButton
        {
            Position = position, GlobalPosition = position,
            ButtonIndex = MouseButton.Left, Pressed = false,
        };
        Input.ParseInputEvent(up);
    }

    /// <summary>A button somewhere in the tree by its caption - the way a player finds one.</summary>
    private static Button? FindButton(Node root, string text)
    {
        // Depth-first in child order: the first button with that exact caption wins, and a caption
        // shared by several buttons finds only the earliest.
        foreach (var child in root.GetChildren())
        {
            if (child is Button button && button.Text == text)
            {
                return button;
            }

            var found = FindButton(child, text);
            if (found is not null)
            {
                return found;
            }
        }

        // No match anywhere under root gives null, which the caller checks before clicking.
        return null;
    }

    private static void Start(ToolKind kind, string? arg = null)
    {
        var tool = Ralnoza.Core.Tools.ToolLibrary.BestOwned(G.State.Rig, G.Sim.Catalog, kind);
        // With no owned tool of that kind the command is still sent, with an empty tool id.
        G.Do(new StartToolCommand(tool?.Id ?? "", arg));
    }

    private async System.Threading.Tasks.Task Frames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            // One await per processed frame, so count is a number of frames, not a length of time.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    private async System.Threading.Tasks.Task Shot(string name)
    {
        // Waits until the frame is fully drawn, so the viewport texture holds this step's picture
        // and not the one from before the last change.
        await ToSignal(RenderingServer.Singleton, RenderingServerInstance.SignalName.FramePostDraw);
        // Trims a trailing separator so a directory given with or without one yields a single
        // slash before the file name.
        var dir = OutputDirectory.TrimEnd('/', '\\');
        GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
    }
}
