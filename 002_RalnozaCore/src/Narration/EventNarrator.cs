using Ralnoza.Core.Loc;
using Ralnoza.Core.Net;

namespace Ralnoza.Core.Narration;

/// <summary>One toast's text and tone — the shell heads it with the clock and draws it under the prompt.</summary>
/// <param name="Text">The sentence to show, in the player's language.</param>
/// <param name="Tone">The colour the sentence is drawn in.</param>
public sealed record Narration(LocText Text, Tone Tone);

/// <summary>
/// Turns the engine's events into toasts. The shell drains the engine's events after
/// every advance and shows one line per event, heading it with the clock.
///
/// <para>Events without a toast of their own — a connection closed for any reason but
/// an ordinary end, a tool that succeeded, a heat change that did not rise, a purchase
/// of an unknown tool — return null.</para>
/// </summary>
public static class EventNarrator
{
    /// <summary>The toast for an event, or null when it has none.</summary>
    /// <param name="e">The event to narrate.</param>
    /// <param name="catalog">The content catalog — tool families and versions are looked up here, the text staying in the language files.</param>
    public static Narration? Describe(IGameEvent e, Catalog catalog)
    {
        switch (e)
        {
            case ConnectionOpened:
                return Say(Tone.Info, "toast.connected");
            // Only an ordinary end gets a toast; a connection closed for any other reason falls
            // through to the default and returns null.
            case ConnectionClosed { Reason: CloseReason.Player }:
                return Say(Tone.Neutral, "toast.disconnected");
            case LoginSucceeded a:
                return Say(Tone.Good, "toast.login_ok", ("account", a.Account));
            case LoginFailed a:
                return Say(Tone.Bad, "toast.login_failed", ("account", a.Account));
            case HostScanned:
                return Say(Tone.Info, "toast.scanned");
            case PasswordCracked c:
                return Say(Tone.Good, "toast.cracked", ("account", c.Account), ("password", c.Password));
            case LayerBypassed b:
                // The bypass value is lowercased into a language-file reference, so each enum
                // member needs a matching "toolkind.<name>" entry.
                return Say(Tone.Good, "toast.bypassed", ("layer", "@toolkind." + b.Bypass.ToString().ToLowerInvariant()));
            case FileCopied f:
                return Say(Tone.Good, "toast.copied", ("file", f.FileName));
            case FileDeleted f:
                return Say(Tone.Good, "toast.deleted", ("file", f.FileName));
            case FileDecrypted d:
                return Say(Tone.Good, "toast.decrypted", ("file", d.FileName));
            case FileUploaded f:
                return Say(Tone.Good, "toast.uploaded", ("file", f.FileName));
            case RecordAltered r:
                return Say(Tone.Good, "toast.record_altered", ("value", "@record.value." + r.Value));
            // Only stages 2 and 3 have toasts; every other stage returns null.
            case HeatStageReached { Stage: 2 }:
                return Say(Tone.Bad, "toast.heat_fine");
            case HeatStageReached { Stage: 3 }:
                return Say(Tone.Bad, "toast.heat_seizure");
            // This must stay above the general ContractsOffered case, so an offer of exactly one
            // contract uses its singular text.
            case ContractsOffered { Count: 1 }:
                return Say(Tone.Info, "toast.contract_offered");
            case ContractsOffered o:
                return Say(Tone.Info, "toast.contracts_offered", ("count", o.Count));
            case LogScrubbed { Clean: true }:
                return Say(Tone.Good, "toast.scrubbed_clean");
            case LogScrubbed { Clean: false }:
                return Say(Tone.Warning, "toast.scrubbed_gap");
            // A failed tool shows its own message as it stands. A success, or a failure with no
            // message, gets no toast.
            case ToolFinished { Success: false, Message: LocText message }:
                return new Narration(message, Tone.Warning);
            case TraceStarted:
                return Say(Tone.Bad, "toast.trace_started");
            case TraceCompleted:
                return Say(Tone.Bad, "toast.traced");
            case ContractAccepted:
                return Say(Tone.Info, "toast.contract_accepted");
            case ContractFailed:
                return Say(Tone.Bad, "toast.contract_failed");
            case ContractCompleted c:
                return Say(Tone.Good, "toast.contract_paid", ("amount", c.Payout));
            // A purchase whose tool id is not in the catalog falls through to the default and
            // shows no toast.
            case SoftwareBought bought when catalog.Tools.TryGetValue(bought.ToolId, out ToolDef? tool):
                return Say(Tone.Good, "toast.software_bought", ("tool", "@tool." + tool.Family + ".name"), ("version", tool.Version));
            case PartOrdered p:
                return Say(Tone.Good, "toast.part_ordered", ("day", p.ArrivesDay));
            case PartInstalled:
                return Say(Tone.Good, "toast.part_installed");
            case LaunderingStarted:
                return Say(Tone.Info, "toast.laundering_started");
            case QpuRented r:
                return Say(Tone.Good, "toast.qpu_rented", ("qubits", r.Qubits));
            case KeyBroken:
                return Say(Tone.Good, "toast.key_broken");
            case LinkJoined j:
                // The seconds are rounded up, so 0.2 seconds remaining still shows as 1 and never
                // as 0.
                return Say(Tone.Good, "toast.link_joined", ("seconds", (int)Math.Ceiling(j.SecondsLeft)));
            case LinkLeft:
                return Say(Tone.Warning, "toast.link_left");
            case LinkExposed:
                return Say(Tone.Bad, "toast.link_exposed");
            case LinkSevered:
                return Say(Tone.Bad, "toast.link_severed");
            case MailReceived:
                return Say(Tone.Info, "toast.mail");
            case SidekickSpoke:
                return Say(Tone.Info, "toast.sidekick_spoke");
            case MissionStarted m:
                return Say(Tone.Info, "toast.mission_started", ("mission", "@" + m.MissionId + ".title"));
            case MissionCompleted m:
                return Say(Tone.Good, "toast.mission_completed", ("mission", "@" + m.MissionId + ".title"));
            // Only a rise in heat shows a toast, and that toast's text key is the event's own
            // reason key.
            case HeatChanged h when h.New > h.Old:
                return Say(Tone.Bad, h.ReasonKey);
            default:
                return null;
        }
    }

    private static Narration Say(Tone tone, string key, params (string, object?)[] args) => new(LocText.Of(key, args), tone);
}
