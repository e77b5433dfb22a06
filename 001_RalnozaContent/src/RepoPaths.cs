namespace Ralnoza.Content;

/// <summary>
/// Locates the repository root from anywhere beneath it — bin output,
/// solution build outputs, or a test's working directory — by walking up to
/// the solution file. Keeps the game/ tree the single content source of
/// truth (GT-4) without hard-coded relative paths.
/// </summary>
public static class RepoPaths
{
    /// <summary>
    /// Walks parent directories until one holds Ralnoza.slnx, stopping at the filesystem root.
    /// With no start directory it begins from the app base directory.
    /// </summary>
    public static string FindRepoRoot(string? startDirectory = null)
    {
        var directory = new DirectoryInfo(startDirectory ?? AppContext.BaseDirectory);
        while (directory is not null)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Ralnoza.slnx")))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        // Reaching the root without a match throws instead of returning a guess.
        throw new DirectoryNotFoundException("Could not find Ralnoza.slnx above " + (startDirectory ?? AppContext.BaseDirectory));
    }

    /// <summary>game/content beneath the repository root.</summary>
    public static string ContentDirectory(string? startDirectory = null) =>
        Path.Combine(FindRepoRoot(startDirectory), "game", "content");
}
