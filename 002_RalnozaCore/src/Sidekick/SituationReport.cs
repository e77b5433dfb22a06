using System.Globalization;
using System.Text;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Net;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Shell;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Sidekick;

/// The game as the model is shown it, in mechanical truth (defence levels,
/// trace progress, balances, tools, the files that are here). What the model
/// does with it is <see cref="SidekickActions"/>' business (ADR 0014).
public static class SituationReport
{
    /// Plain text for the model's user message. Facts only, no framing of
    /// what it should think: that is the persona's.
    public static string Describe(GameState state, Catalog catalog, IReadOnlyList<string> plannedRoute)
    {
        // Every number goes through the invariant culture so the model always sees "1.5", never
        // "1,5".
        StringBuilder text = new();
        CultureInfo inv = CultureInfo.InvariantCulture;
        Player player = state.Player;
        RigStats rig = RigStats.Compute(state.Rig, catalog);

        // Only the night shows a clock time; the other phases are named by their enum value.
        string daytime = state.Clock.Phase == Phase.Night
            ? ClockFormat.NightTime(state.Clock) + " (night runs 22:00-06:00)"
            : state.Clock.Phase.ToString();
        text.AppendLine(inv, $"TIME: day {state.Clock.Day}, {daytime}");
        text.AppendLine(inv, $"OPERATOR: heat {player.Heat:0}/100, fatigue {player.Fatigue:0}/100, "
            + $"standing {player.Standing} (rank {Standing.RankOf(player.Standing)}), money {player.CleanCredits} clean + {player.DirtyCredits} anonymous");

        // Memory in use is counted from the running tools, while storage in use is the sum of the
        // file sizes on the rig.
        text.AppendLine(inv, $"RIG: cpu x{rig.Cpu:0.#}, gpu x{rig.Gpu:0.#}, memory {ToolLibrary.UsedMemoryGb(state, catalog):0.#}/{rig.MemoryGb:0.#} GB in use, line {rig.BandwidthMbps:0} Mbit/s, "
            + $"max {rig.MaxRelays} relays, storage {state.Rig.Files.Sum(f => f.SizeMb)}/{rig.StorageMb} MB");

        // Qubits are on the machine or rented for the night (ADR 0011).
        int own = GameQueries.OwnQubits(state, catalog);
        // Own and rented qubits each get a line of their own, and either is left out at zero.
        if (own > 0)
            text.AppendLine(inv, $"QPU: {own} qubits, your own machine (no rent, no ledger)");
        int rented = GameQueries.RentedQubits(state);
        if (rented > 0)
            text.AppendLine(inv, $"QPU: {rented} qubits rented for tonight");

        // Ids missing from the catalog drop out through OfType; the rest are ordered by kind, then
        // by version.
        List<string> tools = state.Rig.Software
            .Select(id => catalog.Tools.GetValueOrDefault(id))
            .OfType<ToolDef>()
            .OrderBy(t => t.Kind).ThenBy(t => t.Version)
            .Select(t => $"{t.Family} v{t.Version} ({t.Kind})")
            .ToList();
        text.AppendLine("TOOLS OWNED: " + string.Join(", ", tools));

        // The map: every host the player has met, routers first.
        text.AppendLine("MAP:");
        // Hosts are ordered by kind, routers first since false sorts before true, then by address
        // in ordinal order so the report is stable from call to call.
        foreach (Host host in player.KnownHosts
            .Select(id => state.World.Hosts.GetValueOrDefault(id))
            .OfType<Host>()
            .OrderBy(h => h.Kind != HostKind.Relay)
            .ThenBy(h => h.Address, StringComparer.Ordinal))
        {
            string mine = ConnectionSystem.HasAdmin(state, host) ? " [you hold admin here]" : "";
            text.AppendLine(inv, $"  {host.Address} — {host.Name} — {host.Kind}{mine}");
        }

        // The route being planned: where it runs and how long it holds a
        // trace. Only ids are stored, so addresses are looked up here.
        if (plannedRoute.Count > 0 && state.Connection is null)
        {
            string via = string.Join(" -> ", plannedRoute.Select(id =>
                state.World.Hosts.TryGetValue(id, out Host? h) ? h.Address : id));
            text.AppendLine(inv, $"PLANNED ROUTE: rig -> {via} (holds a trace about {TraceSystem.RouteBufferSeconds(state, catalog, plannedRoute):0} s)");
        }

        DescribeConnection(text, state, catalog);

        // What is running at the moment: the tools and for what, how far
        // along, whether they hold. `ps` in words.
        if (state.RunningTools.Count > 0)
        {
            text.AppendLine("RUNNING:");
            foreach (RunningTool running in state.RunningTools)
            {
                // The indexer throws on a tool id that is not in the catalog; no fallback is given
                // here.
                ToolDef tool = catalog.Tools[running.ToolId];
                // A holding tool has no progress worth showing; Progress is a fraction, so 0.374
                // prints as "37 %".
                string where = running.State == ToolRunState.Holding
                    ? "holding"
                    : (running.Progress * 100d).ToString("0", inv) + " %";
                text.AppendLine(inv, $"  #{running.Id} {tool.Family} v{tool.Version} {running.Arg} — {where}");
            }
        }

        if (state.Rig.Files.Count > 0)
        {
            IEnumerable<string> files = state.Rig.Files.Select(f =>
                f.Name + (f.EncryptionLevel > 0 ? $" (encrypted L{f.EncryptionLevel})" : ""));
            text.AppendLine("FILES ON RIG: " + string.Join(", ", files));
        }

        DescribeContracts(text, state);
        return text.ToString();
    }

    private static void DescribeConnection(StringBuilder text, GameState state, Catalog catalog)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        Connection? connection = state.Connection;
        if (connection is null)
        {
            text.AppendLine("CONNECTION: none");
            return;
        }
        // The connection target is looked up with the indexer, so it has to exist in the world.
        Host host = state.World.Hosts[connection.TargetHostId];
        string for_who = connection.LoggedInAs is null
            ? "not logged in"
            : $"logged in as {connection.LoggedInAs}" + (connection.IsAdmin ? " (administrator)" : "");
        text.AppendLine(inv, $"CONNECTION: {host.Name} [{host.Address}] through {connection.RelayCount} relays, {for_who}");

        // Defences and accounts only once the scan ran: before that the
        // player does not know them, and the sidekick does not either.
        if (!state.Player.ScannedHosts.Contains(host.Id))
            text.AppendLine("  DEFENCES: unknown (not scanned)");
        else
        {
            text.AppendLine(inv, $"  DEFENCES: monitor L{host.MonitorLevel}, proxy L{host.ProxyLevel}, firewall L{host.FirewallLevel} (L0 = none)");
            // A keyed link (ADR 0012): while it is shut, no login and no tool
            // works on it; Entangler is what joins it.
            if (host.QkdLocked && GameQueries.LinkShut(state, catalog, host))
            {
                string aid = GameQueries.LinkJoining(state, catalog)
                    ? "Entangler is joining it"
                    : GameQueries.HoldsNodeOnRoute(state, host)
                        ? "the route passes through a node of this link that you administer: Entangler can join it"
                        : "Entangler could join it only on a route through a node of this link that you administer";
                text.AppendLine(inv, $"  LINK: keyed by quantum key distribution; no login and no tool works here ({aid})");
            }
            else if (host.QkdLocked)
            {
                // An empty link name is passed when the host names no link.
                double left = GameQueries.LinkSecondsLeft(state, catalog, host.QkdLink ?? "");
                text.AppendLine(inv, $"  LINK: joined (Entangler holds {catalog.Balance.EntangleQubits} qubits); noise does not matter here, time does: the operators know in {left:0} s");
            }
            if (host.KeyQubits > 0)
                text.AppendLine(inv, $"  LOGIN: by key, {host.KeyQubits} qubits to factor ({(GameQueries.KeyStands(state, host) ? "not factored yet" : "factored: the accounts are open")})");
            // All holding bypass and monitor tools are listed whatever their target, not only the
            // ones aimed at this host.
            List<string> bypassed = state.RunningTools
                .Where(t => t.State == ToolRunState.Holding)
                .Select(t => catalog.Tools[t.ToolId].Kind)
                .Where(k => k is ToolKind.ProxyBypass or ToolKind.FirewallBypass or ToolKind.MonitorBypass)
                .Select(k => k.ToString()).ToList();
            if (bypassed.Count > 0)
                text.AppendLine("  BYPASSED: " + string.Join(", ", bypassed));
            text.AppendLine("  ACCOUNTS:");
            foreach (Account account in host.Accounts)
            {
                // The password the player holds for this account, if any.
                Credential? credential = state.Player.FindCredential(host.Id, account.Name);
                string known = credential is not null ? "password known: " + credential.Password : "password unknown";
                text.AppendLine(inv, $"    {account.Name}{(account.IsAdmin ? " (administrator)" : "")} — {known}");
            }
        }

        // Files only once logged in: before that there is no disk to look
        // at, as on the terminal.
        if (connection.LoggedInAs is not null)
        {
            // Host files are listed only after login, and an empty disk prints "(none)".
            text.AppendLine("  FILES: " + (host.Files.Count == 0 ? "(none)" : string.Join(", ", host.Files.Select(f =>
                $"{f.Name} {f.SizeMb} MB{(f.EncryptionLevel > 0 ? $" encrypted L{f.EncryptionLevel}" : "")}"))));
        }
        // Records and logs are shown to administrators only; records are numbered from 1, as the
        // player sees them.
        if (connection.IsAdmin)
        {
            for (int index = 0; index < host.Records.Count; index++)
            {
                PersonRecord record = host.Records[index];
                text.AppendLine(inv, $"  RECORD {index + 1}: {record.Subject} — {record.Category} = {record.Value} (allowed: {string.Join("|", RecordValues.For(record.Category))})");
            }
            // Only the recent ones: the log is long.
            text.AppendLine("  LOGS (newest last, * = yours):");
            foreach (LogEntry entry in host.Logs.TakeLast(12))
            {
                // An entry is marked as the player's own if it came from this connection or from
                // the player's rig.
                bool yours = entry.ConnectionId == connection.Id || entry.FromHostId == "rig.player";
                string last = entry.Gap ? "gap" : entry.Kind.ToString();
                // TrimEnd drops the trailing space left when the subject is empty.
                text.AppendLine(("    " + (yours ? "*" : " ") + "#" + entry.Id.ToString(inv) + " " + last + " " + entry.Subject).TrimEnd());
            }
        }

        TraceProgress trace = TraceSystem.Progress(state, catalog);
        if (!trace.Active)
            text.AppendLine("  TRACE: none");
        else if (state.RunningTools.Any(t => catalog.Tools[t.ToolId].Kind == ToolKind.TraceTracker))
            // The exact reading only with a tracker running.
            text.AppendLine(inv, $"  TRACE: ACTIVE, {trace.Fraction * 100d:0} % done, about {trace.SecondsLeft:0} s left");
        else
            text.AppendLine("  TRACE: ACTIVE, progress unknown (no tracker running)");
    }

    /// The goals on the board: which ones are on, how far along each is,
    /// what it pays. Progress computed by the engine (`check`, ADR 0008), not
    /// guessed by the model.
    private static void DescribeContracts(StringBuilder text, GameState state)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Accepted contracts come first, then offered ones by minimum standing and by pay; the
        // numbering follows this order, not the board's.
        List<Contract> shown = state.Contracts
            .Where(c => c.State is ContractState.Offered or ContractState.Accepted)
            .OrderBy(c => c.State != ContractState.Accepted).ThenBy(c => c.MinStanding).ThenBy(c => c.Payout)
            .ToList();
        if (shown.Count == 0)
            return;
        text.AppendLine("CONTRACTS (number, state, pay, objective):");
        for (int index = 0; index < shown.Count; index++)
        {
            Contract contract = shown[index];
            // Every contract target is looked up with the indexer, so it has to exist in the
            // world.
            Host host = state.World.Hosts[contract.TargetHostId];
            string objective = contract.Type switch
            {
                ContractType.StealFile => $"copy {contract.FileName} from {host.Name} [{host.Address}] and hand it over decrypted",
                ContractType.DeleteFile => $"delete {contract.FileName} on {host.Name} [{host.Address}]",
                ContractType.PlantFile => $"upload {contract.FileName} from the rig to {host.Name} [{host.Address}]",
                ContractType.AlterRecord => $"set the record of {contract.TextArgs.GetValueOrDefault("person", "?")} on {host.Name} [{host.Address}] to {contract.RequiredValue}",
                _ => $"obtain administrator credentials on {host.Name} [{host.Address}] (legal audit)"
            };
            // An offered contract the player cannot take yet names the standing it needs.
            string how = contract.State == ContractState.Accepted
                ? ContractSystem.Progress(state, contract) == ContractProgress.Done
                    ? "ACCEPTED, objective met: deliver it"
                    : "ACCEPTED"
                : state.Player.Standing < contract.MinStanding
                    ? $"offered, needs standing {contract.MinStanding}"
                    : "offered";
            text.AppendLine(inv, $"  {index + 1}. {how}, {contract.Payout} cr: {objective}");
        }
    }
}
