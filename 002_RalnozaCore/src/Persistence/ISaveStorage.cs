namespace Ralnoza.Core.Persistence;

/// <summary>
/// Where a save snapshot lives - the host's business (DEVPLAN.md > Part 4 > Platforms:
/// <c>Platform.Storage</c>). The core sees only text keyed by a save's name, so the codec and framing are
/// testable with memory and clipboard code never leaks into the core (DEVPLAN.md > 8.6.1).
/// </summary>
public interface ISaveStorage
{
    /// <summary>Every save that reads, in slot order.</summary>
    IReadOnlyList<SaveFile> List();

    /// <summary>The payload under <paramref name="name"/>, or <c>null</c> if it does not read. Never throws.</summary>
    string? Read(string name);

    /// <summary>Writes <paramref name="text"/> under <paramref name="name"/>, replacing any save of that name.</summary>
    void Write(string name, string text);

    /// <summary>Removes the save under <paramref name="name"/>; a missing one is not an error.</summary>
    void Delete(string name);
}

/// <summary>What a save was made of - and what pruning knows, by name only.</summary>
public enum SaveKind
{
    /// <summary>The rolling auto-save, written when a day turns over with no action pending (DEVPLAN.md > Part 4 > Persistence).</summary>
    Auto,

    /// <summary>A named save from the in-world menu.</summary>
    Manual,
}
