/*
 * Record for one authored effect: only Type is required, strings default to empty, Box to
 * MailBox.Lattice, Faction to null and Amount to zero.
 */
using Ralnoza.Core.Mail;
using Ralnoza.Core.Time;

namespace Ralnoza.Core.Story;

/// <summary>
/// One consequence, as authored.
/// </summary>
public sealed record StoryEffect
{
    public required StoryEffectType Type { get; init; }
    public string Id { get; init; } = "";
    public MailBox Box { get; init; } = MailBox.Lattice;
    public string Sender { get; init; } = "";
    public string Key { get; init; } = "";
    public Faction? Faction { get; init; }
    public int Amount { get; init; }
}
