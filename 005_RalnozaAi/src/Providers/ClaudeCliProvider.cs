using Ralnoza.Ai.Process;

namespace Ralnoza.Ai.Providers;

/// <summary>Claude Code in print mode: <c>claude -p --output-format text [--model M]</c>, prompt on stdin.</summary>
public sealed class ClaudeCliProvider(SystemProcessRunner runner, SandboxDirectory workdir, string? model, string executable)
    : IAiProvider
{
    public string Id => "claude-cli";

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Cli.AnswersAsync(runner, workdir, executable, cancellationToken);

    public Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default)
        => Cli.CompleteAsync(runner, workdir, executable,
            ["-p", "--output-format", "text", .. model == null ? Array.Empty<string>() : ["--model", model]],
            request, cancellationToken);
}
