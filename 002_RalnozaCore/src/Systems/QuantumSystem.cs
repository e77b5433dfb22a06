namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Loc;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

/// <summary>
/// QUANTUM — the quantum rig. Qubits are either rented for the night
/// (<c>acquire qpu &lt;n&gt;</c>, usable at once, lost when the night ends) or
/// come from an own rig built from fridge, control and QPU parts. The
/// entangler is a tool run on the current connection; while it holds, the
/// quantum link of the target host is joined.
/// </summary>
static class QuantumSystem
{
    /// <summary>Qubits on loan tonight — 0 once the night rolls.</summary>
    public static int Rented(GameState state) => state.Qpu is { } q && q.Day == state.Clock.Day && state.Clock.Phase == Phase.Night ? q.Qubits : 0;

    /// <summary>
    /// Qubits in the own rig, 0 while fridge or control is not installed —
    /// the QPU part alone stands for nothing.
    /// </summary>
    public static int Own(GameState state, Catalog catalog)
    {
        // A rig missing the fridge or the control reads as zero qubits whatever QPU part is
        // fitted.
        var installed = state.Rig.Installed;
        if (!installed.ContainsKey(RigSlot.QpuFridge) || !installed.ContainsKey(RigSlot.QpuControl)) return 0;
        return installed.TryGetValue(RigSlot.Qpu, out var partId) && catalog.Parts.TryGetValue(partId, out var part) ? part.Qubits : 0;
    }

    /// <summary>Qubits in hand — the larger of own and rented.</summary>
    public static int Qubits(GameState state, Catalog catalog) => Math.Max(Rented(state), Own(state, catalog));

    /// <summary>At home QPU-runs are free (quantumJob) — home rig only.</summary>
    public static bool RunsAtHome(GameState state, Catalog catalog) => Own(state, catalog) is var o && o > 0 && o >= Rented(state);

    /// <summary>Rental price by size, in clean credits.</summary>
    public static long Price(Balance balance, int qubits) => qubits * balance.QpuCreditsPerQubit;

    /// <summary>
    /// Quantum key that has not been factored yet — the host needs qubits and
    /// its key is not among the player's broken keys.
    /// </summary>
    public static bool KeyStands(GameState state, Host host) =>
        host.KeyQubits > 0 && !state.Player.BrokenKeys.Contains(host.Id);

    /// <summary>
    /// <c>acquire qpu &lt;n&gt;</c>: at night, one of the allowed sizes, priced
    /// upfront in clean credits. The new rent replaces the old — only the
    /// difference is owed; a size not above the qubits in hand is refused.
    /// </summary>
    public static LocText? Rent(SimContext ctx, RentQpuCommand cmd)
    {
        var state = ctx.State;
        if (state.Clock.Phase != Phase.Night) return SimContext.Err("error.phase.night_only");
        if (!Balance.QpuSizes.Contains(cmd.Qubits)) return SimContext.Err("error.qpu.size");
        var own = Qubits(state, ctx.Catalog);
        // Sizes the player already holds, owned or rented, are refused, so the price below is
        // always for a step up.
        if (cmd.Qubits <= own) return SimContext.Err("error.qpu.already", ("qubits", own));
        // Only the step up is charged: with 100 credits a qubit, moving from a 4-qubit to an
        // 8-qubit rent costs 800 - 400 = 400. Rented reads 0 on a new night, so the full price is
        // owed then.
        var price = Price(ctx.Balance, cmd.Qubits) - Price(ctx.Balance, Rented(state));
        if (state.Player.CleanCredits < price) return SimContext.Err("error.qpu.clean_funds", ("price", price));
        state.Player.CleanCredits -= price;
        // The new lease replaces the old one outright and is stamped with today, which Rented
        // checks against the clock.
        state.Qpu = new QpuLease { Qubits = cmd.Qubits, Day = state.Clock.Day };
        // The QPU ledger host becomes known to the player.
        if (state.World.QpuLedgerHostId is { } ledger && state.World.Hosts.ContainsKey(ledger))
        {
            state.Player.KnownHosts.Add(ledger);
        }
        ctx.Emit(new QpuRented(cmd.Qubits, price));
        ctx.Emit(new CreditsChanged(state.Player.CleanCredits, state.Player.DirtyCredits));
        return null;
    }

    /// <summary>
    /// A factored quantum key: the key stays factored for good, the host's
    /// logins are remembered, and the job is booked on the ledger host.
    /// </summary>
    public static void KeyFactored(SimContext ctx, Host host)
    {
        var state = ctx.State;
        // BrokenKeys is the store KeyStands reads, so from here on this host's key never asks for
        // qubits again.
        state.Player.BrokenKeys.Add(host.Id);
        foreach (var a in host.Accounts) ConnectionSystem.RememberCredential(state.Player, host.Id, a);
        ctx.Emit(new KeyBroken(host.Id));
        BookJob(ctx, host);
    }

    /// <summary>
    /// Books a <c>quantumJob</c> on the QPU ledger host — only when the run
    /// does not stand on the home rig; home runs leave no trace there.
    /// </summary>
    public static void BookJob(SimContext ctx, Host host)
    {
        var state = ctx.State;
        // When the own rig is at least as large as the rent, the job leaves no ledger entry and so
        // adds nothing to the next audit.
        if (RunsAtHome(state, ctx.Catalog)) return;
        if (state.World.QpuLedgerHostId is { } ledger && state.World.Hosts.TryGetValue(ledger, out var landlord))
        {
            // With no connection the job is booked under connection id 0.
            ctx.AddLog(landlord, LogKind.QuantumJob, state.Connection?.Id ?? 0, "rig.player", host.Address);
        }
    }

    /// <summary>The connection's entangler run, while it exists.</summary>
    static RunningTool? JoinRun(GameState state, Catalog catalog)
    {
        // The entangler only counts on a live connection; without one the link reads as neither
        // joined nor joining.
        if (state.Connection == null) return null;
        return state.RunningTools.FirstOrDefault(t =>
            catalog.Tools.TryGetValue(t.ToolId, out var d) && d.Kind == ToolKind.Entangler);
    }

    /// <summary>The link is up (entangler Holding).</summary>
    public static bool Joined(GameState state, Catalog catalog) => JoinRun(state, catalog) is { State: ToolRunState.Holding };

    /// <summary>The link is coming up — entangling is on, not yet Holding.</summary>
    public static bool Joining(GameState state, Catalog catalog) => JoinRun(state, catalog) is { State: ToolRunState.Working };

    /// <summary>
    /// A QKD-locked host reads its link closed unless the connection targets
    /// this host and the entangler holds. Hosts without the lock are never shut.
    /// </summary>
    public static bool LinkShut(GameState state, Catalog catalog, Host host) =>
        host.QkdLocked && (state.Connection?.TargetHostId != host.Id || !Joined(state, catalog));

    /// <summary>Qubit housekeeping: the joined entangler holds what it needs.</summary>
    public static int HeldQubits(GameState state, Catalog catalog) => JoinRun(state, catalog) == null ? 0 : catalog.Balance.EntangleQubits;

    /// <summary>Qubits not held by the join (informational for sim events).</summary>
    public static int FreeQubits(GameState state, Catalog catalog) => Math.Max(0, Qubits(state, catalog) - HeldQubits(state, catalog));

    /// <summary>
    /// Seconds left inside the grace window for this link.
    /// </summary>
    public static double LinkSecondsLeft(GameState state, Catalog catalog, string linkId) =>
        Math.Max(0, catalog.Balance.LinkWindowSeconds - state.LinkSecondsUsed.GetValueOrDefault(linkId));

    public static bool Severed(GameState state, string hostId) => state.SeveredHosts.Contains(hostId);

    /// <summary>
    /// The first node on the route before the target that shares the target's
    /// QKD link, is not locked and is held with admin rights.
    /// </summary>
    public static Host? HeldNode(GameState state, Core.Net.Connection connection, Host target) =>
        target.QkdLink == null
            ? null
            : connection.Route.Take(connection.Route.Count - 1)
                .Select(id => state.World.Hosts[id])
                .FirstOrDefault(h => !h.QkdLocked && h.QkdLink == target.QkdLink && ConnectionSystem.HasAdmin(state, h));

    /// <summary>
    /// Joining the link marks the connection hostile; with no grace left the
    /// link is exposed at once.
    /// </summary>
    public static void JoinLink(SimContext ctx, Host host)
    {
        // Callers must have a connection; this throws on null.
        ctx.State.Connection!.Hostile = true;
        // A host without a QKD link gets no grace at all, so joining it exposes the link at once.
        var left = host.QkdLink is { } l ? LinkSecondsLeft(ctx.State, ctx.Catalog, l) : 0;
        ctx.Emit(new LinkJoined(host.Id, left));
        if (left <= 0) Expose(ctx, host);
    }

    /// <summary>
    /// The entangler stopped — the login and admin rights go with it and the
    /// connection's tools stop.
    /// </summary>
    public static void LeaveLink(SimContext ctx)
    {
        var state = ctx.State;
        if (state.Connection is not { } connection || ctx.TargetHost is not { } host) return;
        connection.LoggedInAs = null;
        connection.IsAdmin = false;
        ToolSystem.StopConnectionTools(ctx);
        ctx.Emit(new LinkLeft(host.Id));
    }

    /// <summary>An exposed link starts a trace unless one is already running.</summary>
    static void Expose(SimContext ctx, Host host)
    {
        var connection = ctx.State.Connection!;
        ctx.Emit(new LinkExposed(host.Id));
        // A running trace is left as it is, so exposing twice never restarts it or emits a second
        // TraceStarted.
        if (connection.TraceActive) return;
        connection.TraceActive = true;
        connection.Hostile = true;
        ctx.Emit(new TraceStarted(connection.Id));
    }

    /// <summary>
    /// Grace maths for the current session's QKD link: used seconds grow by
    /// <paramref name="dt"/>; reaching the window exposes the link.
    /// </summary>
    public static void Tick(SimContext ctx, double dt)
    {
        var state = ctx.State;
        // Grace only drains while the entangler holds, so seconds spent joining are free.
        if (!Joined(state, ctx.Catalog) || ctx.TargetHost is not { } host || host.QkdLink is not { } linkId) return;
        var max = ctx.Balance.LinkWindowSeconds;
        var used = state.LinkSecondsUsed.GetValueOrDefault(linkId);
        // Once the window is spent the link has been exposed already; returning here keeps Expose
        // from firing on every tick.
        if (used >= max) return;
        used += dt;
        // The small margin lets float sums such as 0.1 added many times still reach the window
        // instead of stopping just short of it.
        if (used + 1e-9 >= max)
        {
            // Used seconds are clamped to the window, so LinkSecondsLeft reads exactly 0 and never
            // goes negative.
            state.LinkSecondsUsed[linkId] = max;
            Expose(ctx, host);
            return;
        }

        // Grace is kept per link id, not per host, so every host sharing a link draws on one
        // window.
        state.LinkSecondsUsed[linkId] = used;
    }

    /// <summary>Sever: the host is marked severed, heat rises, the connection drops.</summary>
    public static void Sever(SimContext ctx, Host host)
    {
        var state = ctx.State;
        // Heat is added on every sever, even when the host was already marked.
        if (!state.SeveredHosts.Contains(host.Id)) state.SeveredHosts.Add(host.Id);
        ctx.Emit(new LinkSevered(host.Id));
        HeatSystem.Add(ctx, ctx.Balance.HeatCollapse, "heat.reason.link_severed");
        // Disconnecting comes last, after the event and heat, so both are recorded while the
        // connection still stands.
        ConnectionSystem.Disconnect(ctx, CloseReason.Severed);
    }

    /// <summary>Night: the lease returns.</summary>
    public static void EndNight(SimContext ctx)
    {
        ctx.State.Qpu = null;
        // Link grace and severed marks last only for one night; each new night starts with full
        // windows.
        ctx.State.LinkSecondsUsed.Clear();
        ctx.State.SeveredHosts.Clear();
    }

    /// <summary>
    /// The ledger audit: every <c>quantumJob</c> is pulled off the ledger host,
    /// the ungapped ones booked as heat each. Returns true when any counted.
    /// </summary>
    public static bool Audit(SimContext ctx)
    {
        var state = ctx.State;
        if (state.World.QpuLedgerHostId is not { } ledger || !state.World.Hosts.TryGetValue(ledger, out var qc)) return false;
        // Gapped entries add no heat, but they are still cleared by the next line.
        var count = qc.Logs.Count(l => l.Kind == LogKind.QuantumJob && !l.Gap);
        // All quantum jobs are removed, so each job is counted by at most one audit.
        qc.Logs.RemoveAll(l => l.Kind == LogKind.QuantumJob);
        if (count == 0) return false;
        // Heat grows linearly: three ungapped jobs cost three times HeatQpuJob.
        HeatSystem.Add(ctx, count * ctx.Balance.HeatQpuJob, "heat.reason.qpu_audit");
        return true;
    }
}
