namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Loc;
using Ralnoza.Core.World;

/// <summary>
/// One command's execution: mutable state, the catalog, and the event sink.
/// </summary>
sealed class SimContext(GameState state, Catalog catalog, List<IGameEvent> sink)
{
    public GameState State { get; } = state;
    public Catalog Catalog { get; } = catalog;
    public Balance Balance => Catalog.Balance;
    /// <summary>
    /// The connection's target must be in the world; the indexer throws on an unknown id.
    /// </summary>
    public Host? TargetHost => State.Connection is { } c ? State.World.Hosts[c.TargetHostId] : null;
    /// <summary>
    /// This is the live sink list, not a copy, so later Emit calls show up in it.
    /// </summary>
    public IReadOnlyList<IGameEvent> Events => sink;
    public void Emit(IGameEvent e) => sink.Add(e);
    public static LocText Err(string key, params (string, object?)[] args) => LocText.Of(key, args);

    /// <summary>
    /// Appends a log entry to the host's log, stamped with a fresh id and the
    /// current day.
    /// </summary>
    public void AddLog(Host host, LogKind kind, long connectionId, string fromHostId, string subject = "") =>
        host.Logs.Add(new LogEntry
        {
            Id = State.NextId(),
            Day = State.Clock.Day,
            Kind = kind,
            ConnectionId = connectionId,
            FromHostId = fromHostId,
            Subject = subject,
        });
}
