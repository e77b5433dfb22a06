/*
 * Builds a Simulation over a bare catalog carrying only a test story, optional tools and two
 * tickets, then drives it through EndPhase, WorkTicket and ReviewStory commands to check story
 * beats. It covers how triggers match, that each beat fires once, that a condition-only beat fires
 * in the same command a flag becomes true, each condition holding back its beat until met, and
 * each effect's events and handling of duplicates and unknown ids.
 */
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Story;
using Ralnoza.Core.Time;
using Ralnoza.Core.World;

namespace Ralnoza.Tests.Core;

/// <summary>The story's rules (job 37): triggers, conditions and effects, through Simulation with a story of the test's own.</summary>
public class StoryTests
{
    /// <summary>
    /// Tickets t and u exist so WorkTicketCommand has something to resolve.
    /// </summary>
    private static Simulation Game(StoryDef story, params ToolDef[] tools) => Simulation.NewGame(new NewGameOptions(7, "Alex Kim", "nullroute"),
        new Catalog(tools, [], story: story, tickets: [new TicketDef { Id = "t" }, new TicketDef { Id = "u" }]));

    /// <summary>
    /// A beat with no effects sets a flag named after its own id, so firing can be seen in the
    /// flags.
    /// </summary>
    private static StoryBeat Beat(string id, StoryTrigger? on = null, StoryCondition? when = null, params StoryEffect[] then) =>
        new() { Id = id, On = on!, When = when ?? new(), Then = then.Length > 0 ? then : [new() { Type = StoryEffectType.SetFlag, Id = id }] };

    private static StoryTrigger On(StoryEventKind kind, string? subject = null, string? detail = null) => new() { Event = kind, Subject = subject, Detail = detail };

    [Fact]
    public void Beats_fire_once_on_their_event_subject_and_detail_and_cascade_on_conditions_in_the_same_command()
    {
        var sim = Game(new StoryDef
        {
            Beats =
            [
                Beat("day", On(StoryEventKind.PhaseStarted, "d*")),
                Beat("evening", On(StoryEventKind.PhaseStarted, "Evening")),
                Beat("after-day", when: new() { Flags = ["day"] }),
                Beat("rushed", On(StoryEventKind.TicketResolved, "t", "rush")),
                Beat("careful", On(StoryEventKind.TicketResolved, "*", "Careful")),
                Beat("fired", On(StoryEventKind.Fired)),
            ],
        });
        var day = sim.Execute(new EndPhaseCommand());
        // after-day has no trigger and fires right after day, because day's flag meets its
        // condition within the same command.
        Assert.Equal(["day", "after-day"], day.Events.OfType<StoryBeatFired>().Select(b => b.BeatId));

        sim.Execute(new WorkTicketCommand("t", Approach.Rush, null));
        // Suspicion is set so that delegating ticket u gets the player fired, which fires the
        // Fired beat.
        sim.State.Player.Suspicion = 84;
        sim.Execute(new WorkTicketCommand("u", Approach.Delegate, null));
        Assert.False(sim.State.DayJob.Employed);
        for (int i = 0; i < 3; i++) sim.Execute(new EndPhaseCommand());

        // evening fires on the first of the three phase ends, day does not fire again on day 3,
        // and careful never fires because no ticket was worked carefully.
        Assert.Equal(["day", "after-day", "rushed", "fired", "evening"], sim.State.Story.FiredBeats);
        Assert.Equal((3, Phase.Day), (sim.State.Clock.Day, sim.State.Clock.Phase));
    }

    [Fact]
    public void Every_condition_holds_back_its_beat_until_the_game_meets_it()
    {
        var tool = new ToolDef { Id = "tool.y", Kind = ToolKind.Scanner, Family = "y", Price = 500 };
        // Each case pairs a condition with the one change that meets it; the setup below makes
        // every condition false at first.
        var cases = new (StoryCondition When, Action<GameState> Meet)[]
        {
            (new() { Flags = ["f"] }, s => s.Story.Flags["f"] = 1),
            (new() { NotFlags = ["g"] }, s => s.Story.Flags.Remove("g")),
            (new() { MissionsActive = ["m"] }, s => s.Story.Missions["m"] = MissionStatus.Active),
            (new() { MissionsDone = ["m2"] }, s => s.Story.Missions["m2"] = MissionStatus.Completed),
            (new() { ContractsCompleted = ["c"] }, s => s.Contracts.Single(c => c.Id == "c").State = ContractState.Completed),
            (new() { ContractsLost = ["c2"] }, s => s.Contracts.Single(c => c.Id == "c2").State = ContractState.Failed),
            (new() { MinDay = 3 }, s => s.Clock.Day = 3),
            (new() { MinStanding = 2 }, s => s.Player.Standing = 2),
            (new() { MinDirtyCredits = 100 }, s => s.Player.DirtyCredits = 100),
            (new() { Phase = Phase.Day }, s => s.Clock.Phase = Phase.Day),
            (new() { RigHasFile = new() { OriginHostId = "h", Name = "A.txt" } }, s => s.Rig.Files.Add(new() { Name = "a.txt", OriginHostId = "h" })),
            (new() { RigLacksFile = new() { OriginHostId = "h", Name = "b.txt" } }, s => s.Rig.Files.RemoveAll(f => f.Name == "b.txt")),
            (new() { Since = new() { Flag = "s", Days = 2 } }, s => s.Clock.Day = 4),
            (new() { Employed = false }, s => s.DayJob.Employed = false),
            (new() { MinAccessLevel = 2 }, s => s.DayJob.AccessLevel = 2),
            (new() { OwnsSoftware = "tool.x*" }, s => s.Rig.Software.Add("tool.x.v2")),
            (new() { CanBuy = "tool.y" }, s => s.Player.CleanCredits = 500),
            (new() { MinTrust = new() { Faction = Faction.Tessera, Amount = 10 } }, s => s.Story.Trust[Faction.Tessera] = 10),
            (new() { MinRapport = new() { Coworker = "cw", Amount = 10 } }, s => s.DayJob.Rapport["cw"] = 10),
            (new() { MinFatigue = 50 }, s => s.Player.Fatigue = 50),
            (new() { ScannedHosts = ["h"] }, s => s.Player.ScannedHosts.Add("h")),
            (new() { BrokenKeys = ["h"] }, s => s.Player.BrokenKeys.Add("h")),
        };
        var sim = Game(new StoryDef { Beats = [.. cases.Select((c, i) => Beat($"b{i}", when: c.When))] }, tool);
        var s = sim.State;
        s.Story.Flags["g"] = 1;
        s.Clock.Day = 2;
        s.Story.Flags["s"] = 2;
        s.Story.Missions["m2"] = MissionStatus.Active;
        s.Contracts.AddRange([new Contract { Id = "c", State = ContractState.Accepted }, new Contract { Id = "c2", State = ContractState.Accepted }]);
        s.Rig.Files.Add(new() { Name = "b.txt", OriginHostId = "h" });

        sim.Execute(new ReviewStoryCommand());
        Assert.Empty(s.Story.FiredBeats);
        foreach (var (when, meet) in cases)
        {
            int before = s.Story.FiredBeats.Count;
            meet(s);
            sim.Execute(new ReviewStoryCommand());
            // Each change fires exactly one more beat, so no condition is met by another case's
            // change and no beat fires twice.
            Assert.Equal(before + 1, s.Story.FiredBeats.Count);
        }
    }

    [Fact]
    public void Every_effect_changes_the_game_once_and_skips_what_it_cannot_find()
    {
        // Every effect gets the same Key, Box and Sender, which the mail and sidekick effects use.
        StoryEffect E(StoryEffectType type, string id = "", int amount = 0, Faction? faction = null) =>
            new() { Type = type, Id = id, Amount = amount, Faction = faction, Key = "k", Box = MailBox.Work, Sender = "Dana" };
        var sim = Game(new StoryDef
        {
            Contracts = [new Contract { Id = "offer" }],
            Beats =
            [
                Beat("all", null, null, E(StoryEffectType.SetFlag, "x"), E(StoryEffectType.SetFlag, "x"), E(StoryEffectType.ClearFlag, "y"), E(StoryEffectType.Mail),
                    E(StoryEffectType.Alignment, amount: 150), E(StoryEffectType.Trust, amount: 150, faction: Faction.Concordat), E(StoryEffectType.Trust, amount: 5),
                    E(StoryEffectType.OfferContract, "offer"), E(StoryEffectType.OfferContract, "offer"), E(StoryEffectType.OfferContract, "missing"),
                    E(StoryEffectType.QueueTicket, "t"), E(StoryEffectType.QueueTicket, "t"), E(StoryEffectType.QueueChat, "chat"),
                    E(StoryEffectType.RevealHost, "h"), E(StoryEffectType.RevealHost, "nowhere"), E(StoryEffectType.StartMission, "m"),
                    E(StoryEffectType.CompleteMission, "m"), E(StoryEffectType.CompleteMission, "m"), E(StoryEffectType.SidekickSay),
                    E(StoryEffectType.Rapport, "cw", 5), E(StoryEffectType.Heat, amount: 10)),
                Beat("withdraw", On(StoryEventKind.PhaseStarted), null, E(StoryEffectType.WithdrawContract, "open"), E(StoryEffectType.WithdrawContract, "taken")),
            ],
        });
        var s = sim.State;
        s.Story.Flags["y"] = 1;
        s.World.Hosts["h"] = new Host { Id = "h" };
        s.Contracts.AddRange([new Contract { Id = "open", State = ContractState.Offered }, new Contract { Id = "taken", State = ContractState.Accepted }]);

        var events = sim.Execute(new ReviewStoryCommand()).Events;
        // x is set once though asked twice, y is cleared, and no flag named all appears because
        // the beat's effects are given.
        Assert.Equal(["x"], s.Story.Flags.Keys);
        // Duplicates, the missing contract, the unknown host, the Trust without a faction,
        // ClearFlag, Alignment and the queue effects add no events; Trust 150 clamps to 100, heat
        // uses the detective reason, and ContractsOffered comes last.
        Assert.Equal([new StoryBeatFired("all"), new StoryFlagSet("x"), new MailReceived(s.Mail.Single().Id), new TrustChanged(Faction.Concordat, 0, 100),
            new MissionStarted("m"), new MissionCompleted("m"), new SidekickSpoke("k"), new RapportChanged("cw", 0, 5), new HeatChanged(0, 10, "heat.reason.detective"),
            new ContractsOffered(1)], events);
        Assert.Equal((MailBox.Work, "Dana", "k.subject"), (s.Mail[0].Box, s.Mail[0].Sender, s.Mail[0].SubjectKey));
        Assert.Equal((100, ContractState.Offered), (s.Player.Alignment, s.Contracts.Single(c => c.Id == "offer").State));
        // The second QueueTicket is dropped, and only h is added to known hosts.
        Assert.Equal(["t", "chat", "h"], [.. s.DayJob.QueuedTickets, .. s.DayJob.QueuedChats, .. s.Player.KnownHosts]);
        Assert.Equal(MissionStatus.Completed, s.Story.Missions["m"]);

        Assert.Contains(new ContractExpired("open"), sim.Execute(new EndPhaseCommand()).Events);
        // The PhaseStarted beat withdraws the offered contract, raising ContractExpired, while the
        // accepted one stays.
        Assert.Equal(["offer", "taken"], s.Contracts.Select(c => c.Id).Order());
    }
}
