namespace Ralnoza.Ai;

/// <summary>One text completion: the standing instructions and the message they apply to.</summary>
public sealed record AiRequest(string System, string Prompt);

/// <summary>The model's answer as plain text.</summary>
public sealed record AiResponse(string Text);

/// <summary>
/// An AI backend. A backend that cannot answer throws from <see cref="CompleteAsync"/>; the
/// caller decides what to fall back to.
/// </summary>
public interface IAiProvider
{
    string Id { get; }
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
    Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default);
}
