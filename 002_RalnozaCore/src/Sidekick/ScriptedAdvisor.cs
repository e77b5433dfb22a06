using System.Globalization;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Net;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Sidekick;

/// <summary>
/// Looks at the game and says what to do next. Knows the rules, never invents
/// numbers: readouts and commands are the game's own.
/// </summary>
public static class ScriptedAdvisor
{
    private const double TraceTooClose = 0.70;
    private const double HoldMargin = 1.5;

    public static Advice Advise(GameState state, Catalog catalog, IReadOnlyList<string> plannedRoute)
    {
        // The trace outranks everything.
        var trace = TraceSystem.Progress(state, catalog);
        // At or above 70% of a running trace, nothing below this block is considered; every other
        // piece of advice waits until the trace stops or the player disconnects.
        if (trace.Active && trace.Fraction >= TraceTooClose)
        {
            var crack = state.RunningTools.FirstOrDefault(t => t.State == ToolRunState.Working
                && catalog.Tools[t.ToolId].Kind is ToolKind.DictionaryCracker or ToolKind.BruteCracker or ToolKind.QuantumCracker);
            // Hold only when the running crack finishes at least HoldMargin seconds before the
            // trace completes; with 3 s of cracking left and 5 s of trace, 3 + 1.5 < 5 so the
            // advice is to wait, while 4 s left gives 5.5, which is not under 5, so the advice is
            // to disconnect.
            if (crack != null && ToolSystem.SecondsLeft(state, catalog, crack) + HoldMargin < trace.SecondsLeft)
                return Say("advice.hold_crack", []);
            return Say("advice.trace_close", ["dc"]);
        }

        // Contracts: accepted ones first, then by standing and payout.
        var listed = state.Contracts
            .Where(c => c.State is ContractState.Offered or ContractState.Accepted)
            .OrderBy(c => c.State != ContractState.Accepted).ThenBy(c => c.MinStanding).ThenBy(c => c.Payout).ToList();
        Contract? deliverable = listed.FirstOrDefault(c =>
            c.State == ContractState.Accepted && ContractSystem.Progress(state, c) == ContractProgress.Done);
        if (deliverable != null)
        {
            // Scrubbing the hostile trail on an investigating host comes before delivery, because
            // delivering needs a disconnect and that ends the chance to scrub from this session.
            Advice? hold = CleanTarget(state, catalog, trace);
            if (hold != null) return hold;
            var deliverySteps = new List<string>();
            if (state.Connection != null) deliverySteps.Add("dc");
            deliverySteps.Add($"deliver {listed.IndexOf(deliverable) + 1}");
            return Say("advice.deliver", deliverySteps);
        }

        var encrypted = listed.FirstOrDefault(c => c.State == ContractState.Accepted
            && ContractSystem.Progress(state, c) == ContractProgress.StillEncrypted);
        if (encrypted != null)
        {
            var level = state.Rig.Files
                .FirstOrDefault(f => f.OriginHostId == encrypted.TargetHostId
                    && string.Equals(f.Name, encrypted.FileName, StringComparison.OrdinalIgnoreCase))?.EncryptionLevel ?? 1;
            int best = ToolLibrary.BestOwned(state.Rig, catalog, ToolKind.Decrypter)?.Version ?? 0;
            // A best version of 0 means no decrypter is owned at all; this is a different message
            // from owning one whose version is too low.
            if (best == 0) return Say("advice.need_tool", [], ("tool", "@toolkind.decrypter"), ("level", level));
            if (best < level) return Say("advice.need_decrypter", [], ("level", level));
            // While a decrypter is already running, the same advice is given without a command, so
            // the player does not start a second run.
            if (Running(state, catalog, ToolKind.Decrypter)) return Say("advice.decrypt", [], ("file", encrypted.FileName));
            return Say("advice.decrypt", [$"decrypt {encrypted.FileName}"], ("file", encrypted.FileName));
        }

        var clean = CleanUp(state, catalog);
        if (clean != null) return clean;

        var accepted = listed.Where(c => c.State == ContractState.Accepted).ToList();
        Contract? job = accepted.FirstOrDefault(c => Blocker(state, catalog, c) == null);
        if (job == null)
        {
            Advice? blocker = Obstacle(state, catalog);
            // A blocker is only reported here when Purchase can turn it into an affordable order.
            // Otherwise the advisor moves on to suggest another contract the player can take.
            if (blocker != null && Purchase(state, catalog, blocker) != null) return blocker;

            Contract? next = listed.FirstOrDefault(c =>
                c.State == ContractState.Offered && state.Player.Standing >= c.MinStanding && Blocker(state, catalog, c) == null);
            if (next != null) return Say("advice.accept", [$"accept {listed.IndexOf(next) + 1}"]);
            if (accepted.Count == 0) return Say("advice.idle", []);

            // Every accepted job is blocked: report the first one's blocker, and
            // disconnect when it is the QKD lock of the host you're on.
            Advice ahead = Blocker(state, catalog, accepted[0])!;
            // Staying connected to a QKD-locked host does not help, so disconnecting is added only
            // when that lock is on the host the player is currently on.
            return ahead.Say.Key == "advice.qkd" && state.Connection?.TargetHostId == accepted[0].TargetHostId
                ? new Advice(ahead.Say, ["dc"])
                : ahead;
        }

        var target = state.World.Hosts[job.TargetHostId];

        var conn = state.Connection;
        if (conn == null)
        {
            var route = Route(state, catalog, target);
            return Say("advice.connect", ["connect " + string.Join(" ", route.Select(h => h.Address))],
                ("host", target.Name));
        }
        if (conn.TargetHostId != target.Id) return Say("advice.wrong_host", ["dc"], ("host", target.Name));

        var steps = new List<string>();
        // Tracking starts only while no trace runs and no tracker is already running, so it never
        // queues a second tracker.
        if (!trace.Active && !Running(state, catalog, ToolKind.TraceTracker) && Owns(state, catalog, ToolKind.TraceTracker))
            steps.Add("track");
        if (!state.Player.ScannedHosts.Contains(target.Id))
        {
            if (!Running(state, catalog, ToolKind.Scanner)) steps.Add("scan");
            return Say("advice.scan", steps);
        }

        var quantum = Quantum(state, catalog, target);
        if (quantum != null)
        {
            switch (quantum.Say.Key)
            {
                case "advice.shor":
                    if (!Running(state, catalog, ToolKind.KeyBreaker)) steps.Add("shor");
                    return new Advice(quantum.Say, steps);
                case "advice.entangle":
                    steps.Add("entangle");
                    return new Advice(quantum.Say, steps);
                case "advice.entangling":
                    return new Advice(quantum.Say, steps);
                default:
                    // The remaining quantum advice is qkd, need_tool or need_qubits. Only a QKD
                    // lock makes disconnecting the useful step.
                    return new Advice(quantum.Say, target.QkdLocked ? ["dc"] : []);
            }
        }

        bool needsAdmin = NeedsAdmin(job);
        // Contract types ordered at or after AlterRecord need an admin login; a user login that is
        // already in place still counts as not enough.
        if (conn.LoggedInAs == null || (needsAdmin && !conn.IsAdmin))
        {
            var wanted = target.Accounts.Where(a => !needsAdmin || a.IsAdmin).ToList();
            // A stored credential for any acceptable account is used before any cracking is
            // suggested.
            var have = wanted.FirstOrDefault(a => state.Player.FindCredential(target.Id, a.Name) != null);
            if (have != null)
            {
                steps.Add("login " + have.Name);
                return Say("advice.login", steps, ("account", have.Name));
            }

            if (Cracking(state, catalog)) return Say("advice.wait_crack", steps);

            bool silentSearch = SilentSearch(state, catalog);
            var next = NextCrack(state, target, wanted, silentSearch);
            // A null result means every dictionary attempt has missed and every brute-force target
            // has been abandoned, with no quantum search available to retry them.
            if (next is null) return Say("advice.crack_too_slow", steps, ("host", target.Name));
            var (account, admin) = next.Value;
            // With quantum search available, an admin or fallback account is cracked with grover
            // instead of brute force, even if it was abandoned earlier.
            if (admin && silentSearch)
            {
                steps.Add("crack " + account.Name + " grover");
                return Say("advice.crack_grover", steps, ("account", account.Name));
            }
            steps.Add(admin ? "crack " + account.Name + " brute" : "crack " + account.Name);
            return Say(admin ? "advice.crack_admin" : "advice.crack_user", steps, ("account", account.Name));
        }

        switch (job.Type)
        {
            case ContractType.StealFile:
                if (Bypass(state, catalog, steps, ToolKind.FirewallBypass, target.FirewallLevel, "firewall") is { } fw) return fw;
                if (!Running(state, catalog, ToolKind.FileCopier)) steps.Add("cp " + job.FileName);
                return Say("advice.copy", steps, ("file", job.FileName));
            case ContractType.DeleteFile:
                if (Bypass(state, catalog, steps, ToolKind.ProxyBypass, target.ProxyLevel, "proxy") is { } dp) return dp;
                if (!Running(state, catalog, ToolKind.FileDeleter)) steps.Add("rm " + job.FileName);
                return Say("advice.delete", steps, ("file", job.FileName));
            case ContractType.PlantFile:
                if (Bypass(state, catalog, steps, ToolKind.ProxyBypass, target.ProxyLevel, "proxy") is { } pp) return pp;
                if (!Running(state, catalog, ToolKind.FileUploader)) steps.Add("put " + job.FileName);
                return Say("advice.upload", steps, ("file", job.FileName));
            case ContractType.AlterRecord:
                if (Bypass(state, catalog, steps, ToolKind.ProxyBypass, target.ProxyLevel, "proxy") is { } rp) return rp;
                int index = target.Records.FindIndex(r => r.Id == job.RecordId);
                // The command uses the 1-based position of the record on the host, not its id.
                // When the record is missing, only the advice is returned, with no command.
                if (index >= 0) steps.Add($"setrec {index + 1} {job.RequiredValue}");
                return Say("advice.alter", steps);
        }

        return Say("advice.idle", steps);
    }

    /// <summary>The first accepted job the advisor can do nothing about, and why.</summary>
    public static Advice? Obstacle(GameState state, Catalog catalog) => state.Contracts
        .Where(c => c.State == ContractState.Accepted)
        .OrderBy(c => c.MinStanding).ThenBy(c => c.Payout)
        .Select(c => Blocker(state, catalog, c))
        .FirstOrDefault(b => b != null);

    /// <summary>The order this advice is waiting on, or null when it isn't one.</summary>
    public static ICommand? Purchase(GameState state, Catalog catalog, Advice advice)
    {
        var args = advice.Say.Args;
        if (advice.Say.Key == "advice.need_qubits" && int.TryParse(args.GetValueOrDefault("qubits"), out int needed))
        {
            // This picks the smallest QPU size at or above the need, assuming Balance.QpuSizes is
            // in ascending order. The cost is the price difference from the qubits already rented,
            // so an upgrade is charged only the extra.
            int rentable = Balance.QpuSizes.FirstOrDefault(q => q >= needed);
            long cost = rentable > 0 ? GameQueries.QpuPrice(catalog, rentable) - GameQueries.QpuPrice(catalog, GameQueries.RentedQubits(state)) : 0;
            // Renting is offered only at night and only when clean credits cover that difference;
            // otherwise no order is made.
            return rentable > 0 && state.Clock.Phase == Phase.Night && state.Player.CleanCredits >= cost
                ? new RentQpuCommand(rentable) : null;
        }

        string? layer = advice.Say.Key switch
        {
            "advice.need_bypass" => args.GetValueOrDefault("layer"),
            "advice.need_tool" => args.GetValueOrDefault("tool"),
            "advice.need_decrypter" => "@toolkind.decrypter",
            _ => null,
        };
        // Only arguments written as "@toolkind.<name>" can be turned into a tool purchase; the
        // suffix is parsed case-insensitively into a ToolKind.
        if (layer == null || !layer.StartsWith("@toolkind.", StringComparison.Ordinal)
            || !Enum.TryParse(layer["@toolkind.".Length..], ignoreCase: true, out ToolKind kind))
            return null;
        // The cheapest tool the player can buy that meets the level is chosen, with ties broken by
        // ordinal id, so the same state always gives the same order.
        int level = int.TryParse(args.GetValueOrDefault("level"), out int wanted) ? wanted : 1;
        var tool = catalog.Tools.Values
            .Where(t => t.Kind == kind && t.Version >= level && EconomySystem.CanBuy(state, t))
            .OrderBy(t => t.Price).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
        return tool == null ? null : new BuySoftwareCommand(tool.Id);
    }

    private static bool NeedsAdmin(Contract job)
        => job.Type is >= ContractType.AlterRecord;

    /// <summary>What stops this contract right now, in the game's own words; null if nothing does.</summary>
    private static Advice? Blocker(GameState state, Catalog catalog, Contract job)
    {
        // An unknown or unscanned target is treated as not blocked, so it stays available to
        // advise on.
        if (!state.World.Hosts.TryGetValue(job.TargetHostId, out var target)) return null;
        if (!state.Player.ScannedHosts.Contains(target.Id))
            return null;

        var quantum = Quantum(state, catalog, target);
        if (quantum != null)
        {
            // Shor, entangle and entangling are steps the player can act on now, so they are not
            // treated as blockers.
            return quantum.Say.Key is "advice.shor" or "advice.entangle" or "advice.entangling"
                ? null : quantum;
        }

        var (kind, level) = job.Type switch
        {
            ContractType.StealFile => (ToolKind.FirewallBypass, target.FirewallLevel),
            ContractType.DeleteFile or ContractType.PlantFile or ContractType.AlterRecord
                => (ToolKind.ProxyBypass, target.ProxyLevel),
            _ => (ToolKind.ProxyBypass, 0),
        };
        // A level of 0 means the host has no such defence, so no bypass tool is needed.
        if (level > 0 && (ToolLibrary.BestOwned(state.Rig, catalog, kind)?.Version ?? 0) < level)
            return Say("advice.need_bypass", [], ("layer", "@toolkind." + kind.ToString().ToLowerInvariant()), ("level", level));

        bool needsAdmin = NeedsAdmin(job);
        var wanted = target.Accounts.Where(a => !needsAdmin || a.IsAdmin).ToList();
        if (wanted.Any(a => state.Player.FindCredential(target.Id, a.Name) != null)) return null;
        return NextCrack(state, target, wanted, SilentSearch(state, catalog)) is null
            ? Say("advice.crack_too_slow", [], ("host", target.Name)) : null;
    }

    /// <summary>The rig owns the quantum cracker and has qubits to run it on.</summary>
    private static bool SilentSearch(GameState state, Catalog catalog)
        => Owns(state, catalog, ToolKind.QuantumCracker) && GameQueries.Qubits(state, catalog) > 0;

    /// <summary>What a QKD-locked or key-protected target still needs; null when neither stands in the way.</summary>
    private static Advice? Quantum(GameState state, Catalog catalog, Host target)
    {
        if (target.QkdLocked)
        {
            // A QKD lock matters only while the link is shut; otherwise the host is treated as
            // unprotected.
            if (!GameQueries.LinkShut(state, catalog, target)) return null;
            if (state.Connection?.TargetHostId != target.Id) return Say("advice.qkd", [], ("host", target.Name));
            if (GameQueries.LinkJoining(state, catalog)) return Say("advice.entangling", []);
            bool ready = Owns(state, catalog, ToolKind.Entangler)
                && GameQueries.HoldsNodeOnRoute(state, target)
                && GameQueries.FreeQubits(state, catalog) >= catalog.Balance.EntangleQubits;
            return Say(ready ? "advice.entangle" : "advice.qkd", [], ("host", target.Name));
        }
        if (!GameQueries.KeyStands(state, target)) return null;
        if (!Owns(state, catalog, ToolKind.KeyBreaker)) return Say("advice.need_tool", [], ("tool", "@toolkind.keybreaker"));
        if (GameQueries.Qubits(state, catalog) < target.KeyQubits)
            return Say("advice.need_qubits", [], ("qubits", target.KeyQubits));
        return Say("advice.shor", [], ("host", target.Name));
    }

    private static (Account Account, bool Admin)? NextCrack(
        GameState state, Host target, IReadOnlyList<Account> wanted, bool silentSearch)
    {
        string Key(Account a) => Player.AccountKey(target.Id, a.Name);

        var user = wanted.FirstOrDefault(a => !a.IsAdmin && !state.Player.DictionaryMisses.Contains(Key(a)));
        if (user != null) return (user, false);

        // OrderBy(IsAdmin) puts non-admin accounts first. A user account that missed in the
        // dictionary can still fall through to brute force and is returned flagged as an
        // admin-style crack.
        var admin = wanted.Where(a => silentSearch || !state.Player.AbandonedCracks.Contains(Key(a)))
            .OrderBy(a => a.IsAdmin).FirstOrDefault();
        return admin != null ? (admin, true) : ((Account, bool)?)null;
    }

    private static Advice? CleanUp(GameState state, Catalog catalog)
    {
        var log = ToolLibrary.BestOwned(state.Rig, catalog, ToolKind.LogDeleter);
        if (log == null) return null;
        // A version 2 or higher log deleter also handles access lines marked as gaps; lower
        // versions skip those lines.
        bool leavesNothing = log.Version >= 2;

        var relays = state.Player.KnownHosts.Select(id => state.World.Hosts.GetValueOrDefault(id))
            .OfType<Host>().Where(h => h.Kind == HostKind.Relay && h.ProxyLevel == 0 && ConnectionSystem.HasAdmin(state, h))
            .OrderBy(h => h.Address, StringComparer.Ordinal);

        foreach (var relay in relays)
        {
            // While connected, only the relay you're on counts.
            if (state.Connection != null && state.Connection.TargetHostId != relay.Id) continue;
            // Cleanup is deferred on a relay that is also the target of an unfinished accepted
            // contract, so that work comes first.
            if (state.Connection != null && state.Contracts.Any(c => c.State == ContractState.Accepted
                && c.TargetHostId == relay.Id && ContractSystem.Progress(state, c) != ContractProgress.Done)) continue;

            // Disputed lines are access entries from other connections with no matching login
            // entry; the current connection's own line is never counted.
            var disputed = relay.Logs.Where(l => l.Kind == LogKind.Connection && (leavesNothing || !l.Gap)
                && l.ConnectionId != state.Connection?.Id
                && !relay.Logs.Any(o => o.ConnectionId == l.ConnectionId && o.Kind == LogKind.Login)).ToList();
            var connection = state.Connection;
            if (connection == null)
            {
                if (disputed.Count == 0) continue;
                return Say("advice.clean_logs", [$"connect {relay.Address}"], ("host", relay.Name));
            }

            if (disputed.Count == 0) return Say("advice.clean_done", ["dc"]);
            if (!connection.IsAdmin)
            {
                // First() assumes an admin credential is stored. The relay filter's HasAdmin check
                // is what allows this.
                var name = relay.Accounts.First(a => a.IsAdmin && state.Player.FindCredential(relay.Id, a.Name) != null);
                return Say("advice.clean_logs", [$"login {name.Name}"], ("host", relay.Name));
            }
            return Running(state, catalog, ToolKind.LogDeleter)
                ? Say("advice.wait_scrub", [])
                : Say("advice.clean_logs", ["scrub " + disputed[0].Id.ToString(CultureInfo.InvariantCulture)], ("host", relay.Name));
        }
        return null;
    }

    /// <summary>
    /// On a host that investigates, scrub the access line of one of your connections
    /// that did something hostile there. Needs an admin login and a log deleter of
    /// version 2 or above; nothing while a trace runs.
    /// </summary>
    private static Advice? CleanTarget(GameState state, Catalog catalog, TraceProgress trace)
    {
        if (state.Connection is not { IsAdmin: true } conn || trace.Active) return null;
        var log = ToolLibrary.BestOwned(state.Rig, catalog, ToolKind.LogDeleter);
        if (log == null || log.Version < 2) return null;
        var target = state.World.Hosts[conn.TargetHostId];
        if (target.Kind == HostKind.Relay || target.NoInvestigation
            || ContractSystem.IsAuthorised(state, target.Id)) return null;

        // Connections counted as yours are tonight's connections to this host, investigations now
        // sitting on it, and the current connection.
        var mine = state.NightConnections.Where(r => r.TargetHostId == target.Id).Select(r => r.ConnectionId)
            .Concat(state.Investigations.Where(i => i.CurrentHostId == target.Id).Select(i => i.ConnectionId))
            .Append(conn.Id).ToHashSet();
        var hostile = target.Logs.FirstOrDefault(l => l.Kind == LogKind.Connection && mine.Contains(l.ConnectionId)
            && target.Logs.Any(o => o.ConnectionId == l.ConnectionId && o.IsHostile));
        if (hostile == null) return null;

        var steps = new List<string>();
        var bypass = Bypass(state, catalog, steps, ToolKind.ProxyBypass, target.ProxyLevel, "proxy");
        // When no bypass tool is good enough, the target cleanup is dropped quietly, so the
        // advisor does not push a purchase ahead of delivery.
        if (bypass != null) return bypass.Say.Key == "advice.need_bypass" ? null : bypass;
        if (Running(state, catalog, ToolKind.LogDeleter)) return Say("advice.wait_scrub", []);
        steps.Add("scrub " + hostile.Id.ToString(CultureInfo.InvariantCulture));
        return Say("advice.clean_target", steps, ("host", target.Name));
    }

    private static Advice? Bypass(GameState state, Catalog catalog, List<string> steps, ToolKind kind, int level, string layer)
    {
        if (level <= 0) return null;
        var running = state.RunningTools.FirstOrDefault(t => catalog.Tools[t.ToolId].Kind == kind);
        // A running bypass counts only once it is Holding at a high enough version; any other
        // running bypass means waiting.
        if (running != null && running.State == ToolRunState.Holding && catalog.Tools[running.ToolId].Version >= level) return null;
        if (running != null) return Say("advice.wait_bypass", steps);
        var best = ToolLibrary.BestOwned(state.Rig, catalog, kind);
        if (best == null || best.Version < level)
            return Say("advice.need_bypass", steps, ("layer", "@toolkind." + kind.ToString().ToLowerInvariant()), ("level", level));
        steps.Add("bypass " + layer);
        return Say("advice.bypass", steps, ("layer", "@toolkind." + kind.ToString().ToLowerInvariant()));
    }

    private static List<Host> Route(GameState state, Catalog catalog, Host target)
    {
        int capacity = RigStats.Compute(state.Rig, catalog).MaxRelays;
        var route = state.Player.KnownHosts.Select(id => state.World.Hosts.GetValueOrDefault(id))
            .OfType<Host>().Where(h => h.Kind == HostKind.Relay && h.Id != target.Id)
            .OrderByDescending(h => ConnectionSystem.HasAdmin(state, h)).ThenBy(h => h.Address, StringComparer.Ordinal)
            .Take(Math.Min(capacity, 3)).Reverse().ToList();
        route.Add(target);
        return route;
    }

    /// <summary>The hosts you'd chain through to reach a target, in order, ending at the target.</summary>
    public static IReadOnlyList<string> RouteTo(GameState state, Catalog catalog, Host target)
    {
        var route = new List<string>();
        foreach (var h in Route(state, catalog, target)) route.Add(h.Id);
        return route;
    }
    private static bool Owns(GameState state, Catalog catalog, ToolKind kind)
        => ToolLibrary.BestOwned(state.Rig, catalog, kind) != null;

    private static bool Running(GameState state, Catalog catalog, ToolKind kind)
        => state.RunningTools.Any(t => catalog.Tools[t.ToolId].Kind == kind);

    private static bool Cracking(GameState state, Catalog catalog)
        => Running(state, catalog, ToolKind.DictionaryCracker) || Running(state, catalog, ToolKind.BruteCracker)
            || Running(state, catalog, ToolKind.QuantumCracker);

    private static Advice Say(string key, IReadOnlyList<string> steps, params (string, object)[] args)
        => new(LocText.Of(key, args), steps);
}
