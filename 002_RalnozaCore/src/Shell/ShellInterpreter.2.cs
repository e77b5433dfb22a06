/*
 * Splits a typed line into a verb and its arguments and turns them into transcript lines and,
 * where an order is named, one command object for the caller to dispatch. Read-only verbs only add
 * lines built from the game state and catalog. Action verbs wrap their arguments in a command, and
 * tool verbs go through Launch, which picks the best owned tool of the needed kind. The caller's
 * plannedRoute list is the one piece of state edited directly. Typed host names are resolved
 * against the player's known hosts. The local helpers at the end of Run share the lines list, so
 * every early return carries whatever lines were added before it.
 */
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Narration;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Shell;

/// <summary>
/// The textual shell: a command line is turned into transcript lines and, where it names an
/// order, an <see cref="ICommand"/> to dispatch. The interpreter never executes anything itself.
/// </summary>
public static class ShellInterpreter
{
    /// <summary>
    /// plannedRoute belongs to the caller and lives across calls: "route" and "connect" edit it in
    /// place, and every other verb leaves it alone.
    /// </summary>
    public static ShellResult Run(string input, GameState state, Catalog catalog, List<string> plannedRoute)
    {
        // Splitting on single spaces with empty entries removed means "  route   add  x " becomes
        // ["route", "add", "x"], and a blank or all-space line gives no tokens at all.
        string[] tokens = input.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty input produces no command, no lines and no clear request.
        if (tokens.Length == 0) return new ShellResult(null, [], false);

        // Only the verb is lowercased, so "HELP" matches. Arguments keep their case, which keeps
        // passwords and file names as typed.
        string verb = tokens[0].ToLowerInvariant();
        // For a bare verb this range is an empty array, so every args.Length check below sees
        // zero.
        string[] args = tokens[1..];
        var lines = new List<ShellLine>();

        var connection = state.Connection;
        // host stays null whenever there is no connection, and most remote verbs test it first.
        var host = connection == null ? null : state.World.Hosts[connection.TargetHostId];

        switch (verb)
        {
            // ── documentation ────────────────────────────────────────────────
            case "help" or "?":
                lines.Add(ShellLine.Loc(Tone.Neutral, "shell.help"));
                return Emit(null);
            case "clear" or "cls":
                // This is the only result built with the third flag set to true, and it carries no
                // lines.
                return new ShellResult(null, [], true);

            // ── routing: planned while dark, switched while on air ───────────
            case "hosts":
                // false sorts before true, so public servers come first, then every host in
                // ordinal address order.
                foreach (var known in KnownHosts(state).OrderBy(h => h.Kind != HostKind.PublicServer).ThenBy(h => h.Address, StringComparer.Ordinal))
                    lines.Add(ShellLine.Plain($"{known.Address,-30} {known.Name}", known.Kind == HostKind.PublicServer ? Tone.Info : Tone.Neutral));
                return Emit(null);

            case "route":
                // Any argument is refused while connected, so the plan can only be edited while
                // dark. A bare "route" still shows it.
                if (args.Length > 0 && connection != null)
                    return Warn("error.connection.already");
                switch (args.Length == 0 ? "show" : args[0].ToLowerInvariant())
                {
                    // Hosts resolve left to right. If one fails, the rest are skipped, but the
                    // ones already added stay in the plan. Duplicates are skipped, so "route add a
                    // b a" yields [a, b].
                    case "add" when args.Length >= 2:
                        foreach (string q in args[1..])
                        {
                            var added = Resolve(state, q, lines);
                            if (added == null) return Emit(null);
                            if (!plannedRoute.Contains(added.Id)) plannedRoute.Add(added.Id);
                        }
                        break;
                    case "rm" when args.Length == 2:
                        // Removing a host that is known but not in the plan changes nothing; the
                        // route is simply reprinted.
                        var removed = Resolve(state, args[1], lines);
                        if (removed == null) return Emit(null);
                        plannedRoute.Remove(removed.Id);
                        break;
                    case "clear":
                        plannedRoute.Clear();
                        break;
                    case "show":
                        break;
                    // Unknown subcommands land here, and so do "add" with no host and "rm" with
                    // other than one host, because their when clauses fail.
                    default:
                        return Usage("route [add <host>… | rm <host> | clear]");
                }
                PrintRoute(state, plannedRoute, lines);
                return Emit(null);

            case "connect":
                if (args.Length > 0)
                {
                    // Naming hops IS connecting (one command, not add-then-connect), and it
                    // replaces the route that was being drawn rather than extending it.
                    var stated = new List<string>();
                    foreach (string q in args)
                    {
                        var hop = Resolve(state, q, lines);
                        if (hop == null) return Emit(null);
                        stated.Add(hop.Id);
                    }
                    // While already connected the hops are still resolved, so typos are reported,
                    // but the plan is left as it was and the command below carries the existing
                    // route.
                    if (connection == null)
                    {
                        plannedRoute.Clear();
                        plannedRoute.AddRange(stated);
                    }
                }
                // The collection expression builds a new list, so later edits to plannedRoute do
                // not reach the dispatched command. A bare "connect" sends the plan as it stands,
                // even when it is empty.
                return Send(new ConnectCommand([.. plannedRoute]));
            case "dc" or "disconnect":
                return Send(new DisconnectCommand());
            case "scan":
                return Launch(ToolKind.Scanner);
            case "track":
                return Launch(ToolKind.TraceTracker);

            // ── the remote picture ───────────────────────────────────────────
            case "info":
                if (host == null) return Warn("error.connection.none");
                lines.Add(ShellLine.Plain(host.Name + "  [" + host.Address + "]", Tone.Info));
                // The name and address line is added before this check, so an unscanned host still
                // shows who it is, followed by the warning.
                if (!state.Player.ScannedHosts.Contains(host.Id))
                    return Warn("shell.info.unscanned");
                lines.Add(ShellLine.Plain($"monitor L{host.MonitorLevel}   proxy L{host.ProxyLevel}   firewall L{host.FirewallLevel}"));
                if (host.QkdLocked)
                {
                    // A shut link is reported as such. Otherwise the remaining seconds are rounded
                    // up, so 2.1 seconds left prints as 3. A host with no QkdLink passes an empty
                    // link id.
                    lines.Add(GameQueries.LinkShut(state, catalog, host)
                        ? ShellLine.Loc(Tone.Bad, "shell.info.qkd")
                        : ShellLine.Loc(Tone.Warning, "shell.info.qkd_joined",
                            ("seconds", (int)Math.Ceiling(GameQueries.LinkSecondsLeft(state, catalog, host.QkdLink ?? "")))));
                }
                // The key line appears only when the host has key qubits, and its wording depends
                // on whether the key still stands.
                if (host.KeyQubits > 0)
                    lines.Add(ShellLine.Loc(Tone.Warning,
                        GameQueries.KeyStands(state, host) ? "shell.info.key" : "shell.info.key_broken",
                        ("qubits", host.KeyQubits)));
                foreach (var account in host.Accounts)
                {
                    // Saved passwords are shown next to each account; an account with no saved
                    // credential shows "?".
                    string saved = state.Player.FindCredential(host.Id, account.Name)?.Password ?? "?";
                    lines.Add(ShellLine.Plain($"  {account.Name,-18} {(account.IsAdmin ? "admin" : "user "),-6} {saved}",
                        account.IsAdmin ? Tone.Info : Tone.Neutral));
                }
                return Emit(null);

            case "login":
                if (args.Length is < 1 or > 2)
                    return Usage("login <account> [password]");
                if (host == null) return Warn("error.connection.none");
                // An explicit password wins. Otherwise the saved credential for that account is
                // used, and if neither exists the player is asked for one instead of sending a
                // login.
                var password = args.Length == 2 ? args[1] : state.Player.FindCredential(host.Id, args[0])?.Password;
                return password == null
                    ? Warn("shell.login.need_password", ("account", args[0]))
                    : Send(new LoginCommand(args[0], password));

            case "crack":
                if (args.Length is < 1 or > 2)
                    return Usage("crack <account> [dict|brute|grover]");
                // Without a second argument the dictionary cracker is used. The mode is matched
                // case-insensitively, and an unknown mode falls back to the usage line.
                return (args.Length == 2 ? args[1].ToLowerInvariant() : "dict") switch
                {
                    "dict" => Launch(ToolKind.DictionaryCracker, args[0]),
                    "brute" => Launch(ToolKind.BruteCracker, args[0]),
                    "grover" => Launch(ToolKind.QuantumCracker, args[0]),
                    _ => Usage("crack <account> [dict|brute|grover]")
                };

            case "bypass":
                if (args.Length != 1)
                    return Usage("bypass <monitor|proxy|firewall>");
                return args[0].ToLowerInvariant() switch
                {
                    "monitor" => Launch(ToolKind.MonitorBypass),
                    "proxy" => Launch(ToolKind.ProxyBypass),
                    "firewall" => Launch(ToolKind.FirewallBypass),
                    _ => Usage("bypass <monitor|proxy|firewall>")
                };

            case "shor":
                if (args.Length != 0) return Usage("shor");
                return Launch(ToolKind.KeyBreaker);
            case "entangle":
                if (args.Length != 0) return Usage("entangle");
                return Launch(ToolKind.Entangler);
            case "collapse":
                if (args.Length != 0) return Usage("collapse");
                return Launch(ToolKind.Collapse);

            case "qpu":
                // Only "rent" followed by an integer in invariant form is sent. "qpu rent x" fails
                // the parse and then hits the usage check below, because args is not empty.
                if (args.Length == 2 && args[0].Equals("rent", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int qubits))
                    return Send(new RentQpuCommand(qubits));
                if (args.Length != 0) return Usage("qpu [rent <qubits>]");

                int own = GameQueries.OwnQubits(state, catalog), rented = GameQueries.RentedQubits(state);
                if (own > 0) lines.Add(ShellLine.Loc(Tone.Good, "shell.qpu.own", ("qubits", own)));
                if (rented > 0) lines.Add(ShellLine.Loc(Tone.Good, "shell.qpu.lease", ("qubits", rented)));
                if (own == 0 && rented == 0) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.qpu.none"));
                // Only sizes above the larger of owned and rented qubits are offered. Each price
                // is the difference from the price of the current rented size, so with 8 rented, a
                // 16 offer costs QpuPrice(16) minus QpuPrice(8).
                foreach (int size in Balance.QpuSizes.Where(q => q > Math.Max(own, rented)))
                    lines.Add(ShellLine.Plain($"  qpu rent {size,-4} {GameQueries.QpuPrice(catalog, size) - GameQueries.QpuPrice(catalog, rented),6} cr"));
                return Emit(null);

            // ── filesystem ───────────────────────────────────────────────────
            case "ls":
                IEnumerable<FileEntry> ls;
                // "ls rig" lists the rig's files with no connection needed. Any other form,
                // including "ls" with an unrelated argument, lists the connected host and requires
                // a login.
                if (args.Length == 1 && args[0].Equals("rig", StringComparison.OrdinalIgnoreCase))
                    ls = state.Rig.Files;
                else
                {
                    if (host == null) return Warn("error.connection.none");
                    // The null-forgiving operator holds here because host was only set when a
                    // connection exists.
                    if (connection!.LoggedInAs == null) return Warn("error.host.login_required");
                    ls = host.Files;
                }
                // ls is an IEnumerable with no Count, so emptiness is detected by counting rows as
                // they are printed.
                int files = 0;
                foreach (var f in ls)
                {
                    files++;
                    // The six blank spaces line unencrypted rows up with "enc L" plus a one-digit
                    // level.
                    lines.Add(ShellLine.Plain($"{f.SizeMb,6} MB  {(f.EncryptionLevel > 0 ? "enc L" + f.EncryptionLevel : "      ")}  {f.Name}",
                        f.EncryptionLevel > 0 ? Tone.Warning : Tone.Neutral));
                }
                if (files == 0) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.nothing"));
                return Emit(null);

            case "cp":
                return args.Length == 1 ? Launch(ToolKind.FileCopier, args[0]) : Usage("cp <file>");
            case "rm":
                // "rm rig x" deletes from the rig itself; plain "rm x" runs the deleter on the
                // connected host, so the word decides.
                if (args.Length == 2 && args[0].Equals("rig", StringComparison.OrdinalIgnoreCase))
                    return Send(new DeleteRigFileCommand(args[1]));
                // With a single argument the file deleter runs on the connected host. Two
                // arguments without "rig", or any other count, get the usage line.
                return args.Length == 1
                    ? Launch(ToolKind.FileDeleter, args[0])
                    : Usage("rm <file> | rm rig <file>");
            case "put":
                return args.Length == 1 ? Launch(ToolKind.FileUploader, args[0]) : Usage("put <file on your rig>");
            case "decrypt":
                return args.Length == 1 ? Launch(ToolKind.Decrypter, args[0]) : Usage("decrypt <file>");

            // ── log and records ──────────────────────────────────────────────
            case "logs":
                if (host == null) return Warn("error.connection.none");
                // Logs and records both require an admin session, not merely a login.
                if (!connection!.IsAdmin) return Warn("error.host.admin_required");
                foreach (var entry in host.Logs)
                {
                    // An entry is highlighted when it came from this very connection or directly
                    // from the rig, since both point back to the player.
                    bool incriminating = entry.ConnectionId == connection.Id || entry.FromHostId == Rig.RigState.HostId;
                    // The rig shows as "rig". Known hosts show by address, and an id missing from
                    // the world is printed raw.
                    string from = entry.FromHostId == Rig.RigState.HostId ? "rig"
                        : state.World.Hosts.TryGetValue(entry.FromHostId, out var f) ? f.Address : entry.FromHostId;
                    // TrimEnd drops the trailing space left when an entry has no subject. Gap
                    // entries replace the whole text and are never highlighted.
                    string text = entry.Gap ? "-- gap --" : $"{entry.Kind,-12} <- {from} {entry.Subject}".TrimEnd();
                    lines.Add(ShellLine.Plain($"#{entry.Id,-5} d{entry.Day,-3} {text}",
                        entry.Gap ? Tone.Neutral : incriminating ? Tone.Warning : Tone.Neutral));
                }
                if (host.Logs.Count == 0) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.nothing"));
                return Emit(null);

            case "records":
                if (host == null) return Warn("error.connection.none");
                if (!connection!.IsAdmin) return Warn("error.host.admin_required");
                // Records are numbered from 1, and that number is what "setrec" expects.
                for (int i = 0; i < host.Records.Count; i++)
                {
                    var record = host.Records[i];
                    lines.Add(ShellLine.Plain(
                        $"{i + 1,2}  {record.Subject,-24} {record.Category.ToString().ToLowerInvariant(),-11} {record.Value}   [{string.Join("|", RecordValues.For(record.Category))}]"));
                }
                if (host.Records.Count == 0) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.nothing"));
                return Emit(null);

            case "setrec":
                if (args.Length != 2)
                    return Usage("setrec <record number> <value>");
                if (host == null) return Warn("error.connection.none");
                // The 1-based number maps to index recordNo - 1. Zero, a number past the last
                // record, or non-numeric text all give the same warning. The new value is sent
                // lowercased.
                if (!int.TryParse(args[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int recordNo) || recordNo < 1 || recordNo > host.Records.Count)
                    return Warn("error.host.no_such_record");
                return Send(new AlterRecordCommand(host.Records[recordNo - 1].Id, args[1].ToLowerInvariant()));
            case "scrub":
                return args.Length == 1
                    ? Launch(ToolKind.LogDeleter, args[0].TrimStart('#'))
                    : Usage("scrub <log id>");

            // ── the rig's own processes ──────────────────────────────────────
            case "ps":
                foreach (var tool in state.RunningTools)
                {
                    var def = catalog.Tools[tool.ToolId];
                    // Progress is a fraction printed as a whole percentage, so 0.427 shows "43 %".
                    // The trailing underscore keeps the name from clashing with the state
                    // parameter.
                    string state_ = tool.State == ToolRunState.Holding
                        ? "holding" : (tool.Progress * 100.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " %";
                    lines.Add(ShellLine.Plain($"{tool.Id,-5} {def.Family} v{def.Version,-3} {tool.Arg ?? "",-22} {state_}",
                        tool.State == ToolRunState.Holding ? Tone.Good : Tone.Info));
                }
                if (state.RunningTools.Count == 0) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.nothing"));
                return Emit(null);
            case "kill":
                // Process ids parse as long to match the ids shown by "ps"; a missing or
                // non-numeric id gives the usage line.
                return args.Length == 1 && long.TryParse(args[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long id)
                    ? Send(new StopToolCommand(id))
                    : Usage("kill <process id>");

            // ── contracts and the clock ──────────────────────────────────────
            case "contracts":
                // n starts at 1 and increases once per printed row, so still being 1 afterwards
                // means nothing was listed.
                int n = 1;
                foreach (var contract in Listed(state))
                {
                    var victim = state.World.Hosts[contract.TargetHostId];
                    // Every type other than StealFile is labelled "delete".
                    string what = contract.Type == ContractType.StealFile ? "steal " : "delete";
                    lines.Add(ShellLine.Plain($"{n++,2}  {contract.State.ToString().ToLowerInvariant(),-9} {contract.Payout,6} cr  {what} {contract.FileName} @ {victim.Address}",
                        contract.State == ContractState.Accepted ? Tone.Info : Tone.Neutral));
                }
                if (n == 1) lines.Add(ShellLine.Loc(Tone.Neutral, "shell.nothing"));
                return Emit(null);

            case "accept" or "deliver":
            {
                if (args.Length != 1)
                    return Usage(verb + " <contract number>");
                // Listed produces the same order as the "contracts" listing, so the number typed
                // refers to the row shown there, provided the contracts have not changed since.
                var candidates = Listed(state).ToList();
                if (!int.TryParse(args[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int ordinal) || ordinal < 1 || ordinal > candidates.Count)
                    return Warn("error.contract.unavailable");
                string contractId = candidates[ordinal - 1].Id;
                return Send(verb == "accept"
                    ? new AcceptContractCommand(contractId)
                    : new CompleteContractCommand(contractId));
            }

            case "status":
                // At night the clock time is shown; every other phase shows its name.
                lines.Add(ShellLine.Plain($"day {state.Clock.Day}  {(state.Clock.Phase == Phase.Night ? ClockFormat.NightTime(state.Clock) : state.Clock.Phase.ToString().ToLowerInvariant())}"));
                lines.Add(ShellLine.Plain($"clean {state.Player.CleanCredits} cr   anonymous {state.Player.DirtyCredits} cr   standing {state.Player.Standing}"));
                // Heat of 50 or more is printed in the bad tone.
                lines.Add(ShellLine.Plain("heat " + state.Player.Heat.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "   fatigue " + state.Player.Fatigue.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                    state.Player.Heat >= 50 ? Tone.Bad : Tone.Neutral));
                return Emit(null);

            case "sleep":
                return Send(new EndPhaseCommand());

            default:
                // The lowercased verb is echoed back in the warning.
                return Warn("shell.unknown", ("command", verb));
        }

        // Emit and Send build the same result and differ only in whether the command may be null.
        // Both return the shared lines list.
        ShellResult Emit(ICommand? command) => new(command, lines, false);
        ShellResult Send(ICommand command) => new(command, lines, false);
        ShellResult Warn(string key, params (string, object)[] a) { lines.Add(ShellLine.Loc(Tone.Warning, key, a)); return Emit(null); }
        ShellResult Usage(string usage) => Warn("shell.usage", ("usage", usage));
        // The best owned tool of the kind is chosen. With none owned, the id falls back to an
        // empty string and the command is still sent.
        ShellResult Launch(ToolKind kind, string? arg = null) => Send(new StartToolCommand(ToolLibrary.BestOwned(state.Rig, catalog, kind)?.Id ?? "", arg));
    }

    /// <summary>
    /// Only offered and accepted contracts are listed. Accepted ones come first, then lower minimum
    /// standing, then lower payout.
    /// </summary>
    private static IEnumerable<Contract> Listed(GameState state) =>
        state.Contracts.Where(c => c.State is ContractState.Offered or ContractState.Accepted)
            .OrderBy(c => c.State != ContractState.Accepted).ThenBy(c => c.MinStanding).ThenBy(c => c.Payout);

    /// <summary>
    /// Known ids that are missing from the world are dropped silently instead of failing.
    /// </summary>
    private static IEnumerable<Host> KnownHosts(GameState state) =>
        state.Player.KnownHosts.Select(id => state.World.Hosts.GetValueOrDefault(id)).OfType<Host>();

    private static void PrintRoute(GameState state, List<string> route, List<ShellLine> lines)
    {
        if (route.Count == 0)
        {
            lines.Add(ShellLine.Loc(Tone.Neutral, "shell.route.empty"));
            return;
        }
        // Prints the planned chain as addresses starting at the rig, for example "rig → a → b".
        lines.Add(ShellLine.Plain("rig → " + string.Join(" → ", route.Select(id => state.World.Hosts[id].Address)), Tone.Info));
    }

    /// <summary>
    /// Resolve what the player TYPED to a known host: its address, its id, or a fragment of its
    /// address or display name. Ambiguity is reported rather than guessed, because a route through
    /// the wrong exchange is a real mistake here, not a cosmetic one.
    /// </summary>
    private static Host? Resolve(GameState state, string query, List<ShellLine> lines)
    {
        // An exact match on address or id, ignoring case, is tried first, so a full address still
        // works when it is also a fragment of other addresses.
        var known = KnownHosts(state).ToList();
        var exact = known.FirstOrDefault(h => h.Address.Equals(query, StringComparison.OrdinalIgnoreCase)
                                              || h.Id.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // Spaces are removed from display names before matching, so a two-word name can be typed
        // as one token. Queries never contain spaces, since Run split on them.
        var partial = known.Where(h => h.Address.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || h.Name.Replace(" ", "").Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Only a single partial match is accepted. Two or more are reported as ambiguous instead
        // of picking one.
        if (partial.Count == 1) return partial[0];

        // Either nothing matched or several did; the player narrows by the full address.
        lines.Add(ShellLine.Loc(Tone.Warning, partial.Count == 0 ? "shell.host.unknown" : "shell.host.ambiguous",
            ("query", query)));
        return null;
    }
}
