/*
 * Each test plays the game as a separate process and checks the printed screens. Fresh runs go
 * from a new game through Accept into the Terminal. Runs on the real world go through Night, which
 * builds a state in code, saves it and continues it from the title. Screens[i] is the screen after
 * the i-th command, so adding or removing a command shifts every later index, while [^n] counts
 * back from the last command.
 */
using Ralnoza.Core;
using Ralnoza.Tests.Core;
using static Ralnoza.Tests.Game.GameRun;

namespace Ralnoza.Tests.Game;

/// <summary>Jobs 13–22, 35, 36: night operations from the Map, Remote, Tools and Terminal windows of the desktop.</summary>
public class NightOpsTests
{
    /// <summary>A saved night on the real world that knows every host, owns the given tools and has money,
    /// changed by <paramref name="setup"/>; the commands continue it and sit down at the desktop.</summary>
    private static GameRun Night(Action<GameState> setup, string[] tools, params string[] commands)
    {
        // setup runs on the state before it is saved, so whatever it changes is part of the save
        // that Continue loads.
        var sim = NightRulesTests.Game(tools);
        setup(sim.State);
        // Continue puts click Continue first, so here Screens[1] follows Continue, Screens[2] the
        // added key e, and the test's own commands start at Screens[3].
        return Continue(sim.State, ["key e", .. commands]);
    }

    /// <summary>
    /// The admin password for the records host is stored as a known credential, which is why the
    /// tests using it type login admin with no password.
    /// </summary>
    private static readonly Action<GameState> PolyAdmin =
        s => s.Player.Credentials.Add(new Credential { HostId = "host.polytechnic.records", Account = "admin", Password = "H4rb0ur!Poly" });

    /// <summary>
    /// There are six commands, so in runs that begin with Proving the test's own commands start at
    /// Screens[7].
    /// </summary>
    private static readonly string[] Proving = [.. NewGame, "click Accept", "click Terminal", "type connect entry proving", "key enter"];

    [Fact]
    public void Map_connects_the_planned_route_and_disconnects()
    {
        // The first connect names entry twice to provoke the duplicate-hop error; then the route
        // is cleared and rebuilt from the Terminal before Map connects it.
        var run = Play([.. NewGame, "click Accept", "click Terminal", "type connect entry entry", "key enter", "click Map", "click Clear route",
            "click Terminal", "type route add entry proving", "key enter", "click Map", "click Connect", "click Disconnect"]);

        // Screens[6] follows the enter of the doubled connect, [8] follows Clear route, [12] is
        // Map showing the new route, and [13] follows Connect.
        Assert.Contains(T("error.connection.duplicate_hop"), run.Screens[6]);
        Assert.Contains(T("ui.map.hint_empty"), run.Screens[8]);
        Assert.Contains($"◎  Lattice Proving Ground  [✕]  {T("ui.map.relays")}  1 / 3", run.Screens[12]);
        Assert.Contains($"{T("ui.map.connected")}  [{T("ui.map.disconnect")}]", run.Screens[13]);
        Assert.Contains("proving.lattice.net", run.Screens[13]);
        Assert.Contains($"[{T("ui.map.connect")}]", run.Screen);
        Assert.Contains(T("ui.remote.none"), run.Screen);
    }

    [Fact]
    public void Remote_scan_reads_the_host()
    {
        // The wait lets the scan finish before info is run in the Terminal.
        var run = Play([.. Proving, "click Scan", "wait 5", "click Terminal", "type info", "key enter"]);

        Assert.Contains(T("toast.scanned"), run.Screen);
        Assert.Contains("Monitor  none\nProxy  none\nFirewall  none", run.Screen);
        Assert.Contains("root  ADMIN", run.Screen);
        Assert.Contains("monitor L0   proxy L0   firewall L0", run.Screen);
    }

    [Fact]
    public void Remote_login_fails_then_opens_the_files()
    {
        var run = Play([.. Proving, "click Account", "type guest", "click Password", "type x", "key enter",
            "click Password", "key backspace", "type guest", "key enter"]);

        // Screens[11] follows the first enter, sent with the wrong password x, and the retry with
        // guest comes after it.
        Assert.Contains(T("toast.login_failed", ("account", "guest")), run.Screens[11]);
        Assert.DoesNotContain(T("ui.remote.logged_in", ("account", "guest")), run.Screens[11]);
        Assert.Contains(T("ui.remote.logged_in", ("account", "guest")), run.Screen);
        Assert.Contains("welcome.txt  1 MB  [", run.Screen);
    }

    [Fact]
    public void Remote_and_terminal_crack_passwords()
    {
        // Each wait 8 lets a crack run end before the next step.
        var run = Play([.. Proving, "click Scan", "wait 5", "click Dictionary", "wait 8", "click Terminal", "type crack root", "key enter", "wait 8"]);

        // The last screen must hold both outcomes: a found guest password with its login row, and
        // an exhausted dictionary.
        Assert.Contains(T("toast.cracked", ("account", "guest"), ("password", "guest")), run.Screen);
        Assert.Contains($"guest  guest  [{T("ui.remote.login")}]", run.Screen);
        Assert.Contains(T("tool.result.dictionary_exhausted"), run.Screen);
    }

    [Fact]
    public void Remote_copies_uploads_and_deletes_files()
    {
        var run = Play([.. Proving, "type login guest guest", "key enter", "click Copy", "wait 2", "click Upload", "wait 2", "click Delete", "wait 2"]);

        Assert.Contains(T("toast.copied", ("file", "welcome.txt")), run.Screen);
        Assert.Contains(T("toast.uploaded", ("file", "welcome.txt")), run.Screen);
        Assert.Contains(T("toast.deleted", ("file", "welcome.txt")), run.Screen);
        // After the delete the host's list is empty, while welcome.txt is still in the rig's
        // upload list.
        Assert.Contains("FILES\n(empty)\nUPLOAD FROM YOUR RIG\nwelcome.txt  1 MB", run.Screen);
    }

    [Fact]
    public void Remote_bypasses_the_proxy_not_a_monitor_above_its_tool()
    {
        // Bypass #2 is the second Bypass button, the Proxy's, because the Monitor's is shown as
        // (off).
        var run = Night(_ => { }, ["sidestep.v1", "veil.v1"],
            "click Terminal", "type connect gw.meridian-bank.ch", "key enter", "click Scan", "wait 5", "click Bypass #2", "wait 4");

        // (off) marks a button that cannot be used, so the level 2 monitor stays unbypassed while
        // Veil v1 stays in the holding state.
        Assert.Contains($"Monitor  Level 2  [{T("ui.layer.bypass")} (off)]", run.Screen);
        Assert.Contains($"Proxy  Level 1  {T("ui.layer.bypassed")}", run.Screen);
        Assert.Contains($"Veil v1  {T("ui.tools.holding")}", run.Screen);
    }

    [Fact]
    public void Remote_alters_a_record_as_admin()
    {
        var run = Night(PolyAdmin, [],
            "click Terminal", "type connect records.harbourpoly.edu", "key enter", "type login admin", "key enter", "click → pass");

        Assert.Contains(T("toast.record_altered", ("value", "pass")), run.Screen);
        Assert.Contains("Tomas Ruiz  Academic  pass", run.Screen);
    }

    [Fact]
    public void Remote_scrubs_a_log_entry_leaving_a_gap()
    {
        var run = Night(PolyAdmin, ["scrub.v1"],
            "click Terminal", "type connect records.harbourpoly.edu", "key enter", "type login admin", "key enter", "click Scrub #2", "wait 6");

        Assert.Contains(T("toast.scrubbed_gap"), run.Screen);
        Assert.Contains(T("ui.remote.log_gap"), run.Screen);
    }

    [Fact]
    public void Quantum_rents_entangles_breaks_the_key_and_collapses()
    {
        // The gateway's netops credential is given, and the connect routes through the gateway to
        // the vault.
        var run = Night(s => s.Player.Credentials.Add(new Credential { HostId = "host.meridian.gateway", Account = "netops", Password = "meridian1" }),
            ["shor.v1", "tangle.v1", "decoher.v1"],
            "click Terminal", "type qpu rent 32", "key enter", "type connect gw.meridian-bank.ch vault.meridian-bank.ch", "key enter",
            "click Scan", "wait 5", "click Entangle", "wait 10", "click Shor", "wait 40", "click Collapse", "wait 7");

        Assert.Contains(T("toast.qpu_rented", ("qubits", 32)), run.Screen);
        Assert.Contains(T("toast.key_broken"), run.Screen);
        // Screens[^3] follows wait 40, after Shor has broken the key, so the treasury password is
        // shown before Collapse.
        Assert.Contains("treasury  ADMIN  Zx!9vault#Q", run.Screens[^3]);
        Assert.Contains(T("toast.link_severed"), run.Screen);
    }

    [Fact]
    public void Tools_app_runs_and_stops_the_tracker()
    {
        var run = Play([.. NewGame, "click Start Tripwire v1", "click ■"]);

        // Screens[3] follows Start and shows Tripwire v1 using 0.3 of 3 GB; after ■ memory drops
        // back to 0.
        Assert.Contains($"Memory  0.3 / 3 GB\nRUNNING\nTripwire v1  {T("ui.tools.holding")}  [■]", run.Screens[3]);
        Assert.Contains($"Memory  0 / 3 GB\nRUNNING\n{T("ui.tools.idle")}", run.Screen);
    }

    [Fact]
    public void Failed_logins_get_traced_and_cost_heat_and_a_case()
    {
        // track runs before the connect; five failed logins with account a and password b follow.
        var run = Night(_ => { }, [],
            "click Terminal", "type track", "key enter", "type connect records.harbourpoly.edu", "key enter",
            "type login a b", "key enter", "type login a b", "key enter", "type login a b", "key enter", "type login a b", "key enter", "type login a b", "key enter",
            "wait 8", "click Sleep");

        // Screens[^3] follows the fifth failed login, while the trace is running; [^2] follows
        // wait 8, when the trace has finished, the link has dropped and heat is 40; after Sleep
        // heat is 45, with an investigation reason and two mails.
        Assert.Contains(T("toast.trace_started"), run.Screens[^3]);
        Assert.Matches(@"\nTRACE \d+ % · [\d.]+ s", run.Screens[^3]);
        Assert.Contains(T("toast.traced"), run.Screens[^2]);
        Assert.Contains($"[{T("ui.map.connect")}]", run.Screens[^2]);
        Assert.Contains($"{T("ui.top.heat")}  40", run.Screens[^2]);
        Assert.Contains(T("heat.reason.investigation_opened"), run.Screen);
        Assert.Contains($"{T("ui.top.heat")}  45", run.Screen);
        Assert.Contains("[Mail (2)]", run.Screen);
    }
}
