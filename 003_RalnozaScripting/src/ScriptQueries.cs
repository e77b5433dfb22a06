/*
 * Answers the named read queries that scripts send through __query. Json builds an anonymous
 * object for the name from the game state and catalog, then serializes it into the text the
 * prelude parses. The current connection and its target host are looked up once, and each case
 * gates its answer on them: scan state for info, a login for files, and admin rights for logs and
 * records. Numbers in records and contracts are 1-based list positions, the same numbers
 * setRecord, accept and deliver put into their command lines.
 */
using System.Linq;
using System.Text.Json;
using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Net;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Time;
using Ralnoza.Core.World;

namespace Ralnoza.Scripting;

/// <summary>
/// The read-only vocabulary a script shares with the player's terminal. Every name
/// answers with a fact shaped for the interpreter rather than for the eye: what the
/// player knows rather than what the host holds.
/// </summary>
public static class ScriptQueries
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// An unknown name makes Build return null, which serializes to the text null, so JSON.parse in
    /// the script yields null rather than throwing.
    /// </summary>
    public static string Json(string name, GameState state, Catalog catalog)
        => JsonSerializer.Serialize(Build(name, state, catalog), Options);

    private static object? Build(string name, GameState s, Catalog catalog)
    {
        Connection? connection = s.Connection;
        // host is null exactly when there is no connection, so the connection! uses below are
        // reached only with a connection present.
        Host? host = connection is null ? null : s.World.Hosts[connection.TargetHostId];
        switch (name)
        {
            case "hosts":
                return s.Player.KnownHosts.Select(id => s.World.Hosts.GetValueOrDefault(id))
                    .OfType<Host>()
                    .OrderBy(h => h.Id != Ralnoza.Core.Rig.RigState.HostId)
                    .ThenBy(h => h.Address, System.StringComparer.Ordinal)
                    .Select(h => new { address = h.Address, name = h.Name, kind = h.Kind.ToString().ToLowerInvariant(), admin = GameQueries.HasAdmin(s, h) })
                    .ToList();
            // With no connection the script receives null. An unscanned host reveals only its
            // name, address and login state.
            case "info":
                if (host is null)
                    return null;
                if (!s.Player.ScannedHosts.Contains(host.Id))
                    return new { name = host.Name, address = host.Address, scanned = false, loggedInAs = connection!.LoggedInAs, isAdmin = connection.IsAdmin };
                return new
                {
                    name = host.Name,
                    address = host.Address,
                    scanned = true,
                    security = host.MonitorLevel,
                    proxy = host.ProxyLevel,
                    firewall = host.FirewallLevel,
                    qubitPresent = host.QkdLocked,
                    qkdLinked = host.QkdLocked && !GameQueries.LinkShut(s, catalog, host),
                    qubitSeconds = host.QkdLink is { } link ? System.Math.Round(GameQueries.LinkSecondsLeft(s, catalog, link)) : 0,
                    qubits = host.KeyQubits,
                    qubitsAssembled = host.KeyQubits > 0 && !GameQueries.KeyStands(s, host),
                    loggedInAs = connection!.LoggedInAs,
                    isAdmin = connection.IsAdmin,
                    accounts = host.Accounts.Select(a => new { name = a.Name, isAdmin = a.IsAdmin, password = s.Player.FindCredential(host.Id, a.Name)?.Password }).ToList(),
                };
            case "files":
                // Without a login the answer is an empty list rather than null, so scripts can
                // iterate it directly.
                if (host is null || connection!.LoggedInAs is null)
                    return System.Array.Empty<object>();
                return host.Files.Select(f => new { name = f.Name, sizeMb = f.SizeMb, locked = f.EncryptionLevel }).ToList();
            case "rigfiles":
                // Reads the player's own rig, so it needs no connection.
                return s.Rig.Files.Select(f => new { name = f.Name, sizeMb = f.SizeMb, locked = f.EncryptionLevel }).ToList();
            case "logs":
                if (host is null || !connection!.IsAdmin)
                    return System.Array.Empty<object>();
                return host.Logs.Select(l => new
                {
                    id = l.Id,
                    day = l.Day,
                    kind = l.Kind.ToString().ToLowerInvariant(),
                    source = l.FromHostId == "rig.player" ? "rig" : s.World.Hosts.TryGetValue(l.FromHostId, out Host? origin) ? origin.Address : l.FromHostId,
                    subject = l.Subject,
                    gap = l.Gap,
                    mine = l.ConnectionId == connection.Id || l.FromHostId == "rig.player",
                }).ToList();
            case "records":
                if (host is null || !connection!.IsAdmin)
                    return System.Array.Empty<object>();
                return host.Records.Select((r, index) => new
                {
                    number = index + 1,
                    subject = r.Subject,
                    field = r.Category.ToString().ToLowerInvariant(),
                    value = r.Value,
                    values = RecordValues.For(r.Category),
                }).ToList();
            case "trace":
                TraceProgress trace = TraceSystem.Progress(s, catalog);
                bool running = s.RunningTools.Any(t => catalog.Tools[t.ToolId].Kind == ToolKind.TraceTracker);
                return new
                {
                    active = trace.Active,
                    percent = trace.Active && running ? (double?)System.Math.Round(trace.Fraction * 100, 1) : null,
                    secondsLeft = trace.Active && running ? (double?)System.Math.Round(trace.SecondsLeft, 1) : null,
                };
            case "contracts":
                // The 1-based index matches the number that accept and deliver send.
                return GameQueries.ListedContracts(s).Select((c, index) =>
                {
                    Host target = s.World.Hosts[c.TargetHostId];
                    return new
                    {
                        number = index + 1,
                        state = c.State.ToString().ToLowerInvariant(),
                        type = c.Type.ToString().ToLowerInvariant(),
                        fileName = c.FileName,
                        client = target.Name,
                        address = target.Address,
                        payout = c.Payout,
                        ready = c.State == ContractState.Accepted && GameQueries.Progress(s, c) == ContractProgress.Done,
                    };
                }).ToList();
            case "status":
                return new
                {
                    day = s.Clock.Day,
                    phase = s.Clock.Phase == Phase.Night ? ClockFormat.NightTime(s.Clock) : s.Clock.Phase.ToString().ToLowerInvariant(),
                    heat = System.Math.Round(s.Player.Heat),
                    fatigue = System.Math.Round(s.Player.Fatigue),
                    standing = s.Player.Standing,
                    cleanCredits = s.Player.CleanCredits,
                    dirtyCredits = s.Player.DirtyCredits,
                    qubits = GameQueries.Qubits(s, catalog),
                };
            default:
                return null;
        }
    }
}
