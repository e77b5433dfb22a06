/*
 * An end-to-end test node plays a seeded new game through a set number of nights and prints a PASS
 * or FAIL line for each expectation, then quits with code 1 if any check failed. _Ready runs Play,
 * and any exception from Play is counted as one more failure, so the summary line and Quit always
 * run. Play calls SitDown after each new or loaded game, because the BalanceBot is bound to
 * whatever G.Sim exists at that moment. Play takes extra steps on fixed nights: the terminal on
 * night 2, language switches on nights 3 and 5, save and load on night 4, the menu on night 6, and
 * renting qubits from night 7. Frames yields to Godot between steps so windows and the scene tree
 * get processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Autoplay;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Story;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Game.Apartment;
using Ralnoza.Game.Os.Nox;

namespace Ralnoza.Game.App;

/// <summary>
/// Drives the whole game through a sitting: a new game, nights played by the bot, the desktop's
/// windows, a language switch, a save and a load, the pause menu and a problem report, then
/// quits with a non-zero code when any check failed.
/// </summary>
public partial class E2EDriver : Node
{
    /// <summary>Nights to play.</summary>
    public int Nights { get; set; } = 10;

    /// <summary>The desktop's windows, by which the driver walks the graphical layer.</summary>
    static readonly string[] Windows =
        ["map", "remote", "tools", "board", "market", "rig", "wallet", "term", "mail",
         "journal", "docket", "mote", "editor", "manual"];

    /// <summary>The ones the screen opens by itself; they are left open.</summary>
    static readonly System.Collections.Generic.HashSet<string> OpenByDefault =
        ["map", "remote", "tools", "board", "journal"];

    /// <summary>
    /// Counted only by Check, and Fail goes through Check; any value above zero turns the exit code
    /// into 1.
    /// </summary>
    int _failures;
    /// <summary>
    /// Set only from the result of the rent command, so a failed or skipped rent is tried again on
    /// each later night from 7 on.
    /// </summary>
    bool _rentedQubits;
    /// <summary>
    /// Replaced in SitDown after every new game or load, and disposed both there and at the end of
    /// the run.
    /// </summary>
    BalanceBot _bot;

    public Boot Host { get; set; }
    static GameRoot G => GameRoot.Instance;

    /// <summary>
    /// async void lets Godot start the run; the try block turns any exception from Play into a
    /// counted failure instead of leaving the process running.
    /// </summary>
    public override async void _Ready()
    {
        try
        {
            await Play();
        }
        catch (Exception ex)
        {
            Fail("the run threw: " + ex);
        }

        // Null-conditional, because Play may throw before SitDown has created the bot.
        _bot?.Dispose();
        var s = G.Sim?.State;
        GD.Print($"RALNOZA_E2E_DONE failures={_failures} nights={Nights} " +
                 $"day={s?.Clock.Day} outcome={s?.Outcome} " +
                 $"act1={(s?.Story.Has("act1.complete") == true ? "done" : "open")}");
        GetTree().Quit(_failures == 0 ? 0 : 1);
    }

    async Task Play()
    {
        await Frames(5);
        Room.DemoMode = true;
        G.Ai.ForceScripted = true;

        // An editor run must report a non-release build, and an exported run must report a release
        // build.
        Check("the build names its version (" + G.BuildInfo.Version + ")",
              OS.HasFeature("editor") ? !G.BuildInfo.IsRelease : G.BuildInfo.IsRelease);

        G.NewGame("Alex Kim", "nullroute", Difficulty.Operator, seed: 20351110);
        await SitDown();
        Check("a new game starts at the rig with the first mission open",
              Host.Room is { Seated: true } &&
              G.State.Story.Missions.GetValueOrDefault("mission.first_light") == MissionStatus.Active);

        // The loop ends early if the simulation is gone or an outcome is set, and the "all nights"
        // check below then fails.
        for (var night = 1; night <= Nights && G.Sim != null && G.State.Outcome == GameOutcome.None; night++)
        {
            await LookAtEveryWindow();

            if (night == 2) await UseTheTerminalAndTheSidekick();
            if (night == 3) await SwitchLanguage("de");
            if (night == 5) await SwitchLanguage("en");
            if (night >= 7 && !_rentedQubits) await RentQubits();

            _bot.BeginNight();
            // NightRound returns false when the night is over; on rounds 4, 8, 12 and so on, one
            // frame is yielded so the tree keeps processing during long nights.
            for (var round = 1; _bot.NightRound(); round++)
            {
                if (round % 4 == 0) await Frames(1);
            }

            await Frames(2);
            _bot.Sleep();
            await Frames(3);

            // The work desk is checked only when no outcome has been reached and the clock stands
            // in the day phase after sleeping.
            if (G.State.Outcome == GameOutcome.None && G.State.Clock.Phase == Phase.Day)
            {
                Check($"day {G.State.Clock.Day}: the work desk is up", Host.Room.WorkDesk.Visible);
                Host.Room.WorkDesk.ShowChat();
                await Frames(2);
                _bot.WorkDay();
                await Frames(2);
            }

            _bot.GoHome();
            await Frames(3);
            Host.Desktop?.DismissReport();

            var n = _bot.Stats();
            GD.Print($"E2E night {n.Day}: done {n.ContractsCompleted}, clean {n.CleanCredits}, " +
                     $"dirty {n.DirtyCredits}, standing {n.Standing}, heat {n.Heat:0.0}" +
                     (n.StuckOn == null ? "" : ", stuck on " + n.StuckOn));

            if (night == 4) await SaveAndLoad();
            if (night == 6) await LookAtTheMenu();
        }

        var state = G.State;
        Check("the run was not ended by a raid", state.Outcome == GameOutcome.None);
        Check("still employed", state.DayJob.Employed);
        // With Nights = 10, the clock must read day 11.
        Check($"all {Nights} nights were played", state.Clock.Day == Nights + 1);
        if (Nights >= 5) Check("Act 1 is finished", state.Story.Has("act1.complete"));
        if (Nights >= 5)
        {
            Check("Act 2 has begun and the journal shows it",
                  state.Story.Has("act2.started") &&
                  state.Story.Missions.ContainsKey("mission.badge"));
        }
        if (Nights >= 10) Check("qubits were rented along the way", _rentedQubits);
        // The autosave must be readable and carry the final day.
        Check("the game saved by itself", G.Saves.List().Any(s => s.Kind == SaveKind.Auto && s.Readable && s.Day == state.Clock.Day));

        var written = G.WriteReport("end-to-end run");
        Check("a problem report was written", written != null);
        // Fails when no report was written, because Verified is read only when written is not
        // null.
        Check("the recording of the session plays back to exactly this game",
              written != null && written.Value.Report.Verified);
    }

    async Task SitDown()
    {
        await Frames(10);
        Host.Room.SitDown(instantly: true);
        await Frames(4);
        _bot?.Dispose();
        // The bot issues commands through G.Do and advances time through a fast-forward callback
        // of 0.1. The game is then left paused.
        _bot = new BalanceBot(G.Sim, BotPolicy.Careful, G.Do, () => G.FastForward(0.1));
        G.Paused = true;
    }

    /// <summary>Opens and closes every piece of software, the way a player pokes around them.</summary>
    async Task LookAtEveryWindow()
    {
        var desktop = Host.Desktop;
        // Returns without doing anything when no desktop exists.
        if (desktop == null) return;
        desktop.DismissReport();

        foreach (var id in Windows)
        {
            desktop.OpenWindow(id);
            await Frames(1);
            // Windows in OpenByDefault stay open, so the desktop layout is not changed by the
            // walk.
            if (!OpenByDefault.Contains(id)) desktop.CloseWindow(id);
        }

        // The manual, opened at its tools page.
        desktop.Window<ManualApp>("manual").Show("tools");
        desktop.OpenWindow("manual");
        await Frames(1);
        desktop.CloseWindow("manual");
    }

    async Task UseTheTerminalAndTheSidekick()
    {
        var desktop = Host.Desktop;

        desktop.OpenWindow("term");
        await Frames(2);
        var term = desktop.Window<TerminalApp>("term");
        // An unknown command is typed along with real ones.
        foreach (var line in new[] { "help", "status", "hosts", "contracts", "ps", "nonsense" })
            term.Type(line);
        await Frames(2);
        desktop.CloseWindow("term");

        // The sidekick window is used only when the rig gives a sidekick tier above zero.
        if (ToolLibrary.SidekickTier(G.State.Rig, G.Sim.Catalog) > 0)
        {
            desktop.OpenWindow("mote");
            await Frames(2);
            desktop.Window<SidekickApp>("mote").Ask(G.T("ui.mote.what_now.prompt"));
            await Frames(6);
            desktop.CloseWindow("mote");
        }
    }

    async Task SwitchLanguage(string language)
    {
        G.SetLanguage(language);
        await Frames(3);
        Check("the game speaks " + language + " when asked",
              G.Language == language && G.T("ui.dock.exit") == G.Content.Loc(language).Format("ui.dock.exit"));
    }

    async Task SaveAndLoad()
    {
        // These values are taken before saving and compared after the load.
        var day = G.State.Clock.Day;
        var clean = G.State.Player.CleanCredits;
        var missions = G.State.Story.Missions.Count;

        G.Save();
        // SaveAs returns null when the save succeeds.
        Check("a named save can be made", G.SaveAs("e2e checkpoint") == null);

        // First throws if no save has this name; _Ready then records that as a failure.
        var load = G.Saves.List().First(s => s.Name == "e2e checkpoint");
        Check("the save loads", G.LoadGame(load.File));
        // The load replaces the simulation, so the bot is rebuilt on the new G.Sim.
        await SitDown();

        Check("the loaded game is the game that was saved",
              G.State.Clock.Day == day && G.State.Player.CleanCredits == clean &&
              G.State.Story.Missions.Count == missions && G.State.Clock.Phase == Phase.Night);
    }

    async Task RentQubits()
    {
        // The first entry in Balance.QpuSizes is used.
        var size = Balance.QpuSizes[0];
        // With too few clean credits, nothing is rented and _rentedQubits stays false.
        if (G.State.Player.CleanCredits < GameQueries.QpuPrice(G.Sim.Catalog, size)) return;

        var desktop = Host.Desktop;
        // The rent goes through a command; the market window is opened only afterwards to be
        // looked at.
        _rentedQubits = G.Do(new RentQpuCommand(size)).Ok;

        desktop.OpenWindow("market");
        await Frames(2);
        Check("a quantum computer can be rented for the night",
              _rentedQubits && GameQueries.Qubits(G.State, G.Sim.Catalog) == size);
        desktop.CloseWindow("market");

        // A couple of qubit commands in the terminal, so the run touches the qubits as well.
        desktop.OpenWindow("term");
        var term = desktop.Window<TerminalApp>("term");
        foreach (var line in new[] { "qpu", "shor" })
            term.Type(line);
        await Frames(2);
        desktop.CloseWindow("term");
    }

    /// <summary>
    /// Opens each page of the pause menu and checks that the game stands still while it is shown.
    /// </summary>
    async Task LookAtTheMenu()
    {
        var menu = GameMenu.Instance;
        foreach (var page in new[] { "game", "settings", "report" })
        {
            menu.Open(page);
            await Frames(3);
            Check("the menu shows its " + page + " page and the game stands still",
                  menu.IsOpen && G.Paused);
            menu.Close();
        }

        // The game is paused again after the last Close, which matches the paused state that
        // SitDown leaves.
        G.Paused = true;
        await Frames(1);
    }

    void Check(string what, bool ok)
    {
        if (!ok) _failures++;
        GD.Print($"E2E {(ok ? "PASS" : "FAIL")}: {what}");
    }

    void Fail(string what) => Check(what, false);

    /// <summary>
    /// Each pass waits for one ProcessFrame signal, so a count of 0 returns at once.
    /// </summary>
    async Task Frames(int count)
    {
        for (var i = 0; i < count; i++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
