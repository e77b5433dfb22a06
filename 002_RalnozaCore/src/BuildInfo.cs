namespace Ralnoza.Core;

/// <summary>
/// Which build is running: a run from source, or an export whose version was written into
/// build_info.txt.
/// </summary>
public sealed record BuildInfo(string Version, bool IsRelease)
{
    public static BuildInfo Source { get; } = new("0.1.0-dev", false);

    /// <summary>The exported scalar; an empty file leaves the source build.</summary>
    public static BuildInfo Parse(string text)
    {
        var version = text.Trim();
        return version.Length == 0 ? Source : new BuildInfo(version, true);
    }

    public override string ToString() => IsRelease ? Version : Version + " (source)";
}
