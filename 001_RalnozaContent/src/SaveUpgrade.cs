using Ralnoza.Core;
using Ralnoza.Core.World;

namespace Ralnoza.Content;

/// <summary>
/// Save migration lives outside Core (architecture: no content knowledge in
/// Core; Core stays pure). This enriches a deserialized state with
/// fields added after the save's schema version.
/// </summary>
public static class SaveUpgrade
{
    /// <summary>
    /// Applies authored data a schema-v2 save predates: the ledger anchor,
    /// organisations, hosts, plus per-host qkdLinks and per-file
    /// contentKeys. Only fills what is missing, so an upgraded later save
    /// round-trips unchanged. Returns the ids of hosts newly added.
    /// </summary>
    public static IReadOnlyList<string> Apply(GameState state, ContentPack pack)
    {
        var template = pack.ReadWorld();
        var added = new List<string>();

        foreach (var organisation in template.Organisations)
        {
            // TryAdd keeps the save's own organisation when the id already exists, so saved
            // changes are never overwritten.
            state.World.Organisations.TryAdd(organisation.Id, organisation);
        }

        foreach (var host in template.Hosts)
        {
            if (!state.World.Hosts.TryAdd(host.Id, host))
            {
                // The host already exists (a v2 save predates it); carry over
                // any authored fields the save did not have.
                var existing = state.World.Hosts[host.Id];
                // Only a null QkdLink is filled in. A link the save already holds is left as is.
                existing.QkdLink ??= host.QkdLink;
                foreach (var file in host.Files.Where(f => f.ContentKey is not null))
                {
                    // Copies of the authored file already downloaded to the rig also get the
                    // content key, matched by origin host and a case-insensitive name.
                    var onDisk = state.Rig.Files
                        .Where(f => f.OriginHostId == host.Id && string.Equals(f.Name, file.Name, StringComparison.OrdinalIgnoreCase));
                    // FindFile may return null, which OfType drops, so a host missing the file
                    // only updates rig copies.
                    foreach (var rigFile in onDisk.Append(existing.FindFile(file.Name)).OfType<FileEntry>())
                    {
                        rigFile.ContentKey ??= file.ContentKey;
                    }
                }

                continue;
            }

            // Newly added hosts go into the state as the template's own objects and are reported
            // so callers can react to them.
            added.Add(host.Id);
        }

        state.World.QpuLedgerHostId ??= template.QpuLedgerHostId;
        return added;
    }
}
