/*
 * Sealed IGameEvent record holding a host identifier, a numeric log identifier and a Clean flag.
 */
namespace Ralnoza.Core;

public sealed record LogScrubbed(string HostId, long LogId, bool Clean) : IGameEvent;
