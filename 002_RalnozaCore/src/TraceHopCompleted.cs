/*
 * Sealed IGameEvent record holding two integer counts, HopsTraced and HopsTotal, compared by
 * value.
 */
namespace Ralnoza.Core;

public sealed record TraceHopCompleted(int HopsTraced, int HopsTotal) : IGameEvent;
