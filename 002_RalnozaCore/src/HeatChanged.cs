using Ralnoza.Core;

namespace Ralnoza.Core;

/// <summary>
/// The world's heat moved for a cause. Every increment names its
/// reason. The reason rides through to stage events, notices and
/// memory so the player hears what fed them —
/// "exfiltration", "needle work", "the Agent". That is the fairness
/// substrate: a gauge climbing without account is a machine on your
/// shoulder; a gauge that says why is a system that was fair.
/// </summary>
public sealed record HeatChanged(double Old, double New, string ReasonKey) : IGameEvent;
