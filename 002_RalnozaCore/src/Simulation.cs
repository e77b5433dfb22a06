using Ralnoza.Core.Rig;
using Ralnoza.Core.Systems;
using Ralnoza.Core.World;
using Ralnoza.Core.Loc;

namespace Ralnoza.Core;

/// <summary>
/// The entry point the client uses: a GameState plus the entire command/tick model.
/// <para>
/// One client command = one Execute call; time moves only through Advance.
/// </para>
/// </summary>
public sealed class Simulation
{
    public const double TickSeconds = 0.1;

    /// <summary>
    /// The most time a single Advance call is allowed to move the simulation; anything longer is cut to this.
    /// </summary>
    public static readonly System.TimeSpan MaxAdvance = System.TimeSpan.FromSeconds(1);

    private double _accumulatedSeconds;

    public Simulation(GameState state, Catalog catalog)
    {
        State = state;
        // The balance is resolved for the difficulty once, at construction, so every system reads
        // the adjusted values through Catalog.
        Catalog = catalog.WithBalance(catalog.Balance.For(state.Difficulty));
    }

    public static Simulation NewGame(NewGameOptions options, Catalog? catalog = null)
    {
        var state = new GameState
        {
            Seed = options.Seed,
            Difficulty = options.Difficulty,
            Rng = new Rng(options.Seed),
            Player = { CivilianName = options.CivilianName, Handle = options.Handle },
        };
        return new Simulation(state, catalog ?? Catalog.Empty);
    }

    public GameState State { get; }
    public Catalog Catalog { get; }

    /// <summary>Raised for every event a command or a tick produced.</summary>
    public event System.Action<IGameEvent>? EventRaised;
    public event System.Action<ICommand>? CommandExecuting;
    public event System.Action<ICommand, CommandResult>? CommandExecuted;

    /// <summary>
    /// Executes one command: validates it, applies its effect synchronously and reacts to any story
    /// trigger it fired. A rejected command returns a failed result carrying a localised reason.
    /// </summary>
    public CommandResult Execute(ICommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        CommandExecuting?.Invoke(command);
        var result = Handle(command);
        CommandExecuted?.Invoke(command, result);
        return result;
    }

    private CommandResult Handle(ICommand command)
    {
        // After the game ends, every command is rejected and no state changes.
        if (State.Outcome != GameOutcome.None)
            return CommandResult.Fail("error.game.over");

        var events = new System.Collections.Generic.List<IGameEvent>();
        var ctx = new SimContext(State, Catalog, events);

        LocText? error = command switch
        {
            ConnectCommand c => ConnectionSystem.Connect(ctx, c),
            DisconnectCommand => ConnectionSystem.Disconnect(ctx, CloseReason.Player),
            LoginCommand c => ConnectionSystem.Login(ctx, c),
            StartToolCommand c => ToolSystem.Start(ctx, c),
            StopToolCommand c => ToolSystem.Stop(ctx, c),
            DeleteRigFileCommand c => EconomySystem.DeleteRigFile(ctx, c),
            AlterRecordCommand c => ConnectionSystem.AlterRecord(ctx, c),
            SaveScriptCommand c => EconomySystem.SaveScript(ctx, c),
            DeleteScriptCommand c => EconomySystem.DeleteScript(ctx, c),
            BuyPartCommand c => EconomySystem.BuyPart(ctx, c),
            InstallPartCommand c => EconomySystem.InstallPart(ctx, c),
            BuySoftwareCommand c => EconomySystem.BuySoftware(ctx, c),
            StartLaunderingCommand c => EconomySystem.StartLaundering(ctx, c),
            RentQpuCommand c => QuantumSystem.Rent(ctx, c),
            ReadMailCommand c => MailSystem.Read(ctx, c),
            WorkTicketCommand c => DayJobSystem.Work(ctx, c),
            AnswerChatCommand c => DayJobSystem.Answer(ctx, c),
            AcceptContractCommand c => ContractSystem.Accept(ctx, c),
            CompleteContractCommand c => ContractSystem.Complete(ctx, c),
            EndPhaseCommand => TimeSystem.EndPhase(ctx),
            ReviewStoryCommand => null,
            _ => LocText.Of("error.command.unknown"),
        };
        // A rejected command returns before the story reacts or any event is published, so the
        // events collected so far are discarded.
        if (error != null)
            return CommandResult.Fail(error);

        // Passing 0 makes the story see every event this command produced.
        StorySystem.React(ctx, 0);
        Publish(events);
        return CommandResult.Success(events);
    }

    /// <summary>
    /// The one path time moves through outside of Execute: accumulates elapsed wall-clock time and fires
    /// simulation ticks at a fixed 0.1s step, so behaviour doesn't depend on how fast the host/frame rate is.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<IGameEvent> Advance(System.TimeSpan elapsed)
    {
        if (elapsed <= System.TimeSpan.Zero || State.Outcome != GameOutcome.None)
            return System.Array.Empty<IGameEvent>();
        // The cap bounds the work of one call to about ten ticks; time beyond it is dropped, not
        // carried over.
        if (elapsed > MaxAdvance)
            elapsed = MaxAdvance;

        var events = new System.Collections.Generic.List<IGameEvent>();
        var ctx = new SimContext(State, Catalog, events);
        _accumulatedSeconds += elapsed.TotalSeconds;

        // The epsilon absorbs floating-point drift, so 0.1 + 0.1 + 0.1 still yields three ticks
        // instead of two. The loop stops as soon as a tick ends the game.
        while (_accumulatedSeconds + 1e-9 >= TickSeconds && State.Outcome == GameOutcome.None)
        {
            // Any remainder under 0.1s stays in the accumulator for the next call.
            _accumulatedSeconds -= TickSeconds;
            int before = events.Count;
            Step(ctx);
            // The story only looks at the events this tick added, starting from index before.
            if (events.Count > before)
                StorySystem.React(ctx, before);
        }
        Publish(events);
        return events;
    }

    private void Step(SimContext ctx)
    {
        // The tick counter is advanced before the systems run, so anything they record carries the
        // new tick. Tools, quantum, trace and time then run in this fixed order, and reordering
        // them changes results.
        State.Clock.Tick++;
        ToolSystem.Tick(ctx, TickSeconds);
        QuantumSystem.Tick(ctx, TickSeconds);
        TraceSystem.Tick(ctx, TickSeconds);
        TimeSystem.Tick(ctx, TickSeconds);
    }

    private void Publish(System.Collections.Generic.IReadOnlyList<IGameEvent> events)
    {
        // With no subscriber nothing is raised, but Execute and Advance still return the events.
        if (EventRaised == null) return;
        foreach (var e in events)
            EventRaised.Invoke(e);
    }
}
