/*
 * Validates and applies the player's night-time network actions: opening a chain of hops to a
 * host, closing it, logging into an account on the far end and changing a person record there.
 * Each command method returns a localised error from SimContext.Err when it rejects, or null after
 * changing GameState, writing host logs and emitting an event through the context. Connect must
 * succeed first, because Disconnect, Login and AlterRecord all reject with error.connection.none
 * while state.Connection is null. Disconnect files the closed link into NightConnections before
 * clearing it.
 */
using Ralnoza.Core.Loc;
using Ralnoza.Core.Net;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// Rig + Network logic: building a chain to a host, logging into its accounts, being pushed off one.
/// </summary>
internal static class ConnectionSystem
{
    public static LocText? Connect(SimContext ctx, ConnectCommand cmd)
    {
        var state = ctx.State;
        if (state.Clock.Phase != Time.Phase.Night)
            return SimContext.Err("error.phase.night_only");
        if (state.Connection != null)
            return SimContext.Err("error.connection.already");
        if (cmd.Route.Count == 0)
            return SimContext.Err("error.connection.empty_route");
        // Ordinal Distinct shrinks the count when any host ID repeats. For example, [a, b, a]
        // gives 2 against 3 and is rejected.
        if (cmd.Route.Distinct(System.StringComparer.Ordinal).Count() != cmd.Route.Count)
            return SimContext.Err("error.connection.duplicate_hop");

        foreach (var hopId in cmd.Route)
        {
            // Each hop must both exist in the world and be known to the player. One bad hop
            // rejects the whole route, and the error names the raw ID rather than the host name.
            if (!state.World.Hosts.ContainsKey(hopId) || !state.Player.KnownHosts.Contains(hopId))
                return SimContext.Err("error.connection.unknown_host", ("host", hopId));
        }
        var severed = cmd.Route.FirstOrDefault(id => QuantumSystem.Severed(state, id));
        if (severed != null)
            return SimContext.Err("error.host.severed", ("host", state.World.Hosts[severed].Name));

        var rigStats = RigStats.Compute(state.Rig, ctx.Catalog);
        // Every hop except the last one (the target) is a relay. A route of 4 hosts therefore
        // needs MaxRelays of at least 3.
        if (cmd.Route.Count - 1 > rigStats.MaxRelays)
            return SimContext.Err("error.connection.too_many_relays", ("max", rigStats.MaxRelays));

        var connection = new Net.Connection
        {
            Id = state.NextId(),
            Route = cmd.Route.ToList(),
        };
        state.Connection = connection;

        // Each hop logs a connection arriving from the hop before it, starting at the rig. With
        // route [a, b], host a logs rig.player and host b logs a.
        string source = "rig.player";
        foreach (var hopId in connection.Route)
        {
            ctx.AddLog(state.World.Hosts[hopId], LogKind.Connection, connection.Id, source, "");
            source = hopId;
        }

        ctx.Emit(new ConnectionOpened(connection.Id, connection.Route));
        return null;
    }

    public static LocText? Disconnect(SimContext ctx, CloseReason reason)
    {
        var state = ctx.State;
        var connection = state.Connection;
        if (connection == null)
            return SimContext.Err("error.connection.none");

        // Closing while a trace runs, for any reason other than being traced, adds heat scaled by
        // the trace's progress. A trace half done adds half of HeatTraceShaken.
        if (connection.TraceActive && reason != CloseReason.Traced)
        {
            double progress = TraceSystem.Progress(state, ctx.Catalog).Fraction;
            HeatSystem.Add(ctx, ctx.Balance.HeatTraceShaken * progress, "heat.reason.trace_shaken");
        }

        // Tools bound to the link are stopped while state.Connection is still set. The record
        // below is built from the connection before it is cleared.
        ToolSystem.StopConnectionTools(ctx);
        state.NightConnections.Add(new ConnectionRecord
        {
            ConnectionId = connection.Id,
            TargetHostId = connection.TargetHostId,
            Hostile = connection.Hostile,
        });
        state.Connection = null;
        ctx.Emit(new ConnectionClosed(connection.Id, reason));
        return null;
    }

    public static LocText? Login(SimContext ctx, LoginCommand cmd)
    {
        var state = ctx.State;
        var connection = state.Connection;
        if (connection == null)
            return SimContext.Err("error.connection.none");
        var host = ctx.TargetHost;
        string source = SourceOf(connection);

        // The quantum checks come before the account lookup. A shut link or a standing key
        // therefore rejects the command without logging a failed attempt.
        if (QuantumSystem.LinkShut(state, ctx.Catalog, host))
            return SimContext.Err("error.host.qkd");
        if (QuantumSystem.KeyStands(state, host))
            return SimContext.Err("error.host.key_auth");

        // The account name matches case-insensitively, but the password must match exactly. A
        // wrong login is not a rejection: it returns null after logging, marking the connection
        // hostile, adding trace noise and emitting LoginFailed.
        var account = host.FindAccount(cmd.Account);
        if (account == null || account.Password != cmd.Password)
        {
            ctx.AddLog(host, LogKind.AuthFailed, connection.Id, source, cmd.Account);
            connection.Hostile = true;
            TraceSystem.AddNoise(ctx, ctx.Balance.NoiseLoginFailed);
            ctx.Emit(new LoginFailed(host.Id, cmd.Account));
            return null;
        }

        connection.LoggedInAs = account.Name;
        connection.IsAdmin = account.IsAdmin;
        ctx.AddLog(host, LogKind.Login, connection.Id, source, account.Name);
        RememberCredential(state.Player, host.Id, account);
        ctx.Emit(new LoginSucceeded(host.Id, account.Name, account.IsAdmin));
        return null;
    }

    public static LocText? AlterRecord(SimContext ctx, AlterRecordCommand cmd)
    {
        var state = ctx.State;
        var connection = state.Connection;
        if (connection == null)
            return SimContext.Err("error.connection.none");
        var host = ctx.TargetHost;
        // All checks run before any change, so a rejection leaves the record, the connection and
        // the logs untouched. Requirements are an admin login, an existing record, a value from
        // the category's fixed list, and a proxy bypass that covers the host's ProxyLevel.
        if (!connection.IsAdmin)
            return SimContext.Err("error.host.admin_required");
        var record = host.FindRecord(cmd.RecordId);
        if (record == null)
            return SimContext.Err("error.host.no_such_record");
        if (!RecordValues.For(record.Category).Contains(cmd.Value))
            return SimContext.Err("error.host.bad_record_value");
        if (!ToolSystem.IsBypassed(ctx, ToolKind.ProxyBypass, host.ProxyLevel))
            return SimContext.Err("error.host.proxy");

        record.Value = cmd.Value;
        connection.Hostile = true;
        ctx.AddLog(host, LogKind.RecordChanged, connection.Id, SourceOf(connection), record.Subject);
        TraceSystem.AddNoise(ctx, ctx.Balance.NoiseRecord);
        ctx.Emit(new RecordAltered(host.Id, record.Id, record.Value));
        return null;
    }

    /// <summary>The host a reverse trace will land on if the rig is traced now: the one on the far end of the chain.</summary>
    public static string SourceOf(Net.Connection connection) =>
        connection.Route.Count > 1 ? connection.Route[^2] : "rig.player";

    /// <summary>Latest wins: saving a host's login again replaces the password already on file.</summary>
    public static void RememberCredential(Player player, string hostId, Account account)
    {
        // A credential is matched by host and account name, so at most one is kept per pair.
        var existing = player.FindCredential(hostId, account.Name);
        if (existing == null)
            player.Credentials.Add(new Credential { HostId = hostId, Account = account.Name, Password = account.Password });
        else
            existing.Password = account.Password;
    }

    /// <summary>
    /// This counts only a stored credential whose account is still admin on the host and whose
    /// stored password still equals the account's current one. If the password changes, the
    /// credential stops counting.
    /// </summary>
    public static bool HasAdmin(GameState state, Host host) => state.Player.Credentials.Any(c =>
        c.HostId == host.Id && host.FindAccount(c.Account) is { IsAdmin: true } a && a.Password == c.Password);

    /// <summary>
    /// Transfer speed factor in (0, 1]: falls off with the number of hops and the distance the route covers.
    /// 1 with no connection.
    /// </summary>
    public static double LatencyFactor(GameState state)
    {
        var c = state.Connection;
        if (c == null)
            return 1;

        // Distance is summed leg by leg, from the rig's coordinates through each hop in route
        // order.
        double km = 0;
        double fromLat = state.Rig.Latitude, fromLon = state.Rig.Longitude;
        foreach (var id in c.Route)
        {
            var h = state.World.Hosts[id];
            km += Net.Geo.DistanceKm(fromLat, fromLon, h.Latitude, h.Longitude);
            fromLat = h.Latitude;
            fromLon = h.Longitude;
        }
        const double EntropyPerRelay = 15;
        // For example, 2 hops covering 3000 km give lag = 30 + 20 = 50, and the factor is 1 /
        // 1.025 ≈ 0.976. Lag is never negative, so the factor stays at most 1.
        double lag = EntropyPerRelay * c.Route.Count + km / 150;
        return 1 / (1 + lag / 2000);
    }
}
