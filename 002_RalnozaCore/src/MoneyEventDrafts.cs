namespace Ralnoza.Core;

/// <summary>
/// A heat band boundary was crossed deliberately — every boundary has a
/// named in-fiction meaning the moment it happens.
/// </summary>
public sealed record HeatStageReached(int Stage) : IGameEvent;

/// <summary>
/// The player settled a fine. Emitted by the verb, not the resolver —
/// the resolver recreates no progress (design doc §6); the sim owns the
/// pre/post heat snapshot and the pay-gate month accounting.
/// </summary>
public sealed record FinePaid(long Amount) : IGameEvent;

/// <summary>
/// An evidence dump rendered intact — fragments destroyed, recovery
/// files destroyed, none compromised, none exfiltratable afterward
/// (Mechanics §5.1).
/// </summary>
public sealed record EvidenceSeized(int Parts, int Files) : IGameEvent;

/// <summary>
/// Terminal outcome, emitted once at the end. The presentation layer
/// switches on the variant to choose the ending state — the sim never
/// decides what game-over looks like.
/// </summary>
public sealed record GameEnded(GameOutcome Outcome) : IGameEvent;
