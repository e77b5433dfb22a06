/*
 * Immutable game event for a stopped tool run with only the run and tool ids, lacking
 * ToolFinished's success flag and message.
 */
namespace Ralnoza.Core;

public sealed record ToolStopped(long RunId, string ToolId) : IGameEvent
{
}
