using Ralnoza.Ai.Process;

namespace Ralnoza.Ai.Providers;

/// <summary>
/// Codex in non-interactive mode: <c>codex exec --skip-git-repo-check --sandbox read-only
/// --color never [--model M] -</c>, prompt on stdin; the final message is stdout.
/// </summary>
public sealed class CodexCliProvider(SystemProcessRunner runner, SandboxDirectory workdir, string? model, string executable)
    : IAiProvider
{
    public string Id => "codex-cli";

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Cli.AnswersAsync(runner, workdir, executable, cancellationToken);

    public Task<AiResponse> CompleteAsync(AiRequest request, CancellationToken cancellationToken = default)
        => Cli.CompleteAsync(runner, workdir, executable,
            ["exec", "--skip-git-repo-check", "--sandbox", "read-only", "--color", "never",
                .. model == null ? Array.Empty<string>() : ["--model", model], "-"],
            request, cancellationToken);
}
