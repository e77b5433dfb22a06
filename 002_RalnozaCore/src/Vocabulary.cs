/*
 * Holds word pools for generated names. Every pool defaults to empty, so an unset vocabulary gives
 * empty lists rather than null.
 */
namespace Ralnoza.Core;

/// <summary>Generative naming material.</summary>
public sealed record Vocabulary
{
    public IReadOnlyList<string> FirstNames { get; init; } = [];
    public IReadOnlyList<string> LastNames { get; init; } = [];
    /// <summary>
    /// File-name lists for each host kind. In FilesFor, a kind that is absent or mapped to an empty
    /// list falls back to GenericFileNames.
    /// </summary>
    public IReadOnlyDictionary<World.HostKind, IReadOnlyList<string>> FileNames { get; init; } =
        new Dictionary<World.HostKind, IReadOnlyList<string>>();
    public IReadOnlyList<string> GenericFileNames { get; init; } = [];
    public IReadOnlyList<string> PayloadNames { get; init; } = [];

    /// Kind-flavored names, falling back to the generic pool.
    public IReadOnlyList<string> FilesFor(World.HostKind kind) =>
        FileNames.TryGetValue(kind, out var names) && names.Count > 0 ? names : GenericFileNames;
}
