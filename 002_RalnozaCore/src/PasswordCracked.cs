/*
 * Immutable game event carrying the host id, the account and its cracked password, all as plain
 * strings.
 */
namespace Ralnoza.Core;

public sealed record PasswordCracked(string HostId, string Account, string Password) : IGameEvent
{
}
