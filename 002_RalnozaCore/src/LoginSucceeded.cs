/*
 * Immutable game event for a successful login on a host account, where IsAdmin flags admin rights.
 */
namespace Ralnoza.Core;

public sealed record LoginSucceeded(string HostId, string Account, bool IsAdmin) : IGameEvent
{
}
