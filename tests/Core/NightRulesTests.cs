/*
 * Drives a Simulation on the real content pack through commands and one-second Advance steps to
 * check the night's rules: routing, logins, tool refusals, cracking, QPU rental, traces, heat
 * stages, investigations and quantum links. Game gives a new game every host, the named tools and
 * money; Do asserts a command succeeds and returns its events; Refused asserts the error key;
 * Until advances until an event of a type appears. Several tests try refusals one after another on
 * the same state, so they rely on the order in which each command checks its preconditions.
 */
using Ralnoza.Core;
using Ralnoza.Core.World;
using Ralnoza.Tests.Content;

namespace Ralnoza.Tests.Core;

/// <summary>The rules under jobs 13–22, 35, 36 on the game's own world.</summary>
public class NightRulesTests
{
    private const string Entry = "relay.lattice.entry", Rvk = "relay.reykjavik", Proving = "host.lattice.proving",
        Poly = "host.polytechnic.records", Gateway = "host.meridian.gateway", Vault = "host.meridian.vault";

    /// <summary>A new game on the real pack that knows every host, owns the given tools and has money.</summary>
    internal static Simulation Game(params string[] tools)
    {
        var sim = ContentPackTests.NewGame();
        // Every world host is made known so routes can use hosts the story has not revealed yet.
        sim.State.Player.KnownHosts.UnionWith(sim.State.World.Hosts.Keys);
        sim.State.Rig.Software.UnionWith(tools.Select(t => "tool." + t));
        sim.State.Player.CleanCredits = 10_000;
        return sim;
    }

    private static StartToolCommand Tool(string tool, string? arg = null) => new("tool." + tool, arg);

    /// <summary>
    /// Error?.Key is null when the command succeeds, so Refused also fails if the command
    /// unexpectedly works.
    /// </summary>
    private static void Refused(Simulation sim, string key, ICommand command) => Assert.Equal(key, sim.Execute(command).Error?.Key);

    private static IReadOnlyList<IGameEvent> Do(Simulation sim, ICommand command)
    {
        var result = sim.Execute(command);
        // The error key is the assertion message, so a failure names the refusal that happened.
        Assert.True(result.Ok, result.Error?.Key);
        return result.Events;
    }

    private static List<IGameEvent> Until<T>(Simulation sim, int seconds = 300)
    {
        var events = new List<IGameEvent>();
        // Stops after the first second whose events include a T and returns everything gathered,
        // that event included; if none appears within the limit it returns quietly and leaves the
        // caller's Single or assertion to fail.
        for (var t = 0; t < seconds && !events.OfType<T>().Any(); t++) events.AddRange(sim.Advance(TimeSpan.FromSeconds(1)));
        return events;
    }

    private static void FailLogins(Simulation sim, int times)
    {
        // Each wrong login is a successful command that only records a failed attempt on the host.
        for (var i = 0; i < times; i++) Do(sim, new LoginCommand("nobody", "x"));
    }

    /// <summary>Ends the night, then day and evening; returns what the night's end raised.</summary>
    private static IReadOnlyList<IGameEvent> Overnight(Simulation sim)
    {
        // Three phase ends go night to day, day to evening and evening to the next night; only the
        // first call's events are returned.
        var events = Do(sim, new EndPhaseCommand());
        Do(sim, new EndPhaseCommand());
        Do(sim, new EndPhaseCommand());
        return events;
    }

    [Fact]
    public void Connect_refuses_bad_routes_and_logs_each_hop_from_the_one_before()
    {
        var sim = Game();
        var s = sim.State;
        Refused(sim, "error.connection.none", new DisconnectCommand());
        Refused(sim, "error.connection.empty_route", new ConnectCommand());
        Refused(sim, "error.connection.duplicate_hop", new ConnectCommand(Entry, Entry));
        Refused(sim, "error.connection.unknown_host", new ConnectCommand(Entry, "host.nowhere"));
        // A route of five hops is over the relay limit.
        Refused(sim, "error.connection.too_many_relays", new ConnectCommand(Entry, Rvk, "relay.toronto", Proving, Poly));
        // SeveredHosts is edited directly and cleared again so the rest of the test connects
        // normally.
        s.SeveredHosts.Add(Poly);
        Refused(sim, "error.host.severed", new ConnectCommand(Poly));
        s.SeveredHosts.Clear();

        Do(sim, new ConnectCommand(Entry, Rvk, Poly));
        // Each hop's latest connection log names the hop before it: the first relay sees the
        // player's rig, each later host the relay in front of it.
        Assert.Equal(["rig.player", Entry, Rvk], new[] { Entry, Rvk, Poly }.Select(id => s.World.Hosts[id].Logs.Last(l => l.Kind == LogKind.Connection).FromHostId));
        Refused(sim, "error.connection.already", new ConnectCommand(Proving));
        Assert.Equal(CloseReason.Player, Do(sim, new DisconnectCommand()).OfType<ConnectionClosed>().Single().Reason);
        Do(sim, new EndPhaseCommand());
        // After EndPhase the clock is in day, so connecting is refused.
        Refused(sim, "error.phase.night_only", new ConnectCommand(Poly));
    }

    [Fact]
    public void A_wrong_password_is_a_noisy_failure_and_a_shut_link_or_key_refuses()
    {
        var sim = Game();
        var b = sim.Catalog.Balance;
        Refused(sim, "error.connection.none", new LoginCommand("registrar", "graduate"));
        Do(sim, new ConnectCommand(Poly));
        Assert.Single(Do(sim, new LoginCommand("registrar", "guess")).OfType<LoginFailed>());
        var conn = sim.State.Connection!;
        Assert.True(conn.Hostile);
        // One failed login raises alert by exactly the login-failed noise times the monitor
        // sensitivity at level 1, compared to six decimal places.
        Assert.Equal(b.NoiseLoginFailed * b.MonitorSensitivity(1), conn.Alert, 6);
        Assert.Contains(sim.State.World.Hosts[Poly].Logs, l => l.Kind == LogKind.AuthFailed && l.Subject == "registrar");
        // The failed attempt does not lock the account; the right password still logs in.
        Assert.Single(Do(sim, new LoginCommand("registrar", "graduate")).OfType<LoginSucceeded>());

        Do(sim, new DisconnectCommand());
        Do(sim, new ConnectCommand(Gateway, Vault));
        // The vault first refuses on its QKD lock; clearing QkdLocked exposes the next check, key
        // authentication, which a password cannot pass.
        Refused(sim, "error.host.qkd", new LoginCommand("treasury", "x"));
        sim.State.World.Hosts[Vault].QkdLocked = false;
        Refused(sim, "error.host.key_auth", new LoginCommand("treasury", "x"));
    }

    [Fact]
    public void Tools_are_refused_without_ownership_memory_line_login_or_version()
    {
        var sim = Game("sidestep.v1", "veil.v1", "breach.v1", "scrub.v1");
        Refused(sim, "error.tool.not_owned", Tool("grover.v1", "admin"));
        // Tools not in the list, such as probe.v1, get past the ownership check, so the error here
        // is the missing connection.
        Refused(sim, "error.connection.none", Tool("probe.v1"));
        Do(sim, new ConnectCommand(Gateway));
        Refused(sim, "error.tool.version_too_low", Tool("sidestep.v1"));
        Refused(sim, "error.tool.nothing_to_bypass", Tool("breach.v1"));
        Refused(sim, "error.tool.no_such_account", Tool("wordlist.v1", "nobody"));
        Refused(sim, "error.host.login_required", Tool("shred.v1", "x"));
        Do(sim, new LoginCommand("netops", "meridian1"));
        Refused(sim, "error.host.no_such_file", Tool("siphon.v1", "x"));
        Refused(sim, "error.host.no_such_log", Tool("scrub.v1", "abc"));
        // The newest gateway log, taken right after the login.
        var log = sim.State.World.Hosts[Gateway].Logs[^1].Id.ToString();
        Refused(sim, "error.host.proxy", Tool("scrub.v1", log));
        Do(sim, Tool("probe.v1"));
        Refused(sim, "error.tool.already_running", Tool("probe.v1"));
        Do(sim, Tool("veil.v1"));
        Do(sim, Tool("wordlist.v1", "netops"));
        var hammer = Do(sim, Tool("hammer.v1", "netops")).OfType<ToolStarted>().Single().RunId;
        // With probe, veil, wordlist and hammer running, siphon no longer fits in memory; stopping
        // hammer ends that run, and stopping it again is refused.
        Refused(sim, "error.tool.memory", Tool("siphon.v1", "x"));
        Do(sim, new StopToolCommand(hammer));
        Refused(sim, "error.tool.not_running", new StopToolCommand(hammer));
        Until<LayerBypassed>(sim);
        // Once a layer is bypassed, the same log that was refused with error.host.proxy can be
        // scrubbed.
        Do(sim, Tool("scrub.v1", log));
    }

    [Fact]
    public void Cracks_miss_or_hit_and_Grover_books_a_job_the_audit_turns_into_heat()
    {
        var sim = Game("grover.v1");
        var s = sim.State;
        Do(sim, new ConnectCommand(Proving));
        Do(sim, Tool("wordlist.v1", "root"));
        var miss = Until<ToolFinished>(sim).OfType<ToolFinished>().Single();
        // The wordlist runs through without a match on root and reports dictionary_exhausted,
        // while hammer then finds the guest password.
        Assert.Equal((false, "tool.result.dictionary_exhausted"), (miss.Success, miss.Message.Key));
        Do(sim, Tool("hammer.v1", "guest"));
        Assert.Equal("guest", Until<PasswordCracked>(sim).OfType<PasswordCracked>().Single().Password);

        // Grover needs a rented QPU; after renting 16 qubits it cracks root.
        Refused(sim, "error.qpu.none", Tool("grover.v1", "root"));
        Do(sim, new RentQpuCommand(16));
        Do(sim, Tool("grover.v1", "root"));
        Assert.Equal("t7#Vq9!pLx", Until<PasswordCracked>(sim).OfType<PasswordCracked>().Single().Password);
        // The job leaves a QuantumJob log on the host that QpuLedgerHostId names.
        Assert.Contains(s.World.Hosts[s.World.QpuLedgerHostId].Logs, l => l.Kind == LogKind.QuantumJob);
        Do(sim, new DisconnectCommand());
        // Ending the night after disconnecting raises the audit heat, exactly HeatQpuJob.
        var audit = Do(sim, new EndPhaseCommand()).OfType<HeatChanged>().Single(h => h.ReasonKey == "heat.reason.qpu_audit");
        Assert.Equal(sim.Catalog.Balance.HeatQpuJob, audit.New - audit.Old, 6);
    }

    [Fact]
    public void Noise_past_the_alert_starts_a_trace_that_walks_back_each_relay()
    {
        var sim = Game("sidestep.v1");
        var b = sim.Catalog.Balance;
        Do(sim, new ConnectCommand(Proving));
        FailLogins(sim, 5);
        // On the proving host five failures add no alert at all.
        Assert.Equal(0, sim.State.Connection!.Alert);
        Do(sim, new DisconnectCommand());

        Do(sim, new ConnectCommand(Poly));
        Do(sim, Tool("sidestep.v1"));
        Until<LayerBypassed>(sim);
        var before = sim.State.Connection!.Alert;
        FailLogins(sim, 1);
        // With the monitor layer bypassed, one failure adds the usual noise scaled by
        // MonitorBypassNoiseFactor.
        Assert.Equal(b.NoiseLoginFailed * b.MonitorSensitivity(1) * b.MonitorBypassNoiseFactor, sim.State.Connection.Alert - before, 6);
        Do(sim, new DisconnectCommand());

        // A direct trace shaken off halfway costs half the shaken heat.
        Do(sim, new ConnectCommand(Poly));
        FailLogins(sim, 5);
        // Integer division advances half of DirectTraceSeconds, rounded down; the 0.2 tolerance
        // below absorbs that rounding.
        for (var t = 0; t < b.DirectTraceSeconds / 2; t++) sim.Advance(TimeSpan.FromSeconds(1));
        var shaken = Do(sim, new DisconnectCommand()).OfType<HeatChanged>().Single();
        Assert.Equal("heat.reason.trace_shaken", shaken.ReasonKey);
        Assert.Equal(b.HeatTraceShaken / 2, shaken.New - shaken.Old, 0.2);

        // Through two relays: Reykjavik resists 14 s, then Lattice Entry, where the player holds admin, half as long again.
        Do(sim, new ConnectCommand(Entry, Rvk, Poly));
        FailLogins(sim, 4);
        Assert.False(sim.State.Connection!.TraceActive);
        // Four failures leave no trace running; the fifth starts it.
        Assert.Single(Do(sim, new LoginCommand("nobody", "x")).OfType<TraceStarted>());
        var hops = new List<int>();
        var events = new List<IGameEvent>();
        // Runs until the trace closes the connection or 59 seconds pass, recording the second in
        // which each hop completed.
        for (var t = 1; sim.State.Connection is not null && t < 60; t++)
        {
            events.AddRange(sim.Advance(TimeSpan.FromSeconds(1)));
            if (events.OfType<TraceHopCompleted>().Count() > hops.Count) hops.Add(t);
        }
        // Each range allows one second of slack where a hop lands on a step boundary.
        Assert.InRange(hops[0], 14, 15);
        Assert.InRange(hops[1] - hops[0], 21, 22);
        Assert.Single(events.OfType<TraceCompleted>());
        Assert.Contains(events.OfType<HeatChanged>(), h => h.ReasonKey == "heat.reason.traced" && h.New - h.Old == b.HeatTraceCompleted);
        Assert.Equal(CloseReason.Traced, events.OfType<ConnectionClosed>().Single().Reason);
    }

    [Fact]
    public void Heat_stages_mail_then_fine_then_raid_then_bust()
    {
        var sim = Game();
        var s = sim.State;
        // Connects straight to the records host, fails five logins and waits up to 30 seconds for
        // the trace to close the connection.
        List<IGameEvent> Traced()
        {
            Do(sim, new ConnectCommand(Poly));
            FailLogins(sim, 5);
            return Until<ConnectionClosed>(sim, 30);
        }
        // Starting at heat 20 lets the first trace cross stages 1 and 2; the file on the rig gives
        // the raid at stage 3 something to seize.
        s.Player.Heat = 20;
        s.Rig.Files.Add(new FileEntry { Name = "loot.db" });
        var first = Traced();
        Assert.Equal([1, 2], first.OfType<HeatStageReached>().Select(e => e.Stage));
        Assert.Equal(sim.Catalog.Balance.HeatFine, first.OfType<FinePaid>().Single().Amount);
        Assert.Equal(2, first.OfType<MailReceived>().Count());

        var second = Traced();
        Assert.Equal([3, 4], second.OfType<HeatStageReached>().Select(e => e.Stage));
        Assert.Equal(1, second.OfType<EvidenceSeized>().Single().Files);
        Assert.Empty(s.Rig.Files);
        Assert.Equal(GameOutcome.Busted, second.OfType<GameEnded>().Single().Outcome);
        // Once busted, commands are refused with game over.
        Refused(sim, "error.game.over", new ConnectCommand(Poly));
    }

    [Fact]
    public void A_case_walks_back_stalls_at_a_gap_finds_the_rig_or_goes_cold()
    {
        // Night 1 leaves a failed login on the records host (and one on a host nobody watches); night 2 scrubs
        // the link the case follows.
        (Simulation, IReadOnlyList<IGameEvent>) Case(string scrubber, bool clean)
        {
            var sim = Game(scrubber);
            Do(sim, new ConnectCommand(Proving));
            FailLogins(sim, 1);
            Do(sim, new DisconnectCommand());
            Do(sim, new ConnectCommand(Rvk, Poly));
            // The newest records-host log, taken right after connecting through Reykjavik.
            var link = sim.State.World.Hosts[Poly].Logs[^1];
            FailLogins(sim, 1);
            Do(sim, new DisconnectCommand());
            // Only the records host opens an investigation, not the proving host.
            Assert.Equal(Poly, Overnight(sim).OfType<InvestigationOpened>().Single().TargetHostId);
            Do(sim, new ConnectCommand(Poly));
            Do(sim, new LoginCommand("admin", "H4rb0ur!Poly"));
            Do(sim, Tool(scrubber, link.Id.ToString()));
            // scrub.v1 leaves an unclean scrub and scrub.v2 a clean one.
            Assert.Equal(clean, Until<LogScrubbed>(sim).OfType<LogScrubbed>().Single().Clean);
            Do(sim, new DisconnectCommand());
            return (sim, Overnight(sim));
        }

        // After an unclean scrub the case is delayed, makes no move the next night, reaches
        // Reykjavik the night after, and then identifies the player with heat.
        var (gap, delayed) = Case("scrub.v1", false);
        Assert.Single(delayed.OfType<InvestigationDelayed>());
        Assert.Empty(Overnight(gap).OfType<InvestigationAdvanced>());
        Assert.Equal(Rvk, Overnight(gap).OfType<InvestigationAdvanced>().Single().NowAtHostId);
        var found = Overnight(gap);
        Assert.Single(found.OfType<PlayerIdentified>());
        Assert.Contains(found.OfType<HeatChanged>(), h => h.ReasonKey == "heat.reason.identified");

        // After a clean scrub the case goes cold and refunds exactly the heat its opening cost.
        var (cold, closed) = Case("scrub.v2", true);
        Assert.Single(closed.OfType<InvestigationWentCold>());
        var refund = closed.OfType<HeatChanged>().Single(h => h.ReasonKey == "heat.reason.case_closed");
        Assert.Equal(-cold.Catalog.Balance.HeatInvestigationOpened, refund.New - refund.Old, 6);
    }

    [Fact]
    public void Qpu_Shor_and_the_link_refuse_out_of_order_and_work_in_order()
    {
        var sim = Game("shor.v1", "tangle.v1", "decoher.v1");
        var s = sim.State;
        // 20 qubits is refused as a size, before any connection is needed.
        Refused(sim, "error.qpu.size", new RentQpuCommand(20));
        Do(sim, new ConnectCommand(Proving));
        Refused(sim, "error.tool.no_key", Tool("shor.v1"));
        Refused(sim, "error.link.none", Tool("tangle.v1"));
        Refused(sim, "error.link.not_joined", Tool("decoher.v1"));
        Do(sim, new DisconnectCommand());

        Do(sim, new ConnectCommand(Gateway, Vault));
        Refused(sim, "error.link.no_node", Tool("tangle.v1"));
        // Holding the gateway's credential, without logging in, clears the node check, so tangle
        // moves on to the missing QPU.
        s.Player.Credentials.Add(new Credential { HostId = Gateway, Account = "netops", Password = "meridian1" });
        Refused(sim, "error.qpu.none", Tool("tangle.v1"));
        Do(sim, new RentQpuCommand(16));
        // A second rental of the same size is refused while one is held.
        Refused(sim, "error.qpu.already", new RentQpuCommand(16));
        var tangle = Do(sim, Tool("tangle.v1")).OfType<ToolStarted>().Single().RunId;
        Until<LinkJoined>(sim);
        // Shor is refused while tangle holds the QPU.
        Refused(sim, "error.qpu.held", Tool("shor.v1"));
        // Renting 32 while holding 16 is accepted, at a price of 16 × QpuCreditsPerQubit, the same
        // as the 16 added qubits.
        Assert.Equal(16 * sim.Catalog.Balance.QpuCreditsPerQubit, Do(sim, new RentQpuCommand(32)).OfType<QpuRented>().Single().Price);
        Do(sim, Tool("shor.v1"));
        Until<KeyBroken>(sim);
        Refused(sim, "error.tool.key_known", Tool("shor.v1"));
        // Breaking the key stores the treasury credential, which the login then uses.
        Do(sim, new LoginCommand("treasury", s.Player.FindCredential(Vault, "treasury")!.Password));
        Assert.Single(Do(sim, new StopToolCommand(tangle)).OfType<LinkLeft>());
        // Leaving the link restores the QKD refusal.
        Refused(sim, "error.host.qkd", new LoginCommand("treasury", "x"));

        Do(sim, Tool("tangle.v1"));
        // A second link run is given up to 200 seconds; the exposure comes together with a trace
        // start.
        Assert.Single(Until<LinkExposed>(sim, 200).OfType<TraceStarted>());
        Do(sim, Tool("decoher.v1"));
        var severed = Until<LinkSevered>(sim);
        Assert.Equal(CloseReason.Severed, severed.OfType<ConnectionClosed>().Single().Reason);
        Assert.Contains(severed.OfType<HeatChanged>(), h => h.ReasonKey == "heat.reason.link_severed");
        // After decoher severs the link the connection closes with Severed, heat is raised, and
        // the route is refused from then on.
        Refused(sim, "error.host.severed", new ConnectCommand(Gateway, Vault));
    }
}
