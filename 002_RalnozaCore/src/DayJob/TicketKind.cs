namespace Ralnoza.Core.DayJob;

/// <summary>How a ticket is answered.</summary>
public enum TicketKind
{
    /// <summary>Scan the right files; if the scan runs out unanswered, it goes to the team.</summary>
    Routine,

    /// <summary>No closing scan - the player works out the command from the hints alone.</summary>
    Puzzle,
}
