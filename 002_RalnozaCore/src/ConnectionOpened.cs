/*
 * Immutable game event with the id of the opened connection and its Route as a read-only list of
 * strings.
 */
using System.Collections.Generic;

namespace Ralnoza.Core;

public sealed record ConnectionOpened(long ConnectionId, IReadOnlyList<string> Route) : IGameEvent
{
}
