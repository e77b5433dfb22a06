using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralnoza.Core.Persistence;

namespace Ralnoza.Core.Recording;

/// <summary>One committed command, stamped with when the clock saw it.</summary>
public sealed record RecordedCommand
{
    public long Tick { get; init; }
    public string Type { get; init; } = "";
    public string Data { get; init; } = "{}";
    public bool Ok { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Type and Data both come from the runtime type, so a command's subclass fields are kept, not
    /// just the interface's.
    /// </summary>
    public static RecordedCommand From(long tick, ICommand command, CommandResult result) => new()
    {
        Tick = tick,
        Type = command.GetType().Name,
        Data = JsonSerializer.Serialize(command, command.GetType(), Options),
        Ok = result.Ok,
        Error = result.Error?.Key,
    };

    public ICommand ToCommand()
    {
        if (!CommandTypes.TryGetValue(Type, out var type))
            throw new SaveFormatException($"Unknown command in recording: {Type}");
        try
        {
            // JSON null yields a null object; the cast keeps it null, so the ?? turns it into a
            // format error.
            return (ICommand)JsonSerializer.Deserialize(Data, type, Options)!
                ?? throw new SaveFormatException($"Empty command in recording: {Type}");
        }
        catch (JsonException exception)
        {
            // Only the message is carried over, so callers handle one exception type for every
            // unreadable recording.
            throw new SaveFormatException($"Command {Type} in recording cannot be read: {exception.Message}");
        }
    }

    /// Enums cross the wire by name, so reordering their members cannot break a test seed.
    private static readonly JsonSerializerOptions Options = new() { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    /// <summary>
    /// Keyed by short type name, so two command classes with the same name in different namespaces
    /// make this initializer throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> CommandTypes = typeof(ICommand).Assembly
        .GetTypes()
        .Where(t => typeof(ICommand).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
        .ToDictionary(t => t.Name, StringComparer.Ordinal);
}

public sealed record SessionRecording
{
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;
    /// The build that wrote it. Informational: replay runs the current build over old commands.
    public string Build { get; init; } = "";
    public string StartState { get; init; } = "";
    public IReadOnlyList<RecordedCommand> Commands { get; init; } = [];
    public long EndTick { get; init; }
    public string EndStateHash { get; init; } = "";

  public static string Serialize(SessionRecording recording) => JsonSerializer.Serialize(recording, Options);

    public static SessionRecording Deserialize(string json)
    {
        SessionRecording? recording;
        try { recording = JsonSerializer.Deserialize<SessionRecording>(json, Options); }
        catch (JsonException exception) { throw new SaveFormatException($"Recording is not valid: {exception.Message}"); }
        if (recording is null) throw new SaveFormatException("Recording is empty.");
        // Older versions are accepted as they are; only a newer version is refused.
        if (recording.Version > CurrentVersion)
            throw new SaveFormatException($"Recording version {recording.Version} is newer than this build supports ({CurrentVersion}).");
        return recording;
    }

    /// <summary>
    /// The hash covers the indented save text, so any change to save serialisation options changes
    /// every hash.
    /// </summary>
    public static string HashOf(GameState state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SaveGame.Serialize(state))));

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
}

/// <summary>
/// Captures what a player experienced, so a bug report is a command sequence and not a story.
/// Subscribes to the simulation; costs a list append per command and nothing per tick.
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private readonly Simulation _simulation;
    private readonly string _build;
    private readonly int _maxCommands;
    private readonly List<RecordedCommand> _commands = [];
    private string _startState;
    private long _tickBeforeCommand;

    public SessionRecorder(Simulation simulation, string build, int maxCommands = 20_000)
    {
        _simulation = simulation;
        _build = build;
        _maxCommands = maxCommands;
        // The start is captured at construction, so commands before the recorder subscribes are
        // never part of it.
        _startState = SaveGame.Serialize(simulation.State);
        simulation.CommandExecuting += OnExecuting;
        simulation.CommandExecuted += OnExecuted;
    }

    public void Dispose()
    {
        _simulation.CommandExecuting -= OnExecuting;
        _simulation.CommandExecuted -= OnExecuted;
    }

    /// <summary>
    /// Commands are copied, so a later cap reset or append does not change an earlier snapshot.
    /// </summary>
    public SessionRecording Snapshot() => new()
    {
        Build = _build,
        StartState = _startState,
        Commands = [.. _commands],
        EndTick = _simulation.State.Clock.Tick,
        EndStateHash = SessionRecording.HashOf(_simulation.State),
    };

    private void OnExecuting(ICommand command)
    {
        // Hitting the cap drops every earlier command and re-snapshots the start, so a long
        // session keeps only its last stretch.
        if (_commands.Count >= _maxCommands)
        {
            // Keep the memory bounded: restart from a fresh save so a recording is always
            // replayable, just from a later point.
            _startState = SaveGame.Serialize(_simulation.State);
            _commands.Clear();
        }
        // The tick is read before the command runs, so replay advances to this tick and then
        // executes, matching the original order.
        _tickBeforeCommand = _simulation.State.Clock.Tick;
    }

    private void OnExecuted(ICommand command, CommandResult result) =>
        _commands.Add(RecordedCommand.From(_tickBeforeCommand, command, result));
}

/// <summary>Re-derives a session from its recording. There is no other path to a past state.</summary>
public static class Replay
{
    public static Simulation Run(SessionRecording recording, Catalog catalog, int? commands = null)
    {
        var simulation = Start(recording, catalog);
        Play(simulation, recording, commands);
        return simulation;
    }

    /// <summary>A fresh simulation at the recording's starting state, ready to play from.</summary>
    public static Simulation Start(SessionRecording recording, Catalog catalog) =>
        new(SaveGame.Deserialize(recording.StartState), catalog);

    /// <summary>
    /// Replays onto an existing simulation. Only the commands that succeeded in the original run
    /// are executed again; <paramref name="onCommand"/> hears each recorded entry before it runs.
    /// </summary>
    public static void Play(Simulation simulation, SessionRecording recording, int? commands = null,
        Action<int, RecordedCommand, CommandResult?>? onCommand = null)
    {
        // A null count replays every command; any count is clamped into 0..Commands.Count, so a
        // negative asks for none and an oversized one asks for all.
        var applied = Math.Clamp(commands ?? recording.Commands.Count, 0, recording.Commands.Count);
        for (var index = 0; index < applied; index++)
        {
            var entry = recording.Commands[index];
            // Run the clock between commands so timed effects fire as they did in the original run.
            AdvanceTo(simulation, entry.Tick);
            onCommand?.Invoke(index, entry, null);
            // Failed commands are skipped because they changed nothing the first time; their
            // entries stay so indices match the recording.
            if (entry.Ok) simulation.Execute(entry.ToCommand());
        }
        // A partial replay stops at the tick of the first command it left out.
        AdvanceTo(simulation, applied < recording.Commands.Count ? recording.Commands[applied].Tick : recording.EndTick);
    }

    /// <summary>Do the recording's commands reproduce the recording's final state?</summary>
    public static bool Verify(SessionRecording recording, Catalog catalog)
    {
        // Only format errors count as a failed verification; any other exception from replay
        // propagates.
        try { return SessionRecording.HashOf(Run(recording, catalog).State) == recording.EndStateHash; }
        catch (SaveFormatException) { return false; }
    }

    /// Ticks in fixed steps so a replay lands on the same ticks every time.
    private static void AdvanceTo(Simulation simulation, long tick)
    {
        // Stops early once the game has an outcome, so a recording that ended the game cannot loop
        // past it.
        while (simulation.State.Clock.Tick < tick && simulation.State.Outcome == GameOutcome.None)
            simulation.Advance(TimeSpan.FromSeconds(0.1));
    }
}
