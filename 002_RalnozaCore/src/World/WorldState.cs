/*
 * Data model of the world the player connects into: organisations, hosts, and what each host holds
 * (accounts, person records, files and logs), plus the fixed value choices for each record
 * category. Hosts are keyed by ID in WorldState.Hosts. FindAccount and FindFile match names
 * ignoring case, while FindRecord needs the exact ID. IsHostile and Difficulty are computed and
 * marked JsonIgnore, so System.Text.Json writes only the settable members.
 */
using System.Text.Json.Serialization;

namespace Ralnoza.Core.World;

public sealed class Organisation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Account
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public int Strength { get; set; } = 3;
    public bool IsAdmin { get; set; }
    public bool InDictionary { get; set; }
}

public sealed class FileEntry
{
    public string Name { get; set; } = "";
    public int SizeMb { get; set; } = 1;
    public int EncryptionLevel { get; set; }
    public string? ContentKey { get; set; }
    public string? OriginHostId { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every member here is a string or a value type, so
    /// editing the copy never changes the original.
    /// </summary>
    public FileEntry Clone() => (FileEntry)MemberwiseClone();
}

/// <summary>A fact about a person. The client renders Value through a per-Category dropdown via <see cref="RecordValues.For"/>.</summary>
public sealed class PersonRecord
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public RecordCategory Category { get; set; }
    public string Value { get; set; } = "";
}

/// <summary>
/// Any category not listed gets an empty list. ConnectionSystem.AlterRecord then rejects every
/// value for a record in that category.
/// </summary>
public static class RecordValues
{
    /// <summary>The fixed dropdown for each category. Not free text — the point is the choice.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> For(RecordCategory category) => category switch
    {
        RecordCategory.Academic => new[] { "fail", "pass", "distinction" },
        RecordCategory.Criminal => new[] { "clean", "pending", "convicted" },
        RecordCategory.Medical => new[] { "fit", "restricted", "unfit" },
        RecordCategory.Employment => new[] { "active", "suspended", "terminated" },
        _ => System.Array.Empty<string>(),
    };
}

/// <summary>
/// A log is hostile for failed logins, record changes, file deletions, copies, uploads and
/// intrusions. Connection and Login entries are not hostile.
/// </summary>
public sealed class LogEntry
{
    public long Id { get; set; }
    public int Day { get; set; }
    public LogKind Kind { get; set; }
    public string FromHostId { get; set; } = "";
    public string Subject { get; set; } = "";
    public long ConnectionId { get; set; }
    public bool Gap { get; set; }
    public bool GapExamined { get; set; }

    [JsonIgnore]
    public bool IsHostile => Kind is LogKind.AuthFailed or LogKind.RecordChanged or LogKind.FileDeleted
        or LogKind.Intrusion or LogKind.FileCopied or LogKind.FileUploaded;
}

public sealed class Host
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string OrgId { get; set; } = "";
    public string Address { get; set; } = "";
    public HostKind Kind { get; set; }
    /// <summary>
    /// The lists start empty, so a host created or deserialised without them can be searched by the
    /// Find methods without null checks.
    /// </summary>
    public List<PersonRecord> Records { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<FileEntry> Files { get; set; } = new();
    public List<LogEntry> Logs { get; set; } = new();

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int ProxyLevel { get; set; }
    public int FirewallLevel { get; set; }
    public int MonitorLevel { get; set; }
    public bool NoInvestigation { get; set; }
    public bool Reserved { get; set; }

    public bool QkdLocked { get; set; }
    public string? QkdLink { get; set; }
    public int KeyQubits { get; set; }

    /// <summary>Sum of the host's proxy, firewall and monitor levels.</summary>
    [JsonIgnore]
    public int Difficulty => MonitorLevel + ProxyLevel + FirewallLevel;

    /// <summary>
    /// Account and file names are compared with OrdinalIgnoreCase, so "Admin" finds "admin". Record
    /// IDs use exact == comparison.
    /// </summary>
    public Account? FindAccount(string name) => Accounts.FirstOrDefault(a => string.Equals(a.Name, name, System.StringComparison.OrdinalIgnoreCase));
    public PersonRecord? FindRecord(string id) => Records.FirstOrDefault(r => r.Id == id);
    public FileEntry? FindFile(string name) => Files.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>Everything in the world that isn't the player: organisations and the hosts they run.</summary>
public sealed class WorldState
{
    public Dictionary<string, Organisation> Organisations { get; set; } = new();
    public Dictionary<string, Host> Hosts { get; set; } = new();
    public string? QpuLedgerHostId { get; set; }
}
