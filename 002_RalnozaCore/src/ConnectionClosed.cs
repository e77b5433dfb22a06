/*
 * Immutable game event with the id of the connection that closed and the CloseReason.
 */
namespace Ralnoza.Core;

public sealed record ConnectionClosed(long ConnectionId, CloseReason Reason) : IGameEvent
{
}
