using Ralnoza.Core.Story;

namespace Ralnoza.Core.DayJob;

/// <summary>
/// An answerable desk chat, authored as ids + l10n keys.
/// </summary>
public sealed record ChatDef
{
    /// <summary>
    /// Other state refers to chats by this id, so it should be unique.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Who asks.</summary>
    public required string Coworker { get; init; }

    /// <summary>
    /// Defaults to empty, so a chat authored without options still has a list.
    /// </summary>
    public IReadOnlyList<ChatOptionDef> Options { get; init; } = [];

    /// <summary>Gates which chats are in play.</summary>
    public StoryCondition When { get; init; } = new();

    /// <summary>Marks a story chat.</summary>
    public bool Story { get; init; }

    /// <summary>Spoken once, then never again that run.</summary>
    public bool Once { get; init; }
}

/// <summary>
/// Durable chat-window state: which chat is open and the answer given, if any.
/// </summary>
public sealed class ChatState
{
    public string DefId { get; set; } = "";
    /// <summary>
    /// Null until an answer is picked.
    /// </summary>
    public int? Answer { get; set; }
}
