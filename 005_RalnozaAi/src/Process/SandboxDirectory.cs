namespace Ralnoza.Ai.Process;

/// <summary>
/// An empty folder under the temp directory where the command-line backends run, so an agent
/// sees none of the player's files.
/// </summary>
public sealed class SandboxDirectory
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ralnoza-ai-").FullName;
}
