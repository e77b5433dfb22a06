namespace Ralnoza.Core.Story;

/// <summary>
/// The kinds of gameplay event an authored behaviour can listen to
/// (DEVPLAN.md > Part 1 > D > A.4): the save format's <c>contract_accepted</c>,
/// <c>contract_completed</c>, <c>contract_failed</c>, <c>file_copied</c>,
/// <c>file_deleted</c> and <c>software_bought</c>, plus the deliveries the flow
/// notifies by name (DEVPLAN.md > Part 1 > H): the inbox's two tests, the
/// migration's chat-setup arcs, and the quiet pointer's green dot. The numeric
/// values are pinned - only ever append (DESIGN.md > 7.1).
/// </summary>
public enum StoryEventKind
{
    /// <summary>
    /// Values are explicit and pinned because saves store them; a new kind takes the next unused
    /// number and is appended at the end.
    /// </summary>
    ContractAccepted = 0,
    ContractCompleted = 1,
    ContractFailed = 2,
    FileCopied = 3,
    FileDeleted = 4,
    SoftwareBought = 5,

    /// <summary>A player decision on the day's shift desk - the ticket reference (DEVPLAN.md > Part 3 > The day job).</summary>
    TicketResolved = 6,
    /// <summary>
    /// Pinned like the rest: ChatAnswered and PhaseStarted keep 7 and 8 even though their summaries
    /// are absent.
    /// </summary>
    ChatAnswered = 7,
    PhaseStarted = 8,

    /// <summary>The player started a laundering job - the payout is funds, not software (DEVPLAN.md > Part 3).</summary>
    LaunderingStarted = 9,

    /// <summary>The crafting workbench ordered a part - reference is the part's code (DEVPLAN.md > Part 3 > Rig).</summary>
    PartOrdered = 10,

    /// <summary>The crafting workbench installed a part - reference is the part's code (DEVPLAN.md > Part 3 > Rig).</summary>
    PartInstalled = 11,

    /// <summary>The player committed to a trace tracker run - reference is quantum|classical.</summary>
    TraceStarted = 12,

    /// <summary>A trace tracker run finished - reference is complete|caught|blind.</summary>
    TraceCompleted = 13,

    /// <summary>The player earned a promotion - reference is the new stage's role name (DEVPLAN.md > Part 2 > The career).</summary>
    Promoted = 14,

    /// <summary>A meeting ended in termination - the messages are what those contacts say about it (DEVPLAN.md > Part 2 > The career).</summary>
    Fired = 15,
}
