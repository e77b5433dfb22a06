using Ralnoza.Core.Contracts;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Economy;
using Ralnoza.Core.Shell;
using Ralnoza.Core.Sidekick;
using Ralnoza.Core.Story;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core.Autoplay;

/// <summary>
/// What the play-test bot is allowed to care about. Two policies, not a model of a human:
/// Reckless is the obvious believer (accepts everything it affords, never scans, never buys
/// anything it is not completing a contract with); Careful is the diligent one (takes the story
/// contract first, buys software in list order, scans targets before it works them and stops
/// taking work at its heat ceiling).
/// </summary>
public sealed record BotPolicy
{
    public string Name { get; init; } = "";
    /// <summary>Ordinary contracts per night; beyond it the bot goes quiet, story included.</summary>
    public int MaxJobsPerNight { get; init; } = int.MaxValue;
    /// <summary>A story contract beats any other payout.</summary>
    public bool StoryFirst { get; init; }
    /// <summary>Heat at which the bot stops taking new work other than story contracts.</summary>
    public double HeatCeiling { get; init; } = 100;
    /// <summary>Buy in this order, as far and as fast as credits allow.</summary>
    public IReadOnlyList<string> Software { get; init; } = [];
    /// <summary>Order these whenever credits allow.</summary>
    public IReadOnlyList<string> Hardware { get; init; } = [];
    /// <summary>Connect and scan unscanned targets with the best scanner.</summary>
    public bool Scouts { get; init; }

    public static BotPolicy Reckless { get; } = new() { Name = "reckless" };
    public static BotPolicy Careful { get; } = new()
    {
        Name = "careful",
        MaxJobsPerNight = 2, StoryFirst = true, HeatCeiling = 40, Scouts = true,
        Software = ["tool.sidestep.v1", "tool.scrub.v2", "tool.mote.v1", "tool.breach.v1", "tool.decoher.v1"],
        Hardware = ["disk.t2", "net.t2", "gpu.t2", "cool.t2", "cpu.t2", "mem.t2",
                    "cool.t3", "gpu.t3", "cpu.t3", "net.t3", "mem.t3", "disk.t3",
                    "cool.t4", "gpu.t4", "cpu.t4", "net.t4", "mem.t4"],
    };
}

/// <summary>
/// What the player does — clean and dirty, night and day — as commands through
/// <see cref="Simulation.Execute"/> on the one simulation clock. The bot takes the sidekick's
/// advice and makes the player's own choices by its policy: which contract to take, when to
/// stop, and what to buy. Every transition happens inside an Execute call or a tick, so the
/// whole playthrough reproduces from the seed, and every command this class issues is one the
/// player can issue from the game.
/// </summary>
public sealed class BalanceBot : IDisposable
{
    /// <summary>Dirty credits kept back for software — what the bot spends, not what it earns.</summary>
    public const long DirtyReserve = 800;
    /// <summary>
    /// Caps a night at 700 advisor rounds, so a night where the advisor keeps suggesting actions
    /// still ends; together with SecondsPerRound this is at most 1400 simulated seconds of rounds.
    /// </summary>
    const int MaxRoundsPerNight = 700;
    const double SecondsPerRound = 2;

    private readonly Simulation _simulation;
    private readonly BotPolicy _policy;
    private readonly Func<ICommand, CommandResult> _execute;
    private readonly Action _tick;
    private readonly HashSet<string> _storyContracts;

    int _day, _rounds, _idle, _jobs;
    int _completed, _tracesStarted, _tracesCompleted;
    long _earned;
    double _closest, _nightUsed;
    string? _stuck;
    bool _laundered;
    List<string> _bought = [];
    readonly List<string> _route = [];    // the hosts behind the target, once traced there

    public BalanceBot(Simulation simulation, BotPolicy? policy = null,
        Func<ICommand, CommandResult>? execute = null, Action? tick = null)
    {
        _simulation = simulation;
        _policy = policy ?? BotPolicy.Reckless;
        _execute = execute ?? simulation.Execute;
        // The default tick advances 0.1 seconds, the same step NightRound assumes when it counts
        // its ticks per round.
        _tick = tick ?? (() => simulation.Advance(TimeSpan.FromSeconds(0.1)));
        var story = simulation.Catalog.Story;
        // Story contracts are both those the story offers and those any beat waits on, so
        // StoryFirst also favours contracts that unlock beats.
        _storyContracts = [.. story.Contracts.Select(c => c.Id), .. story.Beats.SelectMany(b => b.When.ContractsCompleted)];
        // Tallies come from events, so commands issued by anyone during the night are counted, not
        // just the bot's; Dispose unsubscribes.
        simulation.EventRaised += Watch;
    }

    public void Dispose() => _simulation.EventRaised -= Watch;

    /// <summary>Every piece of advice the sidekick gave, once per night round.</summary>
    public event System.Action<Sidekick.Advice>? Advised;

    GameState State => _simulation.State;
    Catalog Catalog => _simulation.Catalog;
    private bool Playing => State.Outcome == GameOutcome.None;

    private void Watch(IGameEvent e)
    {
        switch (e)
        {
            case ContractAccepted: _jobs++; break;
            case ContractCompleted c: _completed++; _earned += c.Payout; break;
            case TraceStarted: _tracesStarted++; break;
            // A completed trace reached the player, so the closest trace this night is recorded as
            // the full fraction 1.
            case TraceCompleted: _tracesCompleted++; _closest = 1; break;
            case SoftwareBought s: _bought.Add(s.ToolId); break;
            case PartOrdered p: _bought.Add(p.PartId); break;
            case LaunderingStarted: _laundered = true; break;
        }
    }

    /// <summary>Plays the given number of nights, stopping early if the game ends.</summary>
    public IReadOnlyList<NightStats> Play(int nights)
    {
        var result = new List<NightStats>();
        for (int n = 0; n < nights && Playing; n++)
            result.Add(PlayNight());
        return result;
    }

    /// <summary>Begin the night, drive the rounds, sleep, work the day, order hardware, report.</summary>
    public NightStats PlayNight()
    {
        BeginNight();
        while (NightRound()) { }
        Sleep();
        WorkDay();
        GoHome();
        return Stats();
    }

    /// <summary>Opens the night the simulation is sitting in. Resets the per-night tallies and,
    /// at night, installs delivered parts and shops.</summary>
    public void BeginNight()
    {
        _day = State.Clock.Day;
        // Per-night counters restart here; _route is left alone, so a traced route carries over
        // into the next night.
        _rounds = _idle = _jobs = _completed = _tracesStarted = _tracesCompleted = 0;
        _earned = 0;
        _closest = _nightUsed = 0;
        // A new list rather than Clear, since the previous night's NightStats still holds the old
        // one as Bought.
        _bought = [];
        _stuck = null;
        if (Playing && State.Clock.Phase == Phase.Night)
        {
            InstallDeliveredParts();
            Shopping();
        }
    }

    /// <summary>One advisor round of the night: the sidekick's advice, the bot's choices, then
    /// SecondsPerRound of simulated time. True while the night goes on, false once the player is
    /// in bed, the game ends, the bot has nothing left to do, or the round cap cuts it short.</summary>
    public bool NightRound()
    {
        // The pre-increment counts this round even when it is refused, so _rounds can end one
        // above the cap.
        if (!Playing || State.Clock.Phase != Phase.Night || ++_rounds > MaxRoundsPerNight) return false;
        var advice = ScriptedAdvisor.Advise(State, Catalog, _route);
        Advised?.Invoke(advice);
        var actions = advice.Actions.ToList();
        // Accept suggestions are removed from the list either way; the bot picks the offer itself,
        // and a successful accept ends the round without ticking time.
        if (actions.RemoveAll(a => a.StartsWith("accept ", StringComparison.Ordinal)) > 0)
            if (ChooseOffer() is { } offer && _execute(new AcceptContractCommand(offer.Id)).Ok)
            { _idle = 0; return true; }
        if (actions.Count == 0 && !Busy)
        {
            // Each fallback ends the round with true; the night stops only after two idle rounds
            // in a row with nothing bought and nothing to scout.
            if (BuyWhatIsMissing(advice)
                || (ScriptedAdvisor.Obstacle(State, Catalog) is { } stuck && BuyWhatIsMissing(stuck))
                || Scout()
                || ++_idle < 2)
                return true;
            // Idle and accept advice are normal ends of a night, so only other advice is kept as
            // the reason the night stopped.
            if (advice.Say.Key is not ("advice.idle" or "advice.accept"))
                _stuck = advice.Say.ToString();   // record why the night stopped
            return false;
        }
        _idle = 0;
        // Every allowed action the advisor suggests goes through the player's own command line,
        // which is the player-equivalence claim.
        foreach (var action in actions)
        {
            // Suggestions the player could not issue in this state are skipped rather than run.
            if (!SidekickActions.IsAllowed(action, State, Catalog, _route)) continue;
            if (ShellInterpreter.Run(action, State, Catalog, _route).Command is { } cmd) _execute(cmd);
        }
        // Contracts completed tonight pay for shopping now.
        if (_completed > 0) Shopping();
        // With 2 seconds per round and 0.1-second ticks this is 20 ticks; the default tick
        // advances the simulation by the same 0.1 seconds.
        int ticks = (int)Math.Round(SecondsPerRound / 0.1);
        for (int i = 0; i < ticks && Playing && State.Clock.Phase == Phase.Night; i++)
        {
            _tick();
            var p = TraceSystem.Progress(State, Catalog);
            if (p.Active) _closest = Math.Max(_closest, p.Fraction);
            // The night fraction updates only while the phase is still Night, so the tick that
            // ends the night does not overwrite it.
            if (State.Clock.Phase == Phase.Night) _nightUsed = State.Clock.NightMinutesUsed / Catalog.Balance.NightMinutes;
        }
        return Playing && State.Clock.Phase == Phase.Night;
    }

    /// <summary>
    /// Holding tools do not count as busy, so a rig with only holding tools may still buy or scout.
    /// </summary>
    private bool Busy => State.RunningTools.Any(t => t.State != ToolRunState.Holding);

    /// <summary>End the night through the same commands the player issues: disconnect, buy
    /// software, launder what is above the reserve, then end the phase.</summary>
    public void Sleep()
    {
        if (!Playing || State.Clock.Phase != Phase.Night) return;
        if (State.Connection != null) _execute(new DisconnectCommand());
        Shopping();
        // Keep enough dirty credit for the next piece of software.
        long keep = Math.Max(DirtyReserve, NextSoftware()?.Price ?? 0);
        long launder = State.Player.DirtyCredits - keep;
        // When nothing lies above the reserve, a bot that buys software still launders a token 100
        // once, provided it holds at least 200 dirty credits, so every night with software to buy
        // tries laundering.
        if (launder <= 0 && !_laundered && _policy.Software.Count > 0 && State.Player.DirtyCredits >= 200) launder = 100;
        if (launder > 0) _execute(new StartLaunderingCommand(launder, LaunderingMethod.Invoices));
        _execute(new EndPhaseCommand());
    }

    /// <summary>The bot works its day job through commands: each ticket clean first, routed if
    /// that is refused, with the correct option for a puzzle; the chat takes its first option,
    /// or its last if the first is refused.</summary>
    public void WorkDay()
    {
        if (!Playing || State.Clock.Phase != Phase.Day) return;
        foreach (var ticket in State.DayJob.Today.ToList())
        {
            var def = Catalog.Tickets.FirstOrDefault(t => t.Id == ticket.DefId);
            if (def is null) continue;
            int? correct = def.Kind == TicketKind.Puzzle ? def.CorrectOption : null;
            // A refused clean attempt falls back to routed, which takes no option.
            if (!_execute(new WorkTicketCommand(def.Id, Approach.Careful, correct)).Ok)
                _execute(new WorkTicketCommand(def.Id, Approach.Delegate, null));
        }
        if (State.DayJob.Chat is { Answer: null, DefId: var defId }
            && Catalog.Chats.FirstOrDefault(c => c.Id == defId) is { } chat)
            if (!_execute(new AnswerChatCommand(0)).Ok)
                _execute(new AnswerChatCommand(chat.Options.Count - 1));
    }

    /// <summary>Ride home through the day and the evening, ordering hardware in the evening —
    /// the equivalent of ending the phases at the prompts by hand.</summary>
    public void GoHome()
    {
        if (!Playing) return;
        // Day ends here even if WorkDay ran nothing; hardware is ordered only in the evening.
        if (State.Clock.Phase == Phase.Day) _execute(new EndPhaseCommand());
        if (Playing && State.Clock.Phase == Phase.Evening)
        {
            OrderHardware();
            _execute(new EndPhaseCommand());
        }
    }

    public NightStats Stats() => new()
    {
        Day = _day,
        ContractsCompleted = _completed,
        Earned = _earned,
        CleanCredits = State.Player.CleanCredits,
        DirtyCredits = State.Player.DirtyCredits,
        Standing = State.Player.Standing,
        Heat = State.Player.Heat,
        Suspicion = State.Player.Suspicion,
        Fatigue = State.Player.Fatigue,
        TracesStarted = _tracesStarted,
        TracesCompleted = _tracesCompleted,
        ClosestTrace = _closest,
        OpenCases = State.Investigations.Count,
        NightUsed = _nightUsed,
        Bought = _bought,
        StuckOn = _stuck,
        Employed = State.DayJob.Employed,
        Outcome = State.Outcome,
    };

    private Contract? ChooseOffer()
    {
        // MaxJobsPerNight counts every accepted contract, story ones included, so at the cap the
        // bot takes nothing.
        if (_jobs >= _policy.MaxJobsPerNight) return null;
        var offers = State.Contracts
            .Where(c => c.State == ContractState.Offered && State.Player.Standing >= c.MinStanding)
            .OrderBy(c => c.MinStanding).ThenBy(c => c.Payout).ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToList();
        if (_policy.StoryFirst)
        {
            // A story contract whatever it pays, the lowest-paying first.
            if (offers.Where(c => _storyContracts.Contains(c.Id)).OrderBy(c => c.Payout).FirstOrDefault() is { } story)
                return story;
        }
        // Story contracts are chosen before this check, so the careful policy takes them at any
        // heat.
        if (State.Player.Heat >= _policy.HeatCeiling) return null;
        // The careful policy prefers an Audit contract; otherwise the lowest standing, then
        // payout, then id comes first.
        return (_policy.StoryFirst ? offers.FirstOrDefault(c => c.Type == ContractType.Audit) : null)
            ?? offers.FirstOrDefault();
    }

    /// <summary>The careful policy looks before it leaps: connected to a host it has not scanned,
    /// it runs the best scanner it owns; connected to one it has scanned, it disconnects. With no
    /// connection the bot routes to the first known host it has not scanned and holds no admin
    /// login for (there the advisor's log cleanup would only send it away again). The reckless policy
    /// never scans.</summary>
    private bool Scout()
    {
        if (!_policy.Scouts) return false;
        if (State.Connection is { } conn)
        {
            if (conn.LoggedInAs is not null) return false;           // already inside; the advisor knows what is next
            var target = State.World.Hosts[conn.TargetHostId];
            // The home network and org.aurelia hosts are never scanned or disconnected from here.
            if (target.Kind == HostKind.HomeNetwork || target.OrgId == "org.aurelia") return false;
            // A scanned target is left, so the next round can route to another unscanned host.
            if (State.Player.ScannedHosts.Contains(target.Id)) return _execute(new DisconnectCommand()).Ok;
            var scanner = ToolLibrary.BestOwned(State.Rig, Catalog, ToolKind.Scanner);
            return scanner is not null && _execute(new StartToolCommand(scanner.Id, null)).Ok;
        }
        var unscanned = State.Player.KnownHosts.Select(id => State.World.Hosts.GetValueOrDefault(id))
            .OfType<Host>().Where(h => h.Kind != HostKind.HomeNetwork && h.OrgId != "org.aurelia"
                                       && !State.Player.ScannedHosts.Contains(h.Id) && !ConnectionSystem.HasAdmin(State, h))
            .OrderBy(h => h.Address, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
        return unscanned is not null && _execute(new ConnectCommand(ScriptedAdvisor.RouteTo(State, Catalog, unscanned))).Ok;
    }

    /// <summary>The buying of what a goal — the advisor's round or a story obstacle's — says is
    /// missing: the command for it, if there is one.</summary>
    private bool BuyWhatIsMissing(Advice advice)
    {
        var purchase = ScriptedAdvisor.Purchase(State, Catalog, advice);
        return purchase is not null && _execute(purchase).Ok;
    }
    private bool CanBuy(ToolDef tool) => tool.MinStanding <= State.Player.Standing
        && tool.Price <= State.Player.DirtyCredits + State.Player.CleanCredits;

    private ToolDef? NextSoftware() => _policy.Software
        .Select(id => Catalog.Tools.GetValueOrDefault(id)).OfType<ToolDef>()
        .FirstOrDefault(t => !State.Rig.Software.Contains(t.Id) && t.MinStanding <= State.Player.Standing);

    private void Shopping()
    {
        if (State.Clock.Phase != Phase.Night) return;
        // Buys in list order until a tool is unaffordable or refused; it stops at the first one it
        // cannot afford and does not skip ahead.
        while (Playing && NextSoftware() is { } tool && CanBuy(tool) && _execute(new BuySoftwareCommand(tool.Id)).Ok) { }
    }

    private void InstallDeliveredParts()
    {
        // Parts are installed only with no connection and no running tools.
        if (State.Connection is not null || State.RunningTools.Count > 0) return;
        foreach (var id in State.Rig.Inventory.ToList())
        {
            if (!Catalog.Parts.TryGetValue(id, out var part)) continue;
            // An empty slot counts as tier 0, so any part fills it; only a higher tier replaces an
            // installed part.
            int current = State.Rig.Installed.TryGetValue(part.Slot, out var cur) && Catalog.Parts.TryGetValue(cur, out var old) ? old.Tier : 0;
            if (part.Tier > current) _execute(new InstallPartCommand(id));
        }
    }

    private void OrderHardware()
    {
        // Ordered in list order: the first part not installed, stocked or on its way.
        var part = _policy.Hardware.Select(id => Catalog.Parts.GetValueOrDefault(id)).OfType<PartDef>()
            .FirstOrDefault(p => !Owned(p.Id));
        if (part is null) return;
        // Rent due within two days is kept back from the clean credits; later rent is not.
        int daysUntilRent = State.DayJob.LastRentDay + Catalog.Balance.RentEveryDays - State.Clock.Day;
        long rentDue = daysUntilRent <= 2 ? Catalog.Balance.Rent : 0;
        if (State.Player.CleanCredits - rentDue >= part.Price)
            _execute(new BuyPartCommand(part.Id));

        bool Owned(string id) => State.Rig.Installed.Values.Contains(id) || State.Rig.Inventory.Contains(id)
            || State.Deliveries.Any(d => d.PartId == id);
    }
}
