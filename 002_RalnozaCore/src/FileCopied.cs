/*
 * Sealed record implementing IGameEvent; carries a host identifier and a file name, compared by
 * value.
 */
namespace Ralnoza.Core;

public sealed record FileCopied(string HostId, string FileName) : IGameEvent;
