using Ralnoza.Core;
using Ralnoza.Core.DayJob;
using Ralnoza.Core.Mail;
using Ralnoza.Core.Rig;
using Ralnoza.Core.World;

namespace Ralnoza.Content;

/// <summary>
/// JSON-backed per-employer office communications layer — the contacts and chat threads a Day Job
/// employer has in its office.
/// </summary>
public sealed class OfficeData
{
    /// <summary>The coworker contacts in this office.</summary>
    public List<CoworkerDef> Coworkers { get; set; } = new();

    /// <summary>Chat threads in this office.</summary>
    public List<ChatDef> Chats { get; set; } = new();
}
