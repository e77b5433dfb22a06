using Jint;
using Jint.Native.Promise;

namespace Ralnoza.Scripting;

/// One script instance. Each run is self-contained: its own engine, its own
/// output, its own wake-ups.
public sealed class ScriptRun
{
    internal ScriptRun(long id, string name)
    {
        Id = id;
        Name = name;
    }

    public long Id { get; }
    public string Name { get; }
    public ScriptState State { get; internal set; } = ScriptState.Running;
    public string? Error { get; internal set; }

    /// 1-based, in the script.
    public int? ErrorLine { get; internal set; }

    public List<string> Output { get; } = [];

    internal Engine? Engine;

    /// In-game work a run is waiting on, by the running tool's id.
    internal readonly Dictionary<long, PendingTool> Tools = [];

    /// Promises for wake-up ticks, oldest first.
    internal readonly List<PendingSleep> Sleeps = [];
}

internal sealed record PendingTool(ManualPromise Promise, Ralnoza.Core.ToolKind Kind, string Arg);

internal sealed record PendingSleep(ManualPromise Promise, long WakeTick);
