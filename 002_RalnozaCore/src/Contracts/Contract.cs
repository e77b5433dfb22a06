using Ralnoza.Core.World;

namespace Ralnoza.Core.Contracts;

/// <summary>Mutable per-save copy of a shipped <see cref="ContractDef"/>. Plain data.</summary>
public sealed class Contract
{
    public string Id { get; set; } = "";
    public ContractType Type { get; set; }
    /// <summary>The employer's company id, copied from the def.</summary>
    public string EmployerOrgId { get; set; } = "";
    /// <summary>The authored host this job concerns, copied from the def.</summary>
    public string TargetHostId { get; set; } = "";
    /// <summary>The concrete record this job concerns (the credential to change, the entry to remove,
    /// the file to copy or destroy).</summary>
    public string RecordId { get; set; }
    /// <summary>The filename the delivered file lands under.</summary>
    public string FileName { get; set; } = "";
    public string RequiredValue { get; set; }
    public System.Collections.Generic.Dictionary<string, string> TextArgs { get; set; } = new();
    /// <summary>The file this job copies, if any.</summary>
    public FileEntry? Payload { get; set; }
    public string TitleKey { get; set; }
    public string BriefKey { get; set; }
    public bool PaysClean { get; set; }
    public double HeatRelief { get; set; }

    public Contract Clone()
    {
        // MemberwiseClone copies every field shallowly, so strings and value fields are shared
        // while the mutable members below get their own copies.
        var clone = (Contract)MemberwiseClone();
        // Gives the clone its own argument map, so editing one contract's text arguments never
        // changes the other's.
        clone.TextArgs = new System.Collections.Generic.Dictionary<string, string>(TextArgs);
        // Copies the payload through its own Clone so the two contracts hold separate file
        // objects; a null payload stays null.
        clone.Payload = Payload?.Clone();
        return clone;
    }

    // ------------------------------------------------------------------
    // Progression + lifecycle.
    // ------------------------------------------------------------------

    public long Payout { get; set; }
    public int StandingReward { get; set; }
    public int MinStanding { get; set; }
    public int AlignmentDelta { get; set; }
    public string FollowUpMailKey { get; set; }
    public string FollowUpSender { get; set; }
    /// <summary>
    /// Null means the contract has no expiry day.
    /// </summary>
    public System.Nullable<int> ExpiresDay { get; set; }
    public ContractState State { get; set; }
    /// <summary>
    /// Null until the contract is completed.
    /// </summary>
    public System.Nullable<int> CompletedDay { get; set; }
}
