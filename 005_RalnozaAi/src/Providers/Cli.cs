using Ralnoza.Ai.Process;

namespace Ralnoza.Ai.Providers;

/// <summary>What the two command-line backends share: finding the program and one run of it.</summary>
internal static class Cli
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(120);

    /// <summary>Available when <c>&lt;program&gt; --version</c> exits 0; a missing program is unavailable.</summary>
    public static async Task<bool> AnswersAsync(SystemProcessRunner runner, SandboxDirectory workdir, string executable,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await runner.RunAsync(executable, ["--version"], null, workdir.Path, ProbeTimeout, cancellationToken);
            return result.ExitCode == 0 && !result.TimedOut;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>One non-interactive run with the whole request on standard input; the answer is stdout.</summary>
    public static async Task<AiResponse> CompleteAsync(SystemProcessRunner runner, SandboxDirectory workdir, string executable,
        IEnumerable<string> arguments, AiRequest request, CancellationToken cancellationToken)
    {
        var result = await runner.RunAsync(executable, arguments, request.System + "\n\n" + request.Prompt,
            workdir.Path, AnswerTimeout, cancellationToken);
        if (result.TimedOut)
            throw new TimeoutException($"{executable} gave no answer within {AnswerTimeout.TotalSeconds:0} s");
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"{executable} exited with {result.ExitCode}: {result.StandardError.Trim()}");
        return new AiResponse(result.StandardOutput.Trim());
    }
}
