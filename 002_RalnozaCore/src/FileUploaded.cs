/*
 * Sealed IGameEvent record pairing a host identifier with a file name; equality compares both
 * fields.
 */
namespace Ralnoza.Core;

public sealed record FileUploaded(string HostId, string FileName) : IGameEvent;
