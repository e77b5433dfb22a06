/*
 * Record pairing a required Id with a trigger, a condition and an ordered list of effects.
 */
namespace Ralnoza.Core.Story;

public sealed record StoryBeat
{
    public required string Id { get; init; }
    public StoryTrigger On { get; init; }
    public StoryCondition When { get; init; } = new();
    public IReadOnlyList<StoryEffect> Then { get; init; } = Array.Empty<StoryEffect>();
}
