namespace Ralnoza.Core;

/// <summary>Raised when a chat conversation starts.</summary>
public sealed record ChatStarted(string ChatId) : IGameEvent;

/// <summary><c>Option</c> indexes the chat's visible choices.</summary>
public sealed record ChatAnswered(string ChatId, int Option) : IGameEvent;
