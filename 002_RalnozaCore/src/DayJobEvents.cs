using Ralnoza.Core.Time;

namespace Ralnoza.Core;

/// <summary>A phase transition. <c>Forced</c> marks a transition that was
/// forced rather than chosen.</summary>
public sealed record PhaseChanged(int Day, Phase Phase, bool Forced) : IGameEvent;

/// <summary>
/// Old and New are both carried, so a listener can work out the change without keeping earlier
/// state.
/// </summary>
public sealed record FatigueChanged(double Old, double New) : IGameEvent;

public sealed record WorkDayStarted(int Tickets, int Focus) : IGameEvent;

/// <summary><c>Correct</c> may be <c>null</c> when no correctness is
/// reported for the ticket.</summary>
public sealed record TicketResolved(string TicketId, DayJob.Approach Approach, bool? Correct) : IGameEvent;

/// <summary>
/// Performance is reported as whole numbers, unlike fatigue and suspicion, which are doubles.
/// </summary>
public sealed record PerformanceChanged(int Old, int New) : IGameEvent;

public sealed record SuspicionChanged(double Old, double New, string ReasonKey) : IGameEvent;

public sealed record SuspicionStageReached(int Stage) : IGameEvent;

/// <summary>
/// Salary is a long rather than an int, so larger amounts fit without overflow.
/// </summary>
public sealed record Promoted(int AccessLevel, long Salary) : IGameEvent;
