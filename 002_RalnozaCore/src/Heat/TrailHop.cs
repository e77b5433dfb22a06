namespace Ralnoza.Core.Heat;

/// <summary>One host the investigator works through on their way up the trail.</summary>
public sealed record TrailHop(string HostId, TrailLink Link, bool LeadsToRig, bool InvestigatorsHere);
