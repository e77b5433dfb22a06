/*
 * Immutable game event ending a tool run, with run and tool ids, a success flag and a LocText
 * message.
 */
using Ralnoza.Core.Loc;

namespace Ralnoza.Core;

public sealed record ToolFinished(long RunId, string ToolId, bool Success, LocText Message) : IGameEvent
{
}
