/*
 * Runs story beats after a command has settled. React scans the event list from firstNewEvent for
 * each unfired beat's trigger, checks the beat's condition against state and catalog, then marks
 * it fired and runs its effects through Apply. Effects change GameState and emit through ctx.Emit,
 * and each later pass scans only the events that came after the previous pass's window. Holds and
 * Apply are public, and the shared state they all use is ctx.State.Story: fired beats, flags keyed
 * to the day they were set, missions and faction trust.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Story;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// The part of the game where the world has opinions: beats fired by what you did,
/// factions that remember, mail that arrives, contracts that turn up.
///
/// React runs once per settled command and reads the events that command left
/// behind as evidence. A beat happens at most once. Its effects can answer: they
/// emit their own events, and the cascade is walked again over those. The walk ends
/// once a pass fires nothing, since a beat already fired is skipped.
/// </summary>
internal static class StorySystem
{
    /// <summary>
    /// Bounds both faction trust and player alignment to -100..100; for example, trust 95 plus an
    /// effect of 10 clamps to 100.
    /// </summary>
    private const int TrustLimit = 100;

    public static void React(SimContext ctx, int firstNewEvent)
    {
        var beats = ctx.Catalog.Story.Beats;
        // With no beats, or once the game has an outcome, nothing is evaluated and no
        // ContractsOffered is emitted.
        if (beats.Count == 0 || ctx.State.Outcome != GameOutcome.None) return;

        StoryState story = ctx.State.Story;
        IReadOnlyList<IGameEvent> events = ctx.Events;
        // Starting at firstNewEvent keeps events from earlier commands out of every trigger check.
        int seen = firstNewEvent;
        // The count is taken before any beat fires, so the difference after the loop is the net
        // change from the whole cascade. WithdrawContract removals lower it, and only a positive
        // result is reported.
        int offered = ctx.State.Contracts.Count;

        while (true)
        {
            // The end is fixed before the pass, so events emitted by this pass's effects are not
            // scanned now. Setting seen = end afterwards makes them the next pass's window.
            int end = events.Count;
            bool react = false;
            foreach (StoryBeat beat in beats)
            {
                if (story.FiredBeats.Contains(beat.Id)) continue;

                StoryTrigger? trigger = beat.On;
                // A beat with no trigger fires on its condition alone, in any pass. A triggered
                // beat whose condition fails now is not retried for that event, because the window
                // moves past it.
                if (trigger is not null && !Happened(trigger, events, seen, end)) continue;
                if (!Holds(beat.When, ctx.State, ctx.Catalog)) continue;

                // Recording the id before running effects stops the beat firing again in this
                // cascade. Each pass that fires shrinks the unfired set, which is what ends the
                // loop.
                story.FiredBeats.Add(beat.Id);
                ctx.Emit(new StoryBeatFired(beat.Id));
                foreach (var effect in beat.Then) Apply(ctx, effect);
                react = true;
            }

            seen = end;
            // Example: beat A fires on ContractCompleted and sets a flag. In pass two, untriggered
            // beat B, which needs that flag, fires. Pass three fires nothing and the loop stops.
            if (!react) break;
        }

        int arrived = ctx.State.Contracts.Count - offered;
        if (arrived > 0) ctx.Emit(new ContractsOffered(arrived));
    }

    /// <summary>True when the events this command left behind carry the trigger.</summary>
    private static bool Happened(StoryTrigger trigger, IReadOnlyList<IGameEvent> events, int from, int to)
    {
        // The window is half-open, from inclusive and to exclusive.
        for (int i = from; i < to; i++)
        {
            // Event types that Seen does not map give null, and these can never satisfy a trigger.
            var seen = Seen(events[i]);
            if (seen is not null
                && seen.Value.Kind == trigger.Event
                && Like(trigger.Subject, seen.Value.Subject)
                && Like(trigger.Detail, seen.Value.Detail))
                return true;
        }
        return false;
    }

    /// <summary>
    /// What an event says has happened, in the open: a kind, and where it came from
    /// and which way it went. Mail is absent — a beat hangs on an address, and that
    /// can be minted while the game runs, so no fixed list could hold it.
    /// </summary>
    private static (StoryEventKind Kind, string? Subject, string? Detail)? Seen(IGameEvent e) => e switch
    {
        ContractAccepted a => (StoryEventKind.ContractAccepted, a.ContractId, null),
        ContractCompleted a => (StoryEventKind.ContractCompleted, a.ContractId, null),
        ContractFailed a => (StoryEventKind.ContractFailed, a.ContractId, null),
        FileCopied a => (StoryEventKind.FileCopied, a.HostId, a.FileName),
        FileDeleted a => (StoryEventKind.FileDeleted, a.HostId, a.FileName),
        SoftwareBought a => (StoryEventKind.SoftwareBought, a.ToolId, null),
        TicketResolved a => (StoryEventKind.TicketResolved, a.TicketId, a.Approach.ToString()),
        ChatAnswered a => (StoryEventKind.ChatAnswered, a.ChatId, a.Option.ToString(CultureInfo.InvariantCulture)),
        PhaseChanged a => (StoryEventKind.PhaseStarted, a.Phase.ToString(), null),
        LaunderingStarted => (StoryEventKind.LaunderingStarted, null, null),
        PartOrdered a => (StoryEventKind.PartOrdered, a.PartId, null),
        PartInstalled a => (StoryEventKind.PartInstalled, a.PartId, null),
        TraceStarted => (StoryEventKind.TraceStarted, null, null),
        TraceCompleted => (StoryEventKind.TraceCompleted, null, null),
        Promoted => (StoryEventKind.Promoted, null, null),
        Fired => (StoryEventKind.Fired, null, null),
        _ => null,
    };

    /// <summary>An id, exactly, or a stem with a star.</summary>
    private static bool Like(string? pattern, string? value)
    {
        // An absent pattern matches anything, even a null value; a present pattern needs a value.
        if (pattern is null) return true;
        if (value is null) return false;
        // A trailing star matches by prefix, ignoring case: "srv*" matches "SRV-7". A lone "*"
        // matches any non-null value because its stem is empty.
        return pattern.EndsWith('*')
            ? value.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A condition in the game as it stands; the shop asks with the catalog.</summary>
    public static bool Holds(StoryCondition c, GameState s, Catalog catalog)
        => HoldsInState(c, s) && (c.CanBuy is not { } id
           || (catalog.Tools.TryGetValue(id, out ToolDef? tool) && EconomySystem.CanBuy(s, tool)));

    /// <summary>
    /// Each list must pass for every entry and each set optional must pass. Empty lists and unset
    /// fields impose nothing, so an empty condition holds.
    /// </summary>
    private static bool HoldsInState(StoryCondition c, GameState s)
    {
        StoryState story = s.Story;
        if (!c.Flags.All(story.Has) || c.NotFlags.Any(story.Has)) return false;

        if (!c.MissionsActive.All(id => story.Missions.TryGetValue(id, out var status)
                                        && status == MissionStatus.Active)) return false;
        if (!c.MissionsDone.All(id => story.Missions.TryGetValue(id, out var status)
                                      && status == MissionStatus.Completed)) return false;

        if (!c.ContractsCompleted.All(id => s.Contracts.Any(
                k => k.Id == id && k.State == ContractState.Completed))) return false;
        // Holds when the contract is absent from the list or failed; only the first entry with
        // that id is checked.
        if (!c.ContractsLost.All(id => s.Contracts.FirstOrDefault(k => k.Id == id) is null or { State: ContractState.Failed })) return false;

        if (c.MinDay is { } day && s.Clock.Day < day) return false;
        if (c.MinStanding is { } standing && s.Player.Standing < standing) return false;
        if (c.MinDirtyCredits is { } dirty && s.Player.DirtyCredits < dirty) return false;
        if (c.Phase is { } phase && s.Clock.Phase != phase) return false;

        if (c.RigHasFile is { } has && !OnRig(s, has)) return false;
        if (c.RigLacksFile is { } lacks && OnRig(s, lacks)) return false;

        // The flag must exist, and at least Days must have passed since the day it was set. A flag
        // set on day 3 with Days 2 holds from day 5.
        if (c.Since is { } since
            && (!story.Flags.TryGetValue(since.Flag, out int setOn) || s.Clock.Day - setOn < since.Days))
            return false;

        if (c.Employed is { } employed && s.DayJob.Employed != employed) return false;
        if (c.MinAccessLevel is { } level && s.DayJob.AccessLevel < level) return false;
        // Uses Like, so a starred stem matches any owned software id with that prefix.
        if (c.OwnsSoftware is { } owns && !s.Rig.Software.Any(id => Like(owns, id))) return false;

        if (c.MinTrust is { } trust && story.TrustOf(trust.Faction) < trust.Amount) return false;
        // A coworker with no rapport entry counts as 0.
        if (c.MinRapport is { } rapport
            && s.DayJob.Rapport.GetValueOrDefault(rapport.Coworker) < rapport.Amount) return false;

        if (c.MinFatigue is { } fatigue && s.Player.Fatigue < fatigue) return false;

        if (!c.ScannedHosts.All(s.Player.ScannedHosts.Contains)) return false;
        if (!c.BrokenKeys.All(s.Player.BrokenKeys.Contains)) return false;

        return true;
    }

    /// <summary>
    /// The origin host id must match exactly, while the file name is compared ignoring case.
    /// </summary>
    private static bool OnRig(GameState s, FileRef file) => s.Rig.Files.Any(f =>
        f.OriginHostId == file.OriginHostId
        && string.Equals(f.Name, file.Name, StringComparison.OrdinalIgnoreCase));

    public static void Apply(SimContext ctx, StoryEffect effect)
    {
        GameState s = ctx.State;
        StoryState story = s.Story;
        // A missing Id becomes the empty string, which id-keyed effects then use as their key.
        string id = effect.Id ?? "";

        switch (effect.Type)
        {
            case StoryEffectType.SetFlag:
                // TryAdd keeps the first day a flag was set, so setting it again neither moves the
                // Since clock nor emits again.
                if (story.Flags.TryAdd(id, s.Clock.Day))
                    ctx.Emit(new StoryFlagSet(id));
                break;

            case StoryEffectType.ClearFlag:
                // After a clear, a later SetFlag records the new day.
                story.Flags.Remove(id);
                break;

            case StoryEffectType.Mail:
                // The subject and body keys are built from Key: "intro" gives "intro.subject" and
                // "intro.body". The player's handle and civilian name are passed as text
                // arguments.
                MailSystem.Send(ctx, effect.Box, effect.Sender ?? "", effect.Key + ".subject", effect.Key + ".body",
                    ("handle", s.Player.Handle), ("name", s.Player.CivilianName));
                break;

            case StoryEffectType.Alignment:
                s.Player.Alignment = Math.Clamp(s.Player.Alignment + effect.Amount, -TrustLimit, TrustLimit);
                break;

            case StoryEffectType.Trust:
                if (effect.Faction is not { } faction) break;
                int was = story.TrustOf(faction);
                int now = Math.Clamp(was + effect.Amount, -TrustLimit, TrustLimit);
                story.Trust[faction] = now;
                // Trust is written even when unchanged, but TrustChanged is emitted only when the
                // clamped value moves. At 100, a positive amount emits nothing.
                if (now != was) ctx.Emit(new TrustChanged(faction, was, now));
                break;

            case StoryEffectType.OfferContract:
                // Nothing is offered while any contract with this id is in the list, whatever its
                // state.
                if (s.Contracts.Any(c => c.Id == id)) break;
                Contract? offer = ctx.Catalog.Story.Contracts.FirstOrDefault(c => c.Id == id);
                if (offer is null) break;
                // The catalog entry is never added itself; its Clone is what gets the state and
                // text args and goes into the list.
                Contract drafted = offer.Clone();
                drafted.State = ContractState.Offered;
                // Only for AlterRecord contracts whose record is found on an existing target host.
                // TryAdd keeps any person or value argument already present.
                if (drafted.Type == ContractType.AlterRecord
                    && drafted.RecordId is { } recordId && s.World.Hosts.TryGetValue(drafted.TargetHostId, out var host)
                    && host.FindRecord(recordId) is { } wanted)
                {
                    drafted.TextArgs.TryAdd("person", wanted.Subject);
                    drafted.TextArgs.TryAdd("value", "@record.value." + drafted.RequiredValue);
                }
                s.Contracts.Add(drafted);
                break;

            case StoryEffectType.QueueTicket:
                // Keeps the ticket queue free of duplicates.
                if (!s.DayJob.QueuedTickets.Contains(id)) s.DayJob.QueuedTickets.Add(id);
                break;

            case StoryEffectType.RevealHost:
                // Only hosts that exist in the world are revealed.
                if (s.World.Hosts.ContainsKey(id)) s.Player.KnownHosts.Add(id);
                break;

            case StoryEffectType.StartMission:
                // A mission already present in any status is left alone, so a completed mission is
                // not restarted.
                if (story.Missions.TryAdd(id, MissionStatus.Active))
                    ctx.Emit(new MissionStarted(id));
                break;

            case StoryEffectType.CompleteMission:
                // Only a repeat completion is silent. A mission never started is still marked
                // completed and announced.
                if (story.Missions.TryGetValue(id, out var open) && open == MissionStatus.Completed) break;
                story.Missions[id] = MissionStatus.Completed;
                ctx.Emit(new MissionCompleted(id));
                break;

            case StoryEffectType.SidekickSay:
                // Speech uses Key, not Id; without a Key nothing is said.
                if (effect.Key is not { } message) break;
                ctx.Emit(new SidekickSpoke(message));
                break;

            case StoryEffectType.QueueChat:
                if (!s.DayJob.QueuedChats.Contains(id)) s.DayJob.QueuedChats.Add(id);
                break;

            case StoryEffectType.Rapport:
                DayJobSystem.ChangeRapport(ctx, id, effect.Amount);
                break;

            case StoryEffectType.Heat:
                // Heat from story effects always carries the detective reason.
                HeatSystem.Add(ctx, effect.Amount, "heat.reason.detective");
                break;

            case StoryEffectType.WithdrawContract:
                // Only Offered contracts can be withdrawn; accepted or finished ones stay.
                Contract? word = s.Contracts.FirstOrDefault(c => c.Id == id && c.State == ContractState.Offered);
                if (word is not null)
                {
                    s.Contracts.Remove(word);
                    ctx.Emit(new ContractExpired(word.Id));
                }
                break;
        }
    }
}
