using Ralnoza.Core;
using Ralnoza.Core.Loc;

namespace Ralnoza.Ai.Sidekick;

/// <summary>One turn of the conversation: the player's or the sidekick's.</summary>
public sealed record SidekickTurn(bool FromPlayer, string Text);

/// <summary>
/// Everything the sidekick is asked with: the question, the game as it stands, who the sidekick
/// is (name, language, tier), the shell's help text and the talk so far.
/// </summary>
public sealed record SidekickQuestion(string Message, GameState State, Catalog Catalog,
    IReadOnlyList<string> PlannedRoute, int Tier, string Language, string Name, string ShellHelp,
    IReadOnlyList<SidekickTurn> History);

/// <summary>
/// The answer. <see cref="Text"/> is the model's words, null when the advisor's
/// <see cref="Scripted"/> line stands instead; <see cref="ModelError"/> says why a model that was
/// asked did not answer; <see cref="Actions"/> are shell lines the game would accept.
/// </summary>
public sealed record SidekickReply(string? Text, LocText Scripted, string? ModelError, IReadOnlyList<string> Actions);
