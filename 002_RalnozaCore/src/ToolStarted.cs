/*
 * Immutable game event for a tool run starting, keyed by run id, with the tool id and one string
 * argument.
 */
namespace Ralnoza.Core;

public sealed record ToolStarted(long RunId, string ToolId, string Arg) : IGameEvent
{
}
