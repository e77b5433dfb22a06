namespace Ralnoza.Core.Contracts;

/// <summary>
/// How a contract's targets count. DEVPLAN.md > 5.2: every one is file-centric - "files",
/// never "steal data from a system". The objective is the same every time
/// (Part 1.D > 3.16.5); only the flavour (faction, stakes, payout) varies, and that is
/// combinatorial.
/// </summary>
public enum ContractType
{
    /// <summary>Copy the targets off their hosts; each is a <i>StillEncrypted</i> then a <i>Done</i> flag.</summary>
    StealFile,

    /// <summary>Delete the targets.</summary>
    DeleteFile,

    /// <summary>Upload the targets to the client's drop host.</summary>
    PlantFile,

    /// <summary>Write a changed copy of the targets back.</summary>
    AlterRecord,

    /// <summary>Inspect each target - the same inspect a threat is answered with.</summary>
    Audit,
}
