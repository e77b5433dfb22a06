using Ralnoza.Core.Net;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Heat;

/// <summary>
/// What a case file shows: every open case and every exposed connection of the
/// night. It is only available while the rig owns a Case Feed tool.
/// </summary>
public sealed record CaseFile(
    IReadOnlyList<OpenCase> Cases,
    IReadOnlyList<NightExposure> Tonight);

/// <summary>
/// One case as the file sees it: not merely the day of the next step, but what
/// that step looks like, where the case stands, and the road it follows on paper.
/// </summary>
public sealed record OpenCase
{
    public required long Id { get; init; }
    public required string TargetHostId { get; init; }
    public required string CurrentHostId { get; init; }
    public required int NextStepDay { get; init; }
    public required CaseForecast NextStep { get; init; }
    // The whole trail: one hop per host, target first, the rig last if the
    // logs lead back to it. Links show what the logs claim, not what is true.
    public required IReadOnlyList<TrailHop> Trail { get; init; }
    /// <summary>
    /// An empty trail never reaches the rig.
    /// </summary>
    public bool ReachesRig => Trail.Count > 0 && Trail[^1].LeadsToRig;
    // The forecast day the case reaches the rig, or null if its trail goes cold.
    public int? IdentifiedOnDay { get; init; }
    public double Heat { get; init; }
}

/// <summary>
/// One night as the file sees it: which host it hit, what the verdict is, and how
/// many hostile entries its log holds, without waiting for the next day rollover.
/// </summary>
public sealed record NightExposure
{
    public required long ConnectionId { get; init; }
    public required string TargetHostId { get; init; }
    public required ExposureVerdict Verdict { get; init; }
    public int HostileEntries { get; init; }
    // The night's whole trail, same shape as OpenCase.Trail.
    public required IReadOnlyList<TrailHop> Trail { get; init; }
    public bool ReachesRig => Trail.Count > 0 && Trail[^1].LeadsToRig;
}

public static class CaseFiles
{
    /// <summary>
    /// Builds the file, or returns null when the rig owns no Case Feed tool.
    /// </summary>
    public static CaseFile? Build(GameState state, Catalog catalog)
    {
        // Without a Case Feed tool nothing is computed, not even the trails.
        if (ToolLibrary.BestOwned(state.Rig, catalog, ToolKind.CaseFeed) is null)
            return null;

        // Cases keep the order of state.Investigations.
        var cases = state.Investigations.Select(i => new OpenCase
        {
            Id = i.Id,
            TargetHostId = i.TargetHostId,
            CurrentHostId = i.CurrentHostId,
            NextStepDay = i.NextStepDay,
            NextStep = Ralnoza.Core.Systems.InvestigationSystem.Peek(state, i).Item1,
            Trail = Trail(state, i.TargetHostId, i.ConnectionId, i.CurrentHostId),
            IdentifiedOnDay = IdentifiedOn(state, catalog, i),
            Heat = i.HeatCaused,
        }).ToList();

        var tonight = state.NightConnections.Select(rec => new NightExposure
        {
            ConnectionId = rec.ConnectionId,
            TargetHostId = rec.TargetHostId,
            Verdict = Ralnoza.Core.Systems.InvestigationSystem.Verdict(state, rec),
            HostileEntries = state.World.Hosts[rec.TargetHostId].Logs.Count(l => l.ConnectionId == rec.ConnectionId && l.IsHostile),
            Trail = Trail(state, rec.TargetHostId, rec.ConnectionId, null),
        }).ToList();

        return new CaseFile(cases, tonight);
    }

    /// <summary>
    /// The whole road from a target host back toward the crew's rig, one link at a
    /// time, capped at the host count so a cycle cannot spin forever.
    /// <paramref name="investigatorsAt"/> marks the host of an active case's current
    /// station (null for a night) so the trail can show where the case is on it.
    /// </summary>
    private static List<TrailHop> Trail(GameState state, string targetHostId, long connectionId, string? investigatorsAt)
    {
        var trail = new List<TrailHop>();
        var at = targetHostId;
        // The bound is inclusive, so a trail can hold one hop more than there are hosts before a
        // cycle stops it.
        for (var hop = 0; hop <= state.World.Hosts.Count; hop++)
        {
            // An unknown host ends the trail quietly; the hop is not added, so the trail may be
            // empty.
            if (!state.World.Hosts.TryGetValue(at, out var host)) break;
            var link = Ralnoza.Core.Systems.InvestigationSystem.LinkOf(host, connectionId);
            var kind = link == null ? TrailLink.Missing
                : !link.Gap ? TrailLink.Intact
                : link.GapExamined ? TrailLink.GapExamined : TrailLink.Gap;
            // What the answering log *claims* - not whether it is true.
            var leadsToRig = link?.FromHostId == "rig.player";
            // The last hop added is the one whose link is missing or claims the rig, which is what
            // ReachesRig reads.
            trail.Add(new TrailHop(at, kind, leadsToRig, at == investigatorsAt));
            if (link == null || leadsToRig) break;
            at = link.FromHostId;
        }
        return trail;
    }

    /// <summary>
    /// The day this investigation's line will reach the rig at its normal pace:
    /// walks the road from the case's current host, adding GapDelayDays for each
    /// unexamined gap and a day per link. Null when the trail breaks off or never
    /// arrives at the rig.
    /// </summary>
    private static int? IdentifiedOn(GameState state, Catalog catalog, Investigation investigation)
    {
        var at = investigation.CurrentHostId;
        var day = investigation.NextStepDay;
        var examined = new HashSet<long>();
        // Each link can be visited twice, once to pay its gap delay and once to follow it, hence
        // twice the host count.
        for (var step = 0; step <= 2 * state.World.Hosts.Count; step++)
        {
            if (!state.World.Hosts.TryGetValue(at, out var host)) return null;
            var link = Ralnoza.Core.Systems.InvestigationSystem.LinkOf(host, investigation.ConnectionId);
            if (link == null) return null;
            // The examined set makes a gap cost its delay only once; the loop then revisits the
            // same host and follows the link.
            if (link.Gap && !link.GapExamined && examined.Add(link.Id))
            {
                day += catalog.Balance.GapDelayDays;
                // The gap's delay replaces that step's day, so a gap link costs GapDelayDays plus
                // one day once followed.
                continue;
            }
            if (link.FromHostId == "rig.player")
                return day;
            at = link.FromHostId;
            day++;
        }
        return null;
    }
}

/// <summary>An investigation in progress.</summary>
public sealed class Investigation
{
    public long Id { get; set; }
    public string TargetHostId { get; set; } = "";
    /// <summary>
    /// Empty until set, which TryGetValue treats as an unknown host.
    /// </summary>
    public string CurrentHostId { get; set; } = "";     // start of the next link to verify
    public long ConnectionId { get; set; }
    public int NextStepDay { get; set; }                // the day the next link lands
    public double HeatCaused { get; set; }
}
