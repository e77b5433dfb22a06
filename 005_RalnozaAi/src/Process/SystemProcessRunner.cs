using System.Diagnostics;
using System.Text;

namespace Ralnoza.Ai.Process;

/// <summary>What a finished (or killed) program left behind.</summary>
public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut);

/// <summary>Runs an outside program with arguments and standard input, under a time limit.</summary>
public sealed class SystemProcessRunner
{
    /// <summary>
    /// Starting a program that is not there throws (as Process.Start does). On timeout the whole
    /// process tree is killed and the result says so; a cancelled caller gets the cancellation.
    /// </summary>
    public async Task<ProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, string? standardInput,
        string workingDirectory, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var info = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };
        foreach (string argument in arguments) info.ArgumentList.Add(argument);

        using var process = System.Diagnostics.Process.Start(info)!;
        // Both streams are drained from the start, so a chatty program never blocks on a full pipe
        // while its input is still being written.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            try
            {
                if (standardInput != null) await process.StandardInput.WriteAsync(standardInput.AsMemory(), limit.Token);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program closed its input without reading all of it; its exit code tells.
            }
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            cancellationToken.ThrowIfCancellationRequested();
            return new ProcessResult(-1, "", "", TimedOut: true);
        }
        return new ProcessResult(process.ExitCode, await output, await error, TimedOut: false);
    }
}
