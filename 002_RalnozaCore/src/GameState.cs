using Ralnoza.Core.Contracts;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Economy;
using Ralnoza.Core.Heat;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Net;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Story;
using Ralnoza.Core.Time;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;

namespace Ralnoza.Core;

/// <summary>
/// All mutable game state in one object. Every collection and sub-state starts non-null; only Qpu
/// and Connection may be null.
/// </summary>
public sealed class GameState
{
    public ulong Seed { get; set; }
    public Rng Rng { get; set; } = new();
    public GameClock Clock { get; set; } = new();
    public Player Player { get; set; } = new();
    public RigState Rig { get; set; } = new();
    public WorldState World { get; set; } = new();
    /// <summary>The QPU lease — null until it is unlocked.</summary>
    public QpuLease? Qpu { get; set; }
    /// <summary>The connection currently in flight, or null.</summary>
    public Connection? Connection { get; set; }
    public List<RunningTool> RunningTools { get; set; } = new();
    /// <summary>Link seconds used, per link.</summary>
    public Dictionary<string, double> LinkSecondsUsed { get; set; } = new();
    /// <summary>Hosts whose link has been cut.</summary>
    public List<string> SeveredHosts { get; set; } = new();
    public List<ConnectionRecord> NightConnections { get; set; } = new();
    public List<Contract> Contracts { get; set; } = new();

    public List<Investigation> Investigations { get; set; } = new();
    public List<Delivery> Deliveries { get; set; } = new();
    public List<LaunderingJob> LaunderingJobs { get; set; } = new();
    public List<MailMessage> Mail { get; set; } = new();
    /// <summary>
    /// Pre-increments, so with LastId at 0 the first id handed out is 1. Ids stay unique only while
    /// every id comes from here.
    /// </summary>
    public long NextId() { LastId++; return LastId; }
    /// <summary>
    /// Settable so a loaded save resumes the sequence. Setting it lower than an id already issued
    /// would hand that id out again.
    /// </summary>
    public long LastId { get; set; }

    public DayJobState DayJob { get; set; } = new();
    public StoryState Story { get; set; } = new();
    public GameOutcome Outcome { get; set; }
    /// <summary>Which difficulty band this save was started on.</summary>
    public Difficulty Difficulty { get; set; } = Difficulty.Operator;
    /// <summary>Save-file shape version -- bumped (and migrated from) whenever <see cref="GameState"/> changes, so an older
    /// save is upgraded rather than failing silently.</summary>
    public const int CurrentSaveVersion = 1;
    /// <summary>
    /// A fresh state is stamped with the current version; a loaded save that carries its own value
    /// replaces this default, which is what lets older shapes be told apart.
    /// </summary>
    public int SaveVersion { get; set; } = CurrentSaveVersion;
}
