/*
 * Sealed IGameEvent record pairing a host identifier with a file name; equality compares both
 * fields.
 */
namespace Ralnoza.Core;

public sealed record FileDeleted(string HostId, string FileName) : IGameEvent;
