/*
 * Keeps in-game mail in the game state. Send stamps each message with a fresh id and the current
 * day, then emits MailReceived, and Read marks a message as read by id.
 */
namespace Ralnoza.Core.Systems;

using Ralnoza.Core.Loc;
using Ralnoza.Core.Mail;

/// <summary>In-game mail: delivery and read state.</summary>
internal static class MailSystem
{
    /// <summary>
    /// Mail sent without a box goes to Lattice.
    /// </summary>
    public static void Send(SimContext ctx, string sender, string subjectKey, string bodyKey, params (string, object)[] args) =>
        Send(ctx, MailBox.Lattice, sender, subjectKey, bodyKey, args);

    public static void Send(SimContext ctx, MailBox box, string sender, string subjectKey, string bodyKey, params (string, object)[] args)
    {
        // Arguments go through LocText.Of and are copied into a dictionary stored with the
        // message.
        var message = new MailMessage
        {
            Id = ctx.State.NextId(), Day = ctx.State.Clock.Day, Box = box, Sender = sender,
            SubjectKey = subjectKey, BodyKey = bodyKey,
            Args = LocText.Of(bodyKey, args).Args.ToDictionary(a => a.Key, a => a.Value)
        };
        ctx.State.Mail.Add(message);
        ctx.Emit(new MailReceived(message.Id));
    }

    public static LocText? Read(SimContext ctx, ReadMailCommand cmd)
    {
        var message = ctx.State.Mail.FirstOrDefault(m => m.Id == cmd.MailId);
        if (message == null) return SimContext.Err("error.mail.unknown");
        // Marking a message read again has no effect, and no event is emitted.
        message.Read = true;
        return null;
    }
}
