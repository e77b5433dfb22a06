/*
 * Sealed IGameEvent record holding a host identifier, a record identifier and a string value.
 */
namespace Ralnoza.Core;

public sealed record RecordAltered(string HostId, string RecordId, string Value) : IGameEvent;
