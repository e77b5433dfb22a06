using System;
using System.Collections.Generic;
using Ralnoza.Core.Net;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Systems;

/// <summary>
/// A snapshot for the trace overlay.
/// </summary>
/// <param name="Active">Whether a trace is currently running.</param>
/// <param name="Fraction">How far through the trace we are, 0 to 1.</param>
/// <param name="SecondsLeft">How long until it finishes, at the current trace speed.</param>
/// <param name="HopsTraced">Relays already identified, 0 to <paramref name="HopsTotal"/>.</param>
/// <param name="HopsTotal">How many relays the trace will expose. Always at least 1 (the terminus counts).</param>
public readonly record struct TraceProgress(
    bool Active,
    double Fraction,
    double SecondsLeft,
    int HopsTraced,
    int HopsTotal);

/// <summary>
/// The alert meter and the watchdog systems that sit on top of <see cref="ConnectionSystem"/>. Actions
/// call <see cref="AddNoise"/>; <see cref="Tick"/> is called every frame while something is connected.
/// A trace that finishes closes the connection with <see cref="CloseReason.Traced"/>.
/// </summary>
public static class TraceSystem
{
    /// <summary>
    /// Adds alert from doing something illegal, and starts a trace if the meter tops out.
    /// Always quiet when nothing is connected, so an action can call this unconditionally.
    /// </summary>
    internal static void AddNoise(SimContext ctx, double amount)
    {
        // Non-positive amounts are ignored, so noise can never lower the alert.
        if (amount <= 0 || ctx.State.Connection is not Connection connection) return;
        var target = ctx.TargetHost;
        if (target.MonitorLevel <= 0) return;                               // nothing watches you
        if (QuantumSystem.Joined(ctx.State, ctx.Catalog)) return;           // the net doesn't see you

        // Noise scales with how closely the target is watched. A bypass tool matching the monitor
        // level then cuts it further.
        var noise = amount * ctx.Balance.MonitorSensitivity(target.MonitorLevel);
        if (ToolSystem.IsBypassed(ctx, ToolKind.MonitorBypass, target.MonitorLevel))
            noise *= ctx.Balance.MonitorBypassNoiseFactor;

        // Alert keeps rising after a trace starts. Only the first crossing of the threshold starts
        // the trace, so TraceStarted is emitted once per connection.
        connection.Alert += noise;
        if (!connection.TraceActive && connection.Alert >= ctx.Balance.AlertThreshold)
        {
            connection.TraceActive = true;
            connection.Hostile = true;
            ctx.Emit(new TraceStarted(connection.Id));
        }
    }

    /// <summary>Advances a running trace. Called every frame.</summary>
    internal static void Tick(SimContext ctx, double dt)
    {
        var state = ctx.State;
        if (state.Connection is not Connection connection || !connection.TraceActive) return;

        // The trace runs backwards from the last relay. With three relays, the hops are Route[2],
        // Route[1] and Route[0].
        var totalHops = Math.Max(1, connection.RelayCount);                 // one boundary per relay you're routed through.
        //                                                                     A direct connection has the terminus as the only hop.
        connection.HopSeconds += dt * ctx.Balance.TraceSpeed(ctx.TargetHost.MonitorLevel);
        // A long frame can complete several hops at once. Each completed hop emits its own event.
        while (connection.HopsTraced < totalHops)
        {
            var cost = HopSeconds(state, ctx.Catalog, connection, connection.HopsTraced);
            if (connection.HopSeconds < cost) break;
            connection.HopSeconds -= cost;
            connection.HopsTraced++;
            ctx.Emit(new TraceHopCompleted(connection.HopsTraced, totalHops));
        }
        if (connection.HopsTraced >= totalHops)
        {
            // The completion event and heat are raised while the connection is still open. The
            // disconnect comes last.
            ctx.Emit(new TraceCompleted(connection.Id));
            HeatSystem.Add(ctx, ctx.Balance.HeatTraceCompleted, "heat.reason.traced");
            ConnectionSystem.Disconnect(ctx, CloseReason.Traced);
        }
    }

    /// <summary>
    /// One hop's cost, in the same units <see cref="Tick"/> accumulates. A direct connection costs the
    /// flat direct trace; otherwise it's the relay <paramref name="hopIndex"/> steps back from the last
    /// relay, cheaper where you hold admin.
    /// </summary>
    private static double HopSeconds(GameState state, Catalog catalog, Connection connection, int hopIndex)
    {
        if (connection.RelayCount == 0) return catalog.Balance.DirectTraceSeconds;

        // hopIndex 0 is the relay nearest the target, and higher indices move toward the player.
        var host = state.World.Hosts[connection.Route[connection.RelayCount - 1 - hopIndex]];
        var seconds = catalog.Balance.HopResistSeconds(host.Kind);
        if (ConnectionSystem.HasAdmin(state, host)) seconds *= catalog.Balance.AdminHopFactor;
        return seconds;
    }

    /// <summary>How long a trace through <paramref name="connection"/> takes at current speed, start to terminus.</summary>
    public static double TotalSeconds(GameState state, Catalog catalog, Connection connection)
    {
        var hops = Math.Max(1, connection.RelayCount);
        var total = 0d;
        for (var i = 0; i < hops; i++)
            total += HopSeconds(state, catalog, connection, i);
        // Hop costs are summed in unscaled seconds, then divided by the target's trace speed to
        // give real time.
        return total / catalog.Balance.TraceSpeed(state.World.Hosts[connection.TargetHostId].MonitorLevel);
    }

    /// <summary>
    /// What a route's relays add to a trace's budget, for the scanner's reading of one: the flat
    /// <see cref="Balance.DirectTraceSeconds"/> for a route without relays, otherwise the sum of what
    /// each relay along <paramref name="route"/> is worth, the last entry (the target) left out.
    /// </summary>
    public static double RouteBufferSeconds(GameState state, Catalog catalog, IReadOnlyList<string> route)
    {
        // A route of one entry is only the target, so it is priced like a direct connection.
        if (route.Count <= 1) return catalog.Balance.DirectTraceSeconds;
        var seconds = 0d;
        for (var i = 0; i < route.Count - 1; i++)
        {
            // A route entry with no known host adds nothing to the buffer.
            if (!state.World.Hosts.TryGetValue(route[i], out var host)) continue;
            var cost = catalog.Balance.HopResistSeconds(host.Kind);
            if (ConnectionSystem.HasAdmin(state, host)) cost *= catalog.Balance.AdminHopFactor;
            seconds += cost;
        }
        return seconds;
    }

    /// <summary>Everything the status-strip trace indicator needs for the live connection's trace, if any.</summary>
    public static TraceProgress Progress(GameState state, Catalog catalog)
    {
        if (state.Connection is not Connection connection || !connection.TraceActive) return new TraceProgress(false, 0, 0, 0, 0);
        var total = Math.Max(1, connection.RelayCount);
        var speed = catalog.Balance.TraceSpeed(state.World.Hosts[connection.TargetHostId].MonitorLevel);
        // Elapsed is the leftover inside the current hop plus the full cost of every traced hop.
        // With hops of 10 and 20, one traced and 5 leftover, elapsed is 15 of 30, so Fraction is
        // 0.5.
        var elapsed = connection.HopSeconds;
        var totalSeconds = 0d;
        for (var i = 0; i < total; i++)
        {
            var hop = HopSeconds(state, catalog, connection, i);
            totalSeconds += hop;
            if (i < connection.HopsTraced) elapsed += hop;
        }
        // A trace with no cost reads as finished instead of dividing by zero.
        var fraction = totalSeconds <= 0 ? 1 : Math.Clamp(elapsed / totalSeconds, 0, 1);
        // SecondsLeft is scaled by speed like TotalSeconds and never goes negative.
        return new TraceProgress(true, fraction, Math.Max(0, (totalSeconds - elapsed) / speed), connection.HopsTraced, total);
    }
}
