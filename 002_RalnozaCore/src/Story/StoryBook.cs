namespace Ralnoza.Core.Story;

/// <summary>
/// One scripted mission: its id, the act it belongs to, and its number within that act.
/// </summary>
public sealed record MissionDef
{
    public required string Id { get; init; }
    /// <summary>
    /// Missions without an explicit act belong to act 1.
    /// </summary>
    public int Act { get; init; } = 1;
    /// <summary>
    /// Number is counted within the act, not across the whole story. It is 0 when unset.
    /// </summary>
    public int Number { get; init; }
}

/// <summary>
/// What moves the story: one of <see cref="StoryEventKind"/>, narrowed by a subject and/or detail
/// where that's meaningful. A narrower field that doesn't apply is null.
/// </summary>
public sealed record StoryTrigger
{
    public required StoryEventKind Event { get; init; }
    /// <summary>
    /// Subject and Detail are null when the event kind doesn't use them.
    /// </summary>
    public string? Subject { get; init; }
    public string? Detail { get; init; }
}

/// <summary>A lead picked up on a host: which host it belongs to, and what it's called there.</summary>
public sealed record FileRef
{
    /// <summary>
    /// A lead is identified by its host together with its name, so the same name on two hosts gives
    /// two leads.
    /// </summary>
    public required string OriginHostId { get; init; }
    public required string Name { get; init; }
}

/// <summary>
/// How long (story days) a flag has been held.
/// </summary>
public sealed record FlagAge
{
    public required string Flag { get; init; }
    /// <summary>
    /// Days is 0 when unset.
    /// </summary>
    public int Days { get; init; }
}

/// <summary>
/// How far along the rapport track a coworker sits.
/// </summary>
public sealed record RapportLevel
{
    public required string Coworker { get; init; }
    public int Amount { get; init; }
}

/// <summary>
/// Standing with a faction.
/// </summary>
public sealed record TrustLevel
{
    public required Faction Faction { get; init; }
    public int Amount { get; init; }
}
