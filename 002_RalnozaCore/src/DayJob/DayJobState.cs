namespace Ralnoza.Core.DayJob;

/// <summary>
/// The employee save section: standing at work, today's tickets and chats, and the rent cadence.
/// </summary>
public sealed class DayJobState
{
    /// <summary>The employer's company id.</summary>
    public const string EmployerOrgId = "org.aurelia";

    /// <summary>
    /// A new save starts employed with performance 50.
    /// </summary>
    public bool Employed { get; set; } = true;

    public int Performance { get; set; } = 50;

    /// <summary>1 until something says otherwise.</summary>
    public int AccessLevel { get; set; } = 1;

    public int Focus { get; set; }

    public int TechDebt { get; set; }

    /// <summary>
    /// Salary is a long, like the credit figures kept elsewhere.
    /// </summary>
    public long Salary { get; set; } = 180;

    public int SuspicionStage { get; set; }

    /// <summary>
    /// A per-day flag, separate from the lasting SuspicionStage.
    /// </summary>
    public bool SuspicionRaisedToday { get; set; }

    /// <summary>Today's inbox.</summary>
    public List<Ticket> Today { get; set; } = new();

    /// <summary>Recently seen ticket ids.</summary>
    public List<string> RecentTicketIds { get; set; } = new();

    /// <summary>Tickets queued for a later day.</summary>
    public List<string> QueuedTickets { get; set; } = new();

    /// <summary>Per-coworker standing.</summary>
    public Dictionary<string, int> Rapport { get; set; } = new();

    /// <summary>Recency memory for chat candidates.</summary>
    public List<string> RecentChatIds { get; set; } = new();

    /// <summary>Chats queued for a later day.</summary>
    public List<string> QueuedChats { get; set; } = new();

    /// <summary>Spoken <see cref="ChatDef.Once"/> chats — never again this run.</summary>
    public List<string> DoneChatIds { get; set; } = new();

    /// <summary>The chat you are reading, if any.</summary>
    public ChatState? Chat { get; set; }

    /// <summary>The day rent last came due.</summary>
    public int LastRentDay { get; set; } = 1;
}
