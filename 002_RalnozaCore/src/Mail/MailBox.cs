namespace Ralnoza.Core.Mail;

/// <summary>
/// The two existing mailboxes, told apart only by where a message appears
/// (DEVPLAN.md > Part 3 > Mail); the inbox is one stream per account.
/// </summary>
public enum MailBox
{
    /// <summary>
    /// Implicit values; a message's box decides only where it appears, not which stream it belongs
    /// to.
    /// </summary>
    Lattice,
    Work,
}
