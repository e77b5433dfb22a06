/*
 * Immutable game event naming, by its string id, the host that was scanned.
 */
namespace Ralnoza.Core;

public sealed record HostScanned(string HostId) : IGameEvent
{
}
