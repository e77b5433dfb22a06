namespace Ralnoza.Core.Mail;

/// <summary>
/// One message. The subject and body are held as localisation keys and resolve when read.
/// </summary>
public sealed class MailMessage
{
    /// <summary>
    /// Day is the in-game day the message arrived.
    /// </summary>
    public long Id { get; set; }
    public string Sender { get; set; } = "";
    public int Day { get; set; }
    public MailBox Box { get; set; }
    /// <summary>Localisation key of the subject.</summary>
    public string SubjectKey { get; set; } = "";
    /// <summary>Localisation key of the body; its variables are in <see cref="Args"/>.</summary>
    public string BodyKey { get; set; } = "";
    /// <summary>
    /// Values are already strings, ready to be substituted into the body when it is read.
    /// </summary>
    public Dictionary<string, string> Args { get; set; } = new();
    public bool Read { get; set; }
}
