/*
 * Sealed IGameEvent record holding only a numeric connection identifier, compared by value.
 */
namespace Ralnoza.Core;

public sealed record TraceStarted(long ConnectionId) : IGameEvent;
