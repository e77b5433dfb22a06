using Ralnoza.Core;
using Ralnoza.Core.Contracts;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Rig;
using Ralnoza.Core.World;

namespace Ralnoza.Content;

/// <summary>
/// JSON-backed starting state for a new world — the seeded rig, hosts, organisations, contracts,
/// credentials, and mail.
/// </summary>
public sealed class WorldTemplate
{
    /// <summary>The rig a new world starts with.</summary>
    public RigState Rig { get; set; } = new();

    /// <summary>Clean credits a new world starts with.</summary>
    public long StartingCleanCredits { get; set; } = 0;

    /// <summary>Hosts seeded into the world.</summary>
    public List<Host> Hosts { get; set; } = new();

    /// <summary>Id of the QPU ledger host.</summary>
    public string QpuLedgerHostId { get; set; }

    /// <summary>Hosts known from the start.</summary>
    public List<string> KnownHosts { get; set; } = new();

    /// <summary>Scripts available from the start.</summary>
    public List<string> StarterScripts { get; set; } = new();

    /// <summary>Organisations seeded into the world.</summary>
    public List<Organisation> Organisations { get; set; } = new();

    /// <summary>Contracts available at start.</summary>
    public List<Ralnoza.Core.Contracts.Contract> Contracts { get; set; } = new();

    /// <summary>Accounts the player starts able to log in as.</summary>
    public List<Credential> Credentials { get; set; } = new();

    /// <summary>Messages in the inbox at start.</summary>
    public List<MailMessage> Mail { get; set; } = new();
}
