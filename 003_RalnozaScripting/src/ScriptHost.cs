using System.Globalization;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Promise;
using Ralnoza.Core;
using Ralnoza.Core.Narration;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Shell;
using Ralnoza.Core.Tools;

namespace Ralnoza.Scripting;

/// Owns the running scripts and the bridge between each engine and the world.
///
/// There is one of these for the whole game and any number of runs inside it.
/// The model never changes: a command is one tick of a finite clock, a
/// connection survives that tick, and the machine executes what is scripted. A
/// script is the player at a keyboard, who is never faster than the simulation
/// either — so a function awaits its consequences rather than inventing any.
///
/// Routing is normative, as for a human: `route clear` then `route add` in a
/// fresh script reproduces the typed route exactly, because the planned route is
/// a single value every command reads and writes.
public sealed partial class ScriptHost : IDisposable
{
    /// Lines a run keeps. The console shows the tail.
    public const int MaxOutputLines = 400;

    public const int MaxConcurrentScripts = 4;

    private readonly Simulation _simulation;
    private readonly List<string> _plannedRoute;
    private readonly List<ScriptRun> _runs = [];
    private readonly List<IGameEvent> _inbox = [];
    private long _nextId;

    public IReadOnlyList<ScriptRun> Runs => _runs;

    /// Raised after a shell command changed the planned route, so the screen's
    /// sidebar updates even though this wasn't typed.
    public event Action? RouteChanged;

    /// Commands a script may not start. sleep belongs to the runtime; the rest
    /// are interface navigation with no meaning inside a run.
    private static readonly HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "sleep",
        "clear",
        "cls",
        "help",
        "?",
    };

    public ScriptHost(Simulation simulation, List<string> plannedRoute)
    {
        _simulation = simulation;
        _plannedRoute = plannedRoute;
        _simulation.EventRaised += OnEvent;
    }

    public void Dispose() => _simulation.EventRaised -= OnEvent;

    /// Simulation events are only queued here; they are dispatched in Tick so a
    /// script's promise is settled at a point it can be resumed from.
    private void OnEvent(IGameEvent e) => _inbox.Add(e);

    private int StatementBudget()
    {
        double cpu = RigStats.Compute(_simulation.State.Rig, _simulation.Catalog).Cpu;
        return (int)Math.Clamp(20000 * Math.Max(0.5, cpu), 10000, 400000);
    }

    public ScriptRun Start(string name, string source)
    {
        var run = new ScriptRun(++_nextId, name);
        _runs.Add(run);

        if (_runs.Count(r => r.State == ScriptState.Running) > MaxConcurrentScripts)
        {
            Fail(run, "error.script.too_many", null);
            return run;
        }

        var engine = new Engine(options =>
        {
            options.Strict();
            options.MaxStatements(StatementBudget());
            options.LimitMemory(16_000_000);
            options.LimitRecursion(96);
            options.TimeoutInterval(TimeSpan.FromSeconds(2));
        });
        run.Engine = engine;

        engine.SetValue("__print", new Action<string>(text => Print(run, text)));
        engine.SetValue("__run", new Func<string, JsValue>(line => RunLine(run, line)));
        engine.SetValue("__sleep", new Func<double, JsValue>(seconds => Sleep(run, seconds)));
        engine.SetValue("__query", new Func<string, string>(f => ScriptQueries.Json(f, _simulation.State, _simulation.Catalog)));

        try
        {
            // Numbers are seconds in the preamble; ticks are what the runtime uses.
            engine.Execute("""
                const ql = (() => {
                  const run = (line) => __run(String(line));
                  const query = (name) => JSON.parse(__query(name));
                  const text = (x) => typeof x === 'string' ? x : JSON.stringify(x);
                  return Object.freeze({
                    run,
                    print: (...parts) => __print(parts.map(text).join(' ')),
                    sleep: (seconds) => __sleep(Number(seconds)),
                    hosts: () => query('hosts'),
                    route: (...hosts) => run('route clear').then(() => hosts.length ? run('route add ' + hosts.join(' ')) : true),
                    connect: (...hosts) => run(hosts.length ? 'connect ' + hosts.join(' ') : 'connect'),
                    disconnect: () => run('dc'),
                    scan: () => run('scan').then(() => query('info')),
                    info: () => query('info'),
                    crack: (account, mode) => run('crack ' + account + (mode ? ' ' + mode : '')),
                    login: (account, password) => run('login ' + account + (password ? ' ' + password : '')),
                    bypass: (layer) => run('bypass ' + layer),
                    // Asking for the tracker when it is already on is not a failure.
                    track: () => run('track').catch((e) => { if (e.message !== 'error.tool.already_running') throw e; return true; }),
                    trace: () => query('trace'),
                    files: () => query('files'),
                    rigFiles: () => query('rigfiles'),
                    copy: (file) => run('cp ' + file),
                    remove: (file) => run('rm ' + file),
                    upload: (file) => run('put ' + file),
                    decrypt: (file) => run('decrypt ' + file),
                    logs: () => query('logs'),
                    scrub: (id) => run('scrub ' + id),
                    records: () => query('records'),
                    setRecord: (number, value) => run('setrec ' + number + ' ' + value),
                    contracts: () => query('contracts'),
                    accept: (number) => run('accept ' + number),
                    deliver: (number) => run('deliver ' + number),
                    status: () => query('status'),
                  });
                })();
                """);

            engine.SetValue("__done", new Action(() =>
            {
                if (run.State == ScriptState.Running) run.State = ScriptState.Finished;
            }));

            // The message of one of our own faults is a localization key; one
            // thrown by script code is text the script chose and passes through.
            // The location comes from the stack rather than from Jint's
            // exceptions, which carry a source position only sometimes.
            engine.SetValue("__failed", new Action<string, string>((message, stack) =>
            {
                if (run.State != ScriptState.Running) return;
                Fail(run, message, IsGameCode(message) ? null : LineFromStack(stack));
            }));

            engine.Evaluate($$"""
                (async () => {
                {{source}}
                })().then(() => __done(), (e) => __failed(String(e && e.message !== undefined ? e.message : e), String(e && e.stack ? e.stack : "")))
                """);
            engine.Advanced.ProcessTasks();
        }
        catch (Exception ex) when (IsScriptFault(ex))
        {
            Fail(run, ex);
        }

        return run;
    }

    /// A stopped run's tools keep running inside the game — connections, traces
    /// and uploads are not tied to a script. It asked for what it asked for.
    public void Stop(long runId)
    {
        var run = _runs.FirstOrDefault(r => r.Id == runId);
        if (run is not { State: ScriptState.Running }) return;

        run.State = ScriptState.Stopped;
        run.Tools.Clear();
        run.Sleeps.Clear();
    }

    public void StopAll()
    {
        foreach (var run in _runs.Where(r => r.State == ScriptState.Running).ToList())
            Stop(run.Id);
    }

    public void Tick()
    {
        var events = _inbox.ToList();
        _inbox.Clear();
        long now = _simulation.State.Clock.Tick;

        foreach (var run in _runs.Where(r => r.State == ScriptState.Running).ToList())
        {
            try
            {
                foreach (var e in events) Deliver(run, e);

                foreach (var sleep in run.Sleeps.Where(s => s.WakeTick <= now).ToList())
                {
                    run.Sleeps.Remove(sleep);
                    sleep.Promise.Resolve(JsValue.Undefined);
                }

                foreach (var (toolRunId, pending) in run.Tools.ToList())
                {
                    var t = _simulation.State.RunningTools.FirstOrDefault(t => t.Id == toolRunId);

                    // Completed without a finishing event reaching the script.
                    if (t is not { State: ToolRunState.Holding })
                        continue;

                    run.Tools.Remove(toolRunId);
                    pending.Promise.Resolve(JsBoolean.True);
                }

                // The budget is per run-to-completion, as with any script.
                run.Engine!.Constraints.Reset();
                run.Engine.Advanced.ProcessTasks();
            }
            catch (Exception ex) when (IsScriptFault(ex))
            {
                Fail(run, ex);
            }
        }
    }

    private static void Print(ScriptRun run, string text)
    {
        foreach (var line in (text ?? "").Split('\n'))
        {
            if (run.Output.Count >= MaxOutputLines)
                run.Output.RemoveAt(0);
            run.Output.Add(line.Length > 500 ? line[..500] : line);
        }
    }

    private JsValue Sleep(ScriptRun run, double seconds)
    {
        var promise = run.Engine!.Advanced.RegisterPromise();
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        long ticks = (long)Math.Ceiling(Math.Min(seconds, 3600) / 0.1);
        run.Sleeps.Add(new PendingSleep(promise, _simulation.State.Clock.Tick + Math.Max(1, ticks)));
        return promise.Promise;
    }

    private JsValue RunLine(ScriptRun run, string line)
    {
        var promise = run.Engine!.Advanced.RegisterPromise();
        line = (line ?? "").Trim();
        var head = line.Split(' ', 2)[0];
        if (line.Length == 0 || line.Contains('\n') || Forbidden.Contains(head))
        {
            promise.Reject(Error(run, "error.script.forbidden"));
            return promise.Promise;
        }

        var before = _plannedRoute.ToList();
        var result = ShellInterpreter.Run(line, _simulation.State, _simulation.Catalog, _plannedRoute);
        if (!_plannedRoute.SequenceEqual(before)) RouteChanged?.Invoke();

        if (result.Command is null)
        {
            // A command it did not understand, or a shell-only command such as
            // ingest: the shell reports it the same way it does to a player.
            var error = result.Lines.FirstOrDefault(l => l.Text is not null && l.Tone == Tone.Warning);
            if (error is not null) promise.Reject(Error(run, error.Text!.Key));
            else promise.Resolve(JsBoolean.True);
            return promise.Promise;
        }

        var outcome = _simulation.Execute(result.Command);
        if (!outcome.Ok)
        {
            promise.Reject(Error(run, outcome.Error!.Key));
            return promise.Promise;
        }

        var started = outcome.Events.OfType<ToolStarted>().FirstOrDefault();
        if (started is null)
        {
            // scan, info and route finish before the tick does.
            if (outcome.Events.OfType<LoginFailed>().Any())
                promise.Reject(Error(run, "error.script.login_failed"));
            else
                promise.Resolve(JsBoolean.True);
            return promise.Promise;
        }

        var tool = _simulation.State.RunningTools.FirstOrDefault(t => t.Id == started.RunId);
        if (tool is null || tool.State == ToolRunState.Holding)
        {
            promise.Resolve(JsBoolean.True);
            return promise.Promise;
        }

        run.Tools[started.RunId] = new PendingTool(promise, _simulation.Catalog.Tools[started.ToolId].Kind, started.Arg);
        return promise.Promise;
    }

    private void Deliver(ScriptRun run, IGameEvent e)
    {
        switch (e)
        {
            case ToolFinished t when run.Tools.Remove(t.RunId, out var pending):
                if (t.Success) pending.Promise.Resolve(JsBoolean.True);
                else pending.Promise.Reject(Error(run, t.Message?.Key ?? "error.script.failed"));
                break;

            // Every live crack on the account a script asked about, as with a
            // player: a different mode on the same account is a different
            // attempt and a second one succeeds just as well.
            case PasswordCracked c:
                foreach (var (toolRunId, pending) in run.Tools.Where(t =>
                    t.Value.Kind is ToolKind.DictionaryCracker or ToolKind.BruteCracker or ToolKind.QuantumCracker
                    && t.Value.Arg == c.Account).ToList())
                {
                    run.Tools.Remove(toolRunId);
                    pending.Promise.Resolve(c.Password);
                }
                break;

            case ToolStopped s when run.Tools.Remove(s.RunId, out var pending):
                pending.Promise.Reject(Error(run, "error.script.interrupted"));
                break;
        }
    }

    private static JsValue Error(ScriptRun run, string code) => run.Engine!.Intrinsics.Error.Construct([code], JsValue.Undefined);

    private static bool IsGameCode(string message) => Regex.IsMatch(message ?? "", @"^[a-z]+(\.[a-z0-9_]+)+$");

    /// Jint reports the frame of the underlying .NET method for host errors, so
    /// the only frame that points into the script is the wrapper line we evaluated.
    private static int? LineFromStack(string stack)
    {
        var match = Regex.Match(stack ?? "", @":(\d+):\d+");
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Math.Max(1, n - 1)
            : null;
    }

    private static bool IsScriptFault(Exception ex) =>
        ex is Jint.Runtime.JavaScriptException
        or Jint.Runtime.StatementsCountOverflowException
        or Jint.Runtime.MemoryLimitExceededException
        or Jint.Runtime.RecursionDepthOverflowException
        or TimeoutException
        or Acornima.ParseErrorException
        or Jint.Runtime.ExecutionCanceledException;

    /// A fault Jint threw out of the run: its own words, and the script's line where Jint
    /// names one (the wrapper's first line is not the script's).
    private static void Fail(ScriptRun run, Exception ex)
    {
        var (message, line) = ex switch
        {
            Acornima.ParseErrorException parse => (parse.Description, (int?)parse.LineNumber),
            Jint.Runtime.JavaScriptException js => (js.Message, js.Location.Start.Line),
            _ => (ex.Message, null),
        };
        Fail(run, message, line > 0 ? Math.Max(1, line.Value - 1) : null);
    }

    private static void Fail(ScriptRun run, string message, int? line)
    {
        run.State = ScriptState.Failed;
        run.Error = message;
        run.ErrorLine = line;
        run.Tools.Clear();
        run.Sleeps.Clear();
    }
}
