/*
 * Immutable game event for a failed login, with the host id and the account tried.
 */
namespace Ralnoza.Core;

public sealed record LoginFailed(string HostId, string Account) : IGameEvent
{
}
