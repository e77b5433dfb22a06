/*
 * Sealed IGameEvent record pairing a host identifier with the ToolKind value stored as Bypass.
 */
namespace Ralnoza.Core;

public sealed record LayerBypassed(string HostId, ToolKind Bypass) : IGameEvent;
