/*
 * Drives each desktop window through GameRun and checks what it shows and how it refuses bad
 * input. From starts a new game at a given difficulty and applies a setup delegate. It resumes
 * through Continue and sends key e before the test's own commands, so the player is seated at the
 * desk. Other tests begin from NewGame through Play. Cr and Heading rebuild money figures and
 * window headings the way the screens format them.
 */
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Manual;
using Ralnoza.Core.Story;
using Ralnoza.Core.World;
using Ralnoza.Tests.Content;
using static Ralnoza.Tests.Game.GameRun;

namespace Ralnoza.Tests.Game;

/// <summary>Jobs 10–12 and 23–31: the room, the Nox desktop frame, the day report and game over, the board,
/// market, rig, decrypt, wallet, mail, journal, docket and manual, each through its window.</summary>
public class DesktopTests
{
    /// <summary>A night set up in code and autosaved where the title's Continue finds it; the commands play on, seated.</summary>
    private static GameRun From(Action<Simulation> setup, IEnumerable<string> commands, Difficulty difficulty = Difficulty.Operator)
    {
        var sim = ContentPackTests.NewGame(difficulty);
        setup(sim);
        return Continue(sim.State, ["key e", .. commands]);
    }

    private static string Cr(long amount) => amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", "\u2009") + " cr";

    /// <summary>
    /// Window headings are the locale text upper-cased, as in "MARKET  [✕]"-style title bars.
    /// </summary>
    private static string Heading(string key, params (string, object)[] args) => T(key, args).ToUpperInvariant();

    [Fact]
    public void Room_stands_up_the_bed_ends_the_night_and_the_morning_seats_you_for_the_day_report()
    {
        // Stand up leaves the desk, the move walks to the bed, and key e there goes to bed; screen
        // 3 shows no NOX desktop once standing.
        var run = Play([.. NewGame, "click Stand up", "move -783 244", "key e", $"click {T("desk.go_home")}", $"click {T("report.continue")}"]);

        Assert.Contains(T("ui.room.interact", ("action", T("ui.room.sit"))), run.Screens[3]);
        Assert.DoesNotContain("NOX", run.Screens[3]);
        Assert.Contains(T("ui.room.interact", ("action", T("ui.room.bed"))), run.Screens[4]);
        Assert.Contains($"[{T("desk.go_home")}]", run.Screens[5]);
        // Screen 6 is the day 2 report after going home. The offers line is matched with its count
        // left blank and trimmed, so any count passes.
        Assert.Contains(Heading("report.title", ("day", 2)), run.Screens[6]);
        Assert.Contains(T("report.interlude"), run.Screens[6]);
        Assert.Contains(T("report.offers", ("count", "")).Trim(), run.Screens[6]);
        // After Continue the interlude is gone and the seated desktop bar reads Day 2 · 22:00.
        Assert.DoesNotContain(T("report.interlude"), run.Screen);
        Assert.Contains("NOX  // nullroute  Day 2 · 22:00", run.Screen);
    }

    [Fact]
    public void Desktop_dock_opens_and_closes_windows_the_top_bar_reads_the_state_refusals_toast_and_a_trace_shows()
    {
        var run = From(sim =>
        {
            // The polytechnic host is added to KnownHosts before connecting to it through two
            // relays. The trace and heat 12 are set by hand, so the top bar and trace panel have
            // values to show.
            sim.State.Player.KnownHosts.Add("host.polytechnic.records");
            Assert.True(sim.Execute(new ConnectCommand("relay.lattice.entry", "relay.reykjavik", "host.polytechnic.records")).Ok);
            sim.State.Connection!.TraceActive = true;
            sim.State.Player.Heat = 12;
        }, ["click Market", "click Market", "click Wallet", $"click {T("ui.wallet.invoices")}"]);

        // The time is left open as any two-digit hours and minutes, between the fixed day, the
        // money figures and heat 12.
        Assert.Matches(@"NOX  // nullroute  Day 1 · \d\d:\d\d  600 cr  ◆ 0 cr  Heat  12  Fatigue", run.Screens[2]);
        Assert.Contains(T("ui.trace.untracked"), run.Screens[2]);
        // Market clicked twice opens its window on screen 3 and closes it on screen 4. In the
        // Wallet, the invoices button then shows the launder-amount error.
        Assert.Contains(Heading("ui.market.title") + "  [✕]", run.Screens[3]);
        Assert.DoesNotContain(Heading("ui.market.title") + "  [✕]", run.Screens[4]);
        Assert.Contains(Heading("ui.wallet.title") + "  [✕]", run.Screen);
        Assert.Contains(T("error.launder.amount"), run.Screen);
    }

    [Fact]
    public void Game_over_after_a_bust_goes_back_to_the_title_and_erases_the_ironman_save()
    {
        // Heat 99.5 at stage 3 with 1000 dirty credits, on Ironman. Sending all of it through the
        // mixer ends in game over on screen 5, and the back button returns to the title.
        var run = From(sim => (sim.State.Player.Heat, sim.State.Player.HeatStage, sim.State.Player.DirtyCredits) = (99.5, 3, 1000),
            ["click Wallet", $"click {T("ui.wallet.all")}", $"click {T("ui.wallet.mixer")}", $"click {T("gameover.back")}"], Difficulty.Ironman);

        Assert.Contains(T("gameover.title"), run.Screens[5]);
        Assert.Contains(T("gameover.ironman"), run.Screens[5]);
        Assert.Contains(T("app.tagline"), run.Screen);
        // The saves folder must end up holding no file at all.
        Assert.Empty(Directory.GetFiles(Path.Combine(run.UserDir, "saves")));
    }

    [Fact]
    public void Board_accepts_routes_the_target_and_refuses_an_undone_delivery()
    {
        var run = Play([.. NewGame, $"click {T("ui.board.accept")}", $"click {T("ui.board.route")}", $"click {T("ui.board.deliver")}"]);

        Assert.Contains(T("toast.contract_accepted"), run.Screens[3]);
        Assert.Contains(Heading("ui.board.active"), run.Screens[3]);
        // After Route, the map line holding the relays label names the target, Lattice Proving
        // Ground.
        Assert.Contains("Lattice Proving Ground", run.Screens[4].Split('\n').First(l => l.Contains(T("ui.map.relays"))));
        Assert.Contains(T("error.contract.incomplete"), run.Screen);
    }

    [Fact]
    public void Board_pays_a_done_contract_and_keeps_one_above_the_standing_shut()
    {
        var run = From(sim =>
        {
            // The first contract is accepted and its file placed on the rig, so it is deliverable.
            // The added offer needs standing 5, which keeps its accept button shut.
            var first = sim.State.Contracts.Single();
            Assert.True(sim.Execute(new AcceptContractCommand(first.Id)).Ok);
            sim.State.Rig.Files.Add(new FileEntry { Name = first.FileName!, OriginHostId = first.TargetHostId });
            sim.State.Contracts.Add(new Contract { Id = "contract.test", Type = first.Type, TargetHostId = first.TargetHostId, FileName = "x.txt",
                EmployerOrgId = first.EmployerOrgId, TitleKey = $"{first.Id}.title", BriefKey = $"{first.Id}.brief", Payout = 900, MinStanding = 5, State = ContractState.Offered });
        }, [$"click {T("ui.board.deliver")}"]);

        // Screen 2 follows key e and shows that accept button off.
        Assert.Contains($"[{T("ui.board.accept")} (off)]", run.Screens[2]);
        Assert.Contains(T("toast.contract_paid", ("amount", 400)), run.Screen);
        Assert.Contains(Heading("ui.board.done"), run.Screen);
    }

    [Fact]
    public void Market_buys_software_and_hardware_shuts_what_is_too_dear_and_the_part_arrives_to_be_installed()
    {
        // With 1000 cr the market buys the 250 cr software and the 500 cr part, leaving 250 cr,
        // too little for the 600 cr CPU, whose button is off on screen 5.
        var run = From(sim => sim.State.Player.CleanCredits = 1000,
            ["click Market", "click 250 cr", "click 500 cr", "click Sleep", $"click {T("desk.go_home")}", $"click {T("report.continue")}", "click Rig", $"click {T("ui.rig.install")}"]);

        Assert.Contains(T("toast.software_bought", ("tool", T("tool.sidestep.name")), ("version", 1)), run.Screens[4]);
        // Only the slice between the software and hardware headings is checked, so Sidestep v1 is
        // gone from the offers, even though its name may still appear elsewhere.
        Assert.DoesNotContain(T("tool.sidestep.name") + " v1", run.Screens[4].Split(Heading("ui.market.software"))[1].Split(Heading("ui.market.hardware"))[0]);
        Assert.Contains(T("toast.part_ordered", ("day", 2)), run.Screens[5]);
        Assert.Contains($"{T("part.cpu.t2.name")}  ", run.Screens[5]);
        Assert.Contains("[600 cr (off)]", run.Screens[5].Split('\n').Single(l => l.StartsWith(T("part.cpu.t2.name"))));
        // Screen 7 follows going home and reports the network part delivered; Rig then offers
        // Install on screen 9.
        Assert.Contains(T("report.delivered", ("part", T("part.net.t2.name"))), run.Screens[7]);
        Assert.Contains($"[{T("ui.rig.install")}]", run.Screens[9]);
        Assert.Contains(T("toast.part_installed"), run.Screen);
        Assert.Contains($"{T("slot.network")}  {T("part.net.t2.name")}", run.Screen);
    }

    [Fact]
    public void Rig_reads_decrypts_and_deletes_its_files()
    {
        var run = From(sim =>
        {
            // cipher v1 lets the encrypted vault.db be decrypted; memo.txt is plain.
            sim.State.Rig.Software.Add("tool.cipher.v1");
            sim.State.Rig.Files.AddRange([new FileEntry { Name = "memo.txt", ContentKey = "file.lattice.welcome" },
                new FileEntry { Name = "vault.db", ContentKey = "file.lattice.welcome", EncryptionLevel = 1 }]);
        }, ["click Rig", $"click {T("ui.rig.read")}", $"click {T("ui.close")}", $"click {T("ui.rig.decrypt")}", "wait 15", "click ✕ #6"]);

        // Screen 3 shows the rig's CPU figure as ×1.5.
        Assert.Contains($"{T("ui.rig.cpu")}\n×1.5", run.Screens[3]);
        Assert.Contains(T("file.lattice.welcome").Split('\n')[0], run.Screens[4]);
        Assert.Contains($"[{T("ui.rig.decrypt")}]", run.Screens[5]);
        // After the wait, vault.db is decrypted and offers Read; the "✕ #6" click then deletes
        // memo.txt, as the last toast shows.
        Assert.Contains($"vault.db  1 MB  [{T("ui.rig.read")}]", run.Screens[7]);
        Assert.Contains(T("toast.deleted", ("file", "memo.txt")), run.Screen);
    }

    [Fact]
    public void Wallet_refuses_too_much_launders_all_through_the_mixer_and_pays_out_next_morning()
    {
        // 2000 dirty credits. A typed 5000 is refused, All fills in 2000, and the mixer run pays
        // out 1500 in the next morning's report, three quarters of the amount.
        var run = From(sim => sim.State.Player.DirtyCredits = 2000,
            ["click Wallet", $"click {T("ui.wallet.amount")}", "type 5000", $"click {T("ui.wallet.mixer")}", $"click {T("ui.wallet.all")}", $"click {T("ui.wallet.mixer")}",
             "click Sleep", $"click {T("desk.go_home")}"]);

        Assert.Contains(T("error.launder.amount"), run.Screens[6]);
        // The trailing _ marks the field still being edited; after All it holds 2000 with no
        // cursor.
        Assert.Contains($"<{T("ui.wallet.amount")}: 5000_>", run.Screens[6]);
        Assert.Contains($"<{T("ui.wallet.amount")}: 2000>", run.Screens[7]);
        Assert.Contains(T("toast.laundering_started"), run.Screens[8]);
        Assert.Contains($"{Cr(2000)}  {T("ui.wallet.mixer")}  {T("ui.rig.arrives", ("day", 2))}", run.Screens[8]);
        Assert.Contains(T("report.laundered", ("amount", Cr(1500))), run.Screen);
    }

    [Fact]
    public void Mail_shows_the_unread_count_and_reading_clears_it()
    {
        // The dock reads "Mail (1)" while the welcome mail is unread and plain "Mail" once it is
        // opened.
        var run = Play([.. NewGame, "click Mail (1)", $"click {T("mail.welcome.subject")}"]);

        Assert.Contains(T("ui.mail.select"), run.Screens[3]);
        Assert.Contains($"[{T("ui.dock.mail")}]", run.Screen);
        // Body line index 2 is matched to show that the mail itself is open.
        Assert.Contains(T("mail.welcome.body").Split('\n')[2], run.Screen);
    }

    [Fact]
    public void Journal_lists_the_mission_now_and_the_missions_done()
    {
        // With first_light marked completed, the journal lists it under Done and shows no Now
        // heading.
        var run = From(sim => sim.State.Story.Missions["mission.first_light"] = MissionStatus.Completed, []);

        Assert.Contains($"{Heading("ui.journal.done")}\n✓  {T("mission.first_light.title")}", run.Screen);
        Assert.DoesNotContain(Heading("ui.journal.now"), run.Screen);
    }

    [Fact]
    public void Docket_needs_its_tool_and_offers_the_market_else_shows_cases_and_tonight()
    {
        // Without docket v1, Cases offers a button to the market; with it installed, both the case
        // list and tonight's list show as empty.
        var run = Play([.. NewGame, "click Cases", $"click {T("ui.mote.open_market")}"]);
        var owned = From(sim => sim.State.Rig.Software.Add("tool.docket.v1"), ["click Cases"]);

        Assert.Contains(T("ui.case.not_owned"), run.Screens[3]);
        Assert.Contains(Heading("ui.market.title") + "  [✕]", run.Screen);
        Assert.Contains(T("ui.case.cases_none"), owned.Screen);
        Assert.Contains(T("ui.case.tonight_none"), owned.Screen);
    }

    [Fact]
    public void Manual_shows_each_section_with_the_figures_of_the_balance()
    {
        // The money section is built from the content pack's catalog, and after its title is
        // clicked the first body line of every entry must be on screen.
        var money = ManualBuilder.Build(ContentPackTests.Pack.Catalog).Single(s => s.Id == "money");
        var run = Play([.. NewGame, "click Manual", $"click {En.Format(money.Title)}"]);

        Assert.Contains(T("manual.basics.title"), run.Screens[3]);
        foreach (var entry in money.Entries)
            Assert.Contains(En.Format(entry.Body).Split('\n')[0], run.Screen);
    }
}
