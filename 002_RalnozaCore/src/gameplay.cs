/*
 * Declares sealed positional records that implement IGameEvent, one for each kind of gameplay
 * change, each holding only the values that describe it; because they are records, two events with
 * equal fields compare equal.
 */
using Ralnoza.Core.Economy;

namespace Ralnoza.Core;

public sealed record RapportChanged(string CoworkerId, int Old, int New) : IGameEvent;
/// <summary>
/// Has no fields, so every Fired instance equals every other.
/// </summary>
public sealed record Fired() : IGameEvent;
public sealed record RentPaid(long Paid, long Shortfall) : IGameEvent;
public sealed record CreditsChanged(long Clean, long Dirty) : IGameEvent;
public sealed record SalaryPaid(long Amount) : IGameEvent;
public sealed record PartOrdered(string PartId, int ArrivesDay) : IGameEvent;
public sealed record PartDelivered(string PartId) : IGameEvent;
public sealed record PartInstalled(string PartId, string ReplacedPartId) : IGameEvent;
public sealed record SoftwareBought(string ToolId) : IGameEvent;
public sealed record LaunderingStarted(long Amount, LaunderingMethod Method, int ReadyDay) : IGameEvent;
public sealed record LaunderingCompleted(long AmountIn, long AmountOut) : IGameEvent;
