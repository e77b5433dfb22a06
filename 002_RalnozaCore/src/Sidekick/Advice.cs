using Ralnoza.Core.Loc;

namespace Ralnoza.Core.Sidekick;

/// <summary>
/// A piece of senior-engineer coaching: one diagnosis line and the concrete next
/// steps.
/// </summary>
public sealed record Advice(LocText Say, IReadOnlyList<string> Actions);
