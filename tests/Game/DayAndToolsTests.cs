/*
 * Plays command lists against the game through GameRun and checks the captured screens, the output
 * and the error stream. Most tests use From: it starts a new game from ContentPackTests, applies a
 * setup delegate and hands the state to Continue, so the commands resume from that state. The
 * other tests begin from NewGame through Play. Expected text is built from locale keys with T, so
 * the checks follow the English strings. Screen indexes count captured screens in command order,
 * so adding, removing or reordering a command shifts every later index in that test.
 */
using Ralnoza.Core;
using Ralnoza.Core.DayJob;
using Ralnoza.Tests.Content;
using static Ralnoza.Tests.Game.GameRun;

namespace Ralnoza.Tests.Game;

/// <summary>Jobs 32–34 and 37–41: the work desk and the day's end, the clock, the story, narration and sound,
/// the terminal, the script editor and MOTE.</summary>
public class DayAndToolsTests
{
    /// <summary>A game set up in code and saved where the title's Continue finds it; the commands play on from there.</summary>
    private static GameRun From(Action<Simulation> setup, IEnumerable<string> commands, string? settings = null, (string, string)[]? env = null)
    {
        // The setup delegate runs on the fresh simulation before its State reaches Continue, so
        // every change it makes is part of the state the commands resume from; settings and env
        // pass through unchanged.
        var sim = ContentPackTests.NewGame();
        setup(sim);
        return Continue(sim.State, commands, settings, env);
    }

    /// <summary>The night before a work day whose tickets and chat the story has queued; the commands sit down and sleep first.</summary>
    private static Action<Simulation> Queued(Action<Simulation> more, params string[] tickets) => sim =>
    {
        // Each ticket name gets the ticket.aurelia. prefix, so off_by_one becomes
        // ticket.aurelia.off_by_one; the collection expression replaces whatever the queue held
        // before.
        sim.State.DayJob.QueuedTickets = [.. tickets.Select(t => "ticket.aurelia." + t)];
        sim.State.DayJob.QueuedChats = ["chat.aurelia.coffee"];
        // The extra setup runs after both queues are filled, so it can still change them.
        more(sim);
    };

    /// <summary>
    /// Buttons are clicked by their English label, so Click needs the key whose text T gives for
    /// that button.
    /// </summary>
    private static string Click(string key) => "click " + T(key);
    /// <summary>
    /// The top-bar clock as the locale formats it, for example day 2 with "22:00", or a phase name
    /// in place of the time.
    /// </summary>
    private static string Clock(int day, string time) => T("ui.top.clock", ("day", day), ("time", time));

    /// <summary>
    /// Each line becomes a type command followed by Enter, two commands per line, so a line's
    /// answer appears on the screen two commands after its type command.
    /// </summary>
    private static IEnumerable<string> Typed(params string[] lines) => lines.SelectMany(l => new[] { "type " + l, "key enter" });

    /// <summary>Real time for an answer from another program: the runner's frames run faster than the clock.</summary>
    private static readonly string[] Patience = [.. Enumerable.Repeat("wait 5", 60)];

    [Fact]
    public void Desk_solves_tickets_three_ways_answers_the_chat_reads_work_mail_and_goes_home()
    {
        // Suspicion starts at 29 with three tickets queued. The commands open the desk and sleep
        // into the work day, then solve off_by_one carefully with option 1, rush readme and
        // delegate csv_export, before they answer the chat, read the HR mail and go home.
        var run = From(Queued(sim => sim.State.Player.Suspicion = 29, "off_by_one", "readme", "csv_export"),
            ["key e", "click Sleep", Click("ticket.aurelia.off_by_one.title"), Click("ticket.aurelia.off_by_one.option.1"), "click Careful",
             Click("ticket.aurelia.readme.title"), "click Rush", Click("ticket.aurelia.csv_export.title"), "click Delegate",
             Click("desk.chat"), Click("chat.aurelia.coffee.option.0"), Click("desk.inbox"), Click("mail.hr.stage1.subject"), Click("desk.go_home")]);

        // Each pair is a screen index and a text that screen must contain. Careful, at cost 50, is
        // shut on screen 4 and open on screen 5, once option 1 is picked. Screen 6 shows the
        // careful solve as correct, with performance at 58. Rushing leaves one debt out of a
        // maximum of three, and delegating brings an unread work mail, shown as Inbox (1) until it
        // is read on screen 14.
        foreach (var (i, text) in new[] { (4, $"[{T("desk.careful", ("cost", 50))} (off)]"), (5, $"[{T("desk.careful", ("cost", 50))}]"),
                     (6, $"{T("desk.done.careful")}  {T("desk.correct")}  {T("ticket.aurelia.off_by_one.explain")}"), (6, $"{T("desk.performance")}  58"),
                     (8, T("desk.done.rush")), (8, T("desk.debt", ("n", 1), ("max", 3))), (10, T("desk.done.delegate")), (10, $"[{T("desk.inbox")} (1)]"),
                     (12, $"{T("desk.chat.you")}  {T("chat.aurelia.coffee.option.0")}  Dana Okafor  {T("chat.aurelia.coffee.reply.0")}"),
                     (14, T("mail.hr.stage1.body", ("name", "Alex Kim")).Split('\n')[0]), (14, $"[{T("desk.inbox")}]") })
            Assert.Contains(text, run.Screens[i]);
        // The last screen is the day report after going home: day 2 at 22:00, with 180 cr salary.
        Assert.Contains(Clock(2, "22:00"), run.Screen);
        Assert.Contains(T("report.salary", ("amount", "180 cr")), run.Screen);
    }

    [Fact]
    public void Day_end_pays_promotes_and_charges_rent_or_warns_and_fires()
    {
        // The good run sets day 7, full performance and 100 cr clean. On going home its report
        // shows a promotion to 220 cr, that salary paid, a rent-short line for 280 cr and
        // suspicion from 0 to 8 for rent. The top bar then reads day 8 with 0 cr.
        var good = From(Queued(sim => { sim.State.Clock.Day = 7; sim.State.DayJob.Performance = 100; sim.State.Player.CleanCredits = 100; }),
            ["key e", "click Sleep", Click("desk.go_home")]);
        // The bad run starts at performance 10, suspicion 80 and suspicion stage 2. Screen 4 is
        // its report, with the firing, 153 cr salary, a work-mail line and suspicion from 80 to 88
        // for performance. After Continue and Sleep, the day 3 report has nothing to report.
        var bad = From(Queued(sim => { sim.State.DayJob.Performance = 10; sim.State.Player.Suspicion = 80; sim.State.DayJob.SuspicionStage = 2; }),
            ["key e", "click Sleep", Click("desk.go_home"), Click("report.continue"), "click Sleep"]);

        // Report lines start with a chevron and two spaces, so each expected line is matched with
        // that prefix.
        foreach (var line in new[] { T("report.promoted", ("salary", "220 cr")), T("report.salary", ("amount", "220 cr")), T("report.rent_short", ("amount", "280 cr")),
                     T("report.suspicion", ("old", "0"), ("new", "8")) + "  " + T("suspicion.reason.rent") })
            Assert.Contains("›  " + line, good.Screen);
        Assert.Contains($"{Clock(8, "22:00")}  0 cr", good.Screen);
        foreach (var line in new[] { T("report.fired"), T("report.salary", ("amount", "153 cr")), T("report.work_mail"),
                     T("report.suspicion", ("old", "80"), ("new", "88")) + "  " + T("suspicion.reason.performance") })
            Assert.Contains("›  " + line, bad.Screens[4]);
        Assert.Contains(Clock(3, "22:00"), bad.Screen);
        Assert.Contains(T("report.nothing"), bad.Screen);
    }

    [Fact]
    public void Clock_runs_out_the_night_budget_and_the_phases_follow_each_other()
    {
        // With 478 night minutes used, screen 2 reads 05:58 on day 1, since 22:00 plus 7 h 58 min
        // is 05:58. The wait that follows puts day 2 into its day phase on screen 3. Going home
        // then gives the forced report on the night of day 2, and sleeping reaches day 3.
        var run = From(sim => sim.State.Clock.NightMinutesUsed = 478, ["key e", "wait 30", Click("desk.go_home"), Click("report.continue"), "click Sleep"]);

        Assert.Contains(Clock(1, "05:58"), run.Screens[2]);
        Assert.Contains(Clock(2, T("phase.day")), run.Screens[3]);
        Assert.Contains("›  " + T("report.forced"), run.Screens[4]);
        Assert.Contains(Clock(2, "22:00"), run.Screens[4]);
        Assert.Contains(Clock(3, T("phase.day")), run.Screen);
    }

    [Fact]
    public void Story_beats_fire_on_a_delivery_and_on_the_next_night_with_their_missions_mail_and_contracts()
    {
        var run = From(sim =>
        {
            // Accepting first_light and placing welcome.txt on the rig with the proving host as
            // its origin lets "deliver 1" pay out at once; act1.complete is set before the game
            // resumes.
            sim.Execute(new AcceptContractCommand("contract.first_light"));
            sim.State.Rig.Files.Add(new Ralnoza.Core.World.FileEntry { Name = "welcome.txt", OriginHostId = "host.lattice.proving" });
            sim.State.Story.Flags["act1.complete"] = 1;
        }, ["key e", "click Terminal", .. Typed("deliver 1"), "click Sleep", Click("desk.go_home"), Click("report.continue"), "click Mail"]);

        // Maps a mission id to its title text, for example first_light to the text of
        // mission.first_light.title.
        var title = (string m) => T($"mission.{m}.title");
        // Screen 5 follows Enter on "deliver 1". Each toast must stand as a whole indented line
        // there, hence the two leading spaces and the trailing newline.
        foreach (var line in new[] { T("toast.contract_paid", ("amount", 400)), T("toast.mission_completed", ("mission", title("first_light"))),
                     T("toast.mission_started", ("mission", title("small_favours"))), T("toast.mail"), T("toast.contract_offered") })
            Assert.Contains("  " + line + "\n", run.Screens[5]);
        Assert.Contains($"✓  {title("first_light")}", run.Screens[5]);
        Assert.Contains(T("contract.polytechnic.minutes.title", ("host", "Harbour Polytechnic Records")), run.Screens[5]);
        // Screen 7 follows going home: the badge mission starts there and the journal lists it
        // under Act II.
        Assert.Contains("  " + T("toast.mission_started", ("mission", title("badge"))), run.Screens[7]);
        Assert.Contains($"{title("badge")}  Act II", run.Screens[7]);
        // The last screen is the mail list after Mail. On one line it shows the badge subject, a ●
        // marker, the sender Lattice and Day 1, and then the favours subject.
        Assert.Contains($"{T("mail.story.badge.subject")}  ●  Lattice  Day 1  {T("mail.story.favours.subject")}", run.Screen);
    }

    [Fact]
    public void Events_and_refusals_show_as_toasts_and_terminal_lines_and_sound_without_fault()
    {
        var run = Play([.. NewGame, "click Accept", "click Terminal", .. Typed("connect entry.lattice", "login crew", "cp nofile", "dc")]);

        // Screen 3 follows Accept. Each later index, the even ones from 6 to 12, follows the Enter
        // of one typed line.
        foreach (var (screen, text) in new[] { (3, T("toast.contract_accepted")), (6, T("toast.connected")), (8, T("toast.login_ok", ("account", "crew"))),
                     (10, T("error.host.no_such_file")), (12, T("toast.disconnected")) })
        {
            Assert.Contains("\n" + text, run.Screens[screen]);
            // From the terminal lines on, the text must also stand as its own indented transcript
            // line; the accept toast on screen 3 is checked only as a line start.
            if (screen > 3) Assert.Contains("\n  " + text + "\n", run.Screens[screen]);
        }
        Assert.Equal("", run.Error);
    }

    [Fact]
    public void Terminal_answers_every_verb_keeps_its_history_and_clears()
    {
        // The lines build on each other: rvk is routed and then removed, contract 1 is accepted
        // before status, and entry.lattice is connected and crew logged in before logs, records,
        // setrec and scan.
        string[] lines = ["help", "frob", "HELP", "login", "?", "hosts", "route add rvk", "route", "route rm rvk", "route add nowhere", "route bogus", "route clear",
            "info", "qpu", "ls rig", "contracts", "accept 1", "status", "connect entry.lattice", "route add lakeshore", "login crew", "logs", "records", "setrec 1 x", "scan"];
        // These are typed after a short wait, with the connection and login from the first list
        // still in place.
        string[] later = ["INFO", "ls", "cp nofile", "rm nofile", "rm rig nofile", "put nofile", "decrypt nofile", "scrub 1", "crack crew", "crack crew quantum", "bypass monitor", "bypass x",
            "track", "ps", "shor", "entangle", "collapse", "qpu rent 8", "kill 99", "deliver 1", "accept 9", "dc"];
        // After the later lines, the up arrow recalls the last typed line, dc, and Enter runs it
        // again. Then clear empties the transcript and sleep moves on to day 2.
        string[] commands = [.. NewGame, "click Terminal", .. Typed(lines), "wait 5", .. Typed(later), "key up", "key enter", .. Typed("clear", "sleep")];
        var run = Play(commands);
        string Reply(string line)
        {
            // LastIndexOf takes the last time the line was typed; two commands on, its Enter has
            // run and the answer is on screen.
            var screen = run.Screens[Array.LastIndexOf(commands, "type " + line) + 2];
            // A long answer scrolls the typed line out of the window: then the whole visible transcript.
            var typed = screen.LastIndexOf($"› {line}\n", StringComparison.Ordinal);
            // The 3 covers the "› " echo prefix and the newline, so from points just past the
            // echoed line; with no echo, the reply is read from the window title on.
            var from = typed < 0 ? screen.IndexOf("TERMINAL  [✕]\n", StringComparison.Ordinal) : typed + line.Length + 3;
            // The reply ends at the next shell prompt, which begins with nullroute@nox.
            return screen[from..screen.IndexOf("nullroute@nox", from, StringComparison.Ordinal)];
        }
        // Wraps a usage string in the shell.usage template, as the shell prints it for bad
        // arguments.
        string Usage(string usage) => T("shell.usage", ("usage", usage));

        // Each reply must appear in the answer to every verb listed with it; for help, only the
        // last line of shell.help plus a newline is matched.
        foreach (var (reply, verbs) in new (string, string[])[]
        {
            (T("shell.help").Split('\n')[^1] + "\n", ["help", "HELP", "?"]), (T("shell.unknown", ("command", "frob")), ["frob"]), (Usage("login <account> [password]"), ["login"]),
            ("entry.lattice.net              Lattice Entry", ["hosts"]), ("rig → rvk.northgate.is", ["route add rvk", "route"]), (T("shell.route.empty"), ["route rm rvk", "route clear"]),
            (T("shell.host.unknown", ("query", "nowhere")), ["route add nowhere"]), (Usage("route [add <host>… | rm <host> | clear]"), ["route bogus"]),
            (T("error.connection.none"), ["info"]), (T("shell.qpu.none") + "\n  qpu rent 16     1200 cr", ["qpu"]), (T("shell.nothing"), ["ls rig", "records", "ls"]),
            (" 1  offered      400 cr  steal  welcome.txt @ proving.lattice.net", ["contracts"]), ("  " + T("toast.contract_accepted"), ["accept 1"]), ("day 1  22:0", ["status"]),
            ("  " + T("toast.connected"), ["connect entry.lattice"]), (T("error.connection.already"), ["route add lakeshore"]), ("  " + T("toast.login_ok", ("account", "crew")), ["login crew"]),
            ("Connection   <- rig", ["logs"]), (T("error.host.no_such_record"), ["setrec 1 x"]), ("  crew               admin  lattice-crew-7", ["INFO"]),
            (T("error.host.no_such_file"), ["cp nofile", "rm nofile"]), (T("error.rig.no_such_file"), ["rm rig nofile", "put nofile"]),
            (T("error.tool.not_owned"), ["decrypt nofile", "scrub 1", "bypass monitor", "shor", "entangle", "collapse"]), (T("tool.result.dictionary_exhausted"), ["bypass monitor"]),
            (Usage("crack <account> [dict|brute|grover]"), ["crack crew quantum"]), (Usage("bypass <monitor|proxy|firewall>"), ["bypass x"]), ("tripwire v1", ["ps"]),
            (T("error.qpu.size"), ["qpu rent 8"]), (T("error.tool.not_running"), ["kill 99"]), (T("error.contract.incomplete"), ["deliver 1"]),
            (T("error.contract.unavailable"), ["accept 9"]), ("  " + T("toast.disconnected"), ["dc"]),
        })
            foreach (var verb in verbs) Assert.Contains(reply, Reply(verb));
        // "crack crew" prints nothing before the next prompt on the screen after its Enter.
        Assert.Equal("", Reply("crack crew"));
        // Counting from the end, ^6 follows the up arrow, with dc recalled in the input, and ^5
        // follows its Enter, when there is no longer a connection.
        Assert.Contains("<: dc_>", run.Screens[^6]);
        Assert.Contains("  " + T("error.connection.none"), run.Screens[^5]);
        // ^3 follows Enter on clear, so no earlier "› help" echo may be left.
        Assert.DoesNotContain("› help", run.Screens[^3]);
        Assert.Contains(Clock(2, T("phase.day")), run.Screen);
    }

    [Fact]
    public void Script_editor_runs_the_starter_script_and_fails_stops_saves_and_deletes_as_the_code_says()
    {
        var run = From(sim => sim.State.Rig.Scripts.AddRange([
            new() { Name = "boom.js", Source = "ql.print('before');\nthrow new Error('kaboom');" },
            new() { Name = "forbidden.js", Source = "await ql.run('sleep');" },
            new() { Name = "wait.js", Source = "await ql.sleep(600);" }]),
            ["key e", "click Accept", "click Scripts", "click Run", "wait 60", "click boom.js", "click Run", "click forbidden.js", "click Run", "click wait.js", "click Run", "click Stop",
             "click Delete", Click("ui.editor.new"), Click("ui.editor.name"), "type bad!", "click Save", "key backspace", "click Save"]);

        // Cuts a screen from the upper-cased console heading onward, so the checks see only
        // console text.
        var console = (int i) => run.Screens[i][run.Screens[i].IndexOf(T("ui.editor.console").ToUpperInvariant(), StringComparison.Ordinal)..];
        // Screen 6 follows the wait after Run on the starter first_job.js. Its printed output
        // shows the day and time, heat 0, the accepted contract, and the accounts guest and root.
        Assert.Contains($"{T("ui.editor.state.finished", ("name", "first_job.js"))}  day 1 22:00 heat 0 1 accepted stealfile welcome.txt @ proving.lattice.net accounts: guest, root", console(6));
        Assert.Contains($"{T("ui.editor.state.failed", ("name", "boom.js"))}  before {T("ui.editor.error_at", ("line", 2), ("error", "kaboom"))}", console(8));
        Assert.Contains($"{T("ui.editor.state.failed", ("name", "forbidden.js"))}  {T("error.script.forbidden")}", console(10));
        Assert.Contains(T("ui.editor.state.running", ("name", "wait.js")), console(12));
        Assert.Contains(T("ui.editor.state.stopped", ("name", "wait.js")), console(13));
        // Screen 14 follows Delete: wait.js is gone from the script tabs, so forbidden.js sits
        // next to New.
        Assert.Contains("[forbidden.js]  [New", run.Screens[14]);
        // Screen 18 follows Save with the name bad!, which is refused. After backspace removes the
        // !, the save goes through and bad sorts before boom.js.
        Assert.Contains(T("error.script.name"), run.Screens[18]);
        Assert.Contains("[bad]  [boom.js]", run.Screen);
    }

    [Fact]
    public void Mote_advises_by_rules_runs_its_lines_asks_a_model_and_falls_back_when_the_model_fails()
    {
        // On this PATH "claude" is the Codex stand-in, which answers --version but not Claude's print mode: a backend that fails.
        var bin = Directory.CreateTempSubdirectory("ralnoza-bin").FullName;
        // The link sits in a fresh temp folder placed first on PATH, so a lookup of claude finds
        // it before any other.
        File.CreateSymbolicLink(Path.Combine(bin, "claude"), Path.Combine(Root, "stubs", "ai", "codex"));
        // Settings start with the AI provider off. The commands ask for advice by rules, run the
        // advised "accept 1", then ask with the brain off. After that they pick auto, then
        // claude-cli, ask again, and run every advised line.
        var run = From(sim => sim.State.Rig.Software.Add("tool.mote.v1"),
            ["key e", "click MOTE", Click("ui.mote.what_now"), "click ▶ accept 1", Click("ui.mote.brain.off"), Click("ui.mote.what_now"), .. Patience,
             Click("ui.mote.brain.auto"), Click("ui.mote.brain.claude-cli"), Click("ui.mote.what_now"), .. Patience, Click("ui.mote.run_all")],
            "[ai]\nprovider=\"off\"\n", [("PATH", $"{bin}:{Path.Combine(Root, "stubs", "ai")}:{Environment.GetEnvironmentVariable("PATH")}")]);

        Assert.Contains(T("ui.mote.status.rules"), run.Screens[3]);
        Assert.Contains($"MOTE  {T("ui.mote.hello")}", run.Screens[3]);
        Assert.Contains($"MOTE  {T("advice.accept")}", run.Screens[4]);
        Assert.Contains(T("toast.contract_accepted"), run.Screens[5]);
        // Screen 6 shows the claude-cli model status with no calls made yet.
        Assert.Contains(T("ui.mote.status.model", ("provider", T("ui.mote.brain.claude-cli")), ("calls", 0)), run.Screens[6]);
        // Only the fallback text up to its first closing parenthesis is matched, with "claude
        // exited with 2" as the error.
        Assert.Contains(T("ui.mote.fallback", ("error", "claude exited with 2")).Split(')')[0], run.Output);
        Assert.Contains($"MOTE  {T("advice.connect", ("host", "Lattice Proving Ground"))}", run.Output);
        Assert.Contains("Contract 1 points at proving.lattice.net: connect, then scan it.\n", run.Output);
        // After the fallback, the status names codex-cli with 2 calls.
        Assert.Contains(T("ui.mote.status.model", ("provider", T("ui.mote.brain.codex-cli")), ("calls", 2)), run.Screen);
        // Run all executes the advised connect and scan, and the connect toast follows.
        Assert.Contains("›  connect proving.lattice.net", run.Screen);
        Assert.Contains("›  scan", run.Screen);
        Assert.Contains(T("toast.connected"), run.Screen);
    }
}
