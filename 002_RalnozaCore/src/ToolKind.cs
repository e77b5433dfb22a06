namespace Ralnoza.Core;

/// <summary>
/// The eighteen tools (DEVPLAN.md > Part 3 > Software). The catalogue, versions and
/// prices live in Ralnoza.Game's catalogue data; this is only the kind tag, and it
/// is the serialised identity of every bought tool. The numeric values are pinned - only
/// ever append (DESIGN.md > 7.1).
/// </summary>
public enum ToolKind
{
    /// <summary>
    /// Values are explicit because they are the saved identity of a bought tool; renumbering or
    /// inserting one would reload old saves as a different tool.
    /// </summary>
    Scanner = 0,
    DictionaryCracker = 1,
    BruteCracker = 2,
    ProxyBypass = 3,
    FirewallBypass = 4,
    MonitorBypass = 5,
    FileCopier = 6,
    FileUploader = 7,
    FileDeleter = 8,
    Decrypter = 9,
    LogDeleter = 10,
    TraceTracker = 11,
    SidekickRuntime = 12,
    CaseFeed = 13,
    KeyBreaker = 14,
    QuantumCracker = 15,
    Entangler = 16,
    Collapse = 17,
}
