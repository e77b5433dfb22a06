namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Heat;
using Ralnoza.Core.Net;
using Ralnoza.Core.World;

/// <summary>
/// Traces, one hop per night and one case file each.
///
/// A hostile connection left behind on its target opens a case file, which walks back along the
/// recorded links one hop per night until it reaches the player's rig or the trail ends.
/// </summary>
internal static class InvestigationSystem
{
    /// <summary>Resolve the investigations that came due today, then close out the day if nothing was seen.</summary>
    public static void Overnight(SimContext ctx, int newDay)
    {
        var s = ctx.State;
        var anyChargeableActivity = false;

        // Cases already open take their next step.
        foreach (var inv in s.Investigations.ToList())
        {
            // A delayed case sits out until its NextStepDay comes round.
            if (inv.NextStepDay > newDay) continue;
            anyChargeableActivity |= Step(ctx, inv, newDay);
        }

        // Connections made today open a case file where they were left behind.
        foreach (var link in s.NightConnections)
        {
            var host = s.World.Hosts[link.TargetHostId];
            var verdict = Verdict(s, link);
            if (verdict != ExposureVerdict.WillOpenCase) continue;
            var inv = new Investigation
            {
                Id = s.NextId(), ConnectionId = link.ConnectionId,
                TargetHostId = host.Id, CurrentHostId = host.Id, NextStepDay = newDay + 1
            };
            s.Investigations.Add(inv);
            anyChargeableActivity = true;
            ctx.Emit(new InvestigationOpened(inv.Id, host.Id));
            // Opening heat is charged to the case so it can be returned if the case goes cold.
            Charge(ctx, inv, ctx.Balance.HeatInvestigationOpened, "heat.reason.investigation_opened");
        }
        // Each connection is judged only on the night after it was made.
        s.NightConnections.Clear();

        // Quantum audit activity also counts against a quiet day.
        anyChargeableActivity |= QuantumSystem.Audit(ctx);

        // A day with no connections and no case activity is a day off your back.
        if (!anyChargeableActivity)
            HeatSystem.Add(ctx, -ctx.Balance.HeatDecayPerQuietDay, "heat.reason.quiet_day");
    }

    /// <summary>Attribute fresh Heat to a case the player caused, so a case that goes cold returns it.</summary>
    private static void Charge(SimContext ctx, Investigation investigation, double amount, string reasonKey)
    {
        var before = ctx.State.Player.Heat;
        HeatSystem.Add(ctx, amount, reasonKey);
        // Only the increase actually applied is recorded, so clamping at 100 is not refunded
        // later.
        investigation.HeatCaused += Math.Max(0, ctx.State.Player.Heat - before);
    }

    public static ExposureVerdict Verdict(GameState s, ConnectionRecord record)
    {
        var host = s.World.Hosts[record.TargetHostId];
        // These checks come in order: ignored hosts, then contract authorisation, then evidence.
        if (host.NoInvestigation) return ExposureVerdict.NobodyLooks;
        if (ContractSystem.IsAuthorised(s, host.Id)) return ExposureVerdict.Authorised;

        var hostile = host.Logs.Any(l => l.ConnectionId == record.ConnectionId && l.IsHostile);
        if (!hostile) return ExposureVerdict.NoEvidence; // the player left nothing hostile behind

        // A hostile log with no recorded source identifies the player at once instead of opening a
        // trail.
        return LinkOf(host, record.ConnectionId) == null ? ExposureVerdict.Identified : ExposureVerdict.WillOpenCase;
    }

    /// <summary>The log entry recording where a connection came from, or null where the trail ends.</summary>
    public static LogEntry? LinkOf(Host host, long connectionId) =>
        host.Logs.FirstOrDefault(l => l.Kind == LogKind.Connection && l.ConnectionId == connectionId);

    /// <summary>What tonight's work will turn up, without doing it.</summary>
    public static (CaseForecast Forecast, LogEntry? Link) Peek(GameState s, Investigation investigation)
    {
        var here = s.World.Hosts[investigation.CurrentHostId];
        var link = LinkOf(here, investigation.ConnectionId);
        if (link == null) return (CaseForecast.GoesCold, null);

        // A gap in the continuity: travel stalls while it is looked into
        if (link.Gap && !link.GapExamined) return (CaseForecast.Delayed, link);

        return (link.FromHostId == "rig.player" ? CaseForecast.Identified : CaseForecast.Advance, link);
    }

    /// <summary>One night of case-file work. Returns true if this investigation represents player activity.</summary>
    private static bool Step(SimContext ctx, Investigation investigation, int newDay)
    {
        var s = ctx.State;
        var here = investigation.CurrentHostId;
        var (forecast, link) = Peek(s, investigation);

        switch (forecast)
        {
            case CaseForecast.GoesCold:
                s.Investigations.Remove(investigation);
                ctx.Emit(new InvestigationWentCold(investigation.Id, here));
                // the file closes when they stop looking: its pressure is gone with it
                HeatSystem.Add(ctx, -investigation.HeatCaused, "heat.reason.case_closed");
                return false;

            case CaseForecast.Delayed:
                // The gap is examined once; the next step waits until that is done.
                link!.GapExamined = true;
                investigation.NextStepDay = newDay + ctx.Balance.GapDelayDays;
                ctx.Emit(new InvestigationDelayed(investigation.Id, here));
                return false;

            case CaseForecast.Identified:
                s.Investigations.Remove(investigation);
                ctx.Emit(new PlayerIdentified(investigation.Id, investigation.TargetHostId));
                // Identification heat is not charged to the case, since the case closes here.
                HeatSystem.Add(ctx, ctx.Balance.HeatIdentified, "heat.reason.identified");
                return true;

            default:
                investigation.CurrentHostId = link!.FromHostId;
                investigation.NextStepDay = newDay + 1;
                ctx.Emit(new InvestigationAdvanced(investigation.Id, link.FromHostId));
                Charge(ctx, investigation, ctx.Balance.HeatInvestigationAdvanced, "heat.reason.investigation_advanced");
                return true;
        }
    }
}
