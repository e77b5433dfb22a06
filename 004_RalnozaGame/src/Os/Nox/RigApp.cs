/*
 * Builds the rig window from the simulation state `S` and the catalog. It shows a grid of
 * capability stats, the installed parts slot by slot, spare parts and pending deliveries, and the
 * rig's files with decrypt, read and delete buttons. While `_viewingKey` is set, `Rebuild` shows
 * only that file's text instead. Decryption progress bars are kept in `_bars` under the running
 * tool's id, so `Tick` can move them without a rebuild. Buttons either send commands through
 * `G.Do` or change the viewing fields and call `MarkDirty` to get a fresh `Rebuild`.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Tools;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// The rig manager. Everything the player owns and why it is fast: CPU and GPU multipliers, memory, storage,
/// bandwidth, relay sockets, the power and cooling budget, what is installed, the spare parts on the shelf,
/// what the shop has on order, and the files that live on the rig.
/// </summary>
public partial class RigApp : NoxWindow
{
    /// <summary>
    /// When non-null, this is the `ContentKey` of the file being read, and it is looked up through
    /// `G.T` as a translation key. The Read button sets it and the Close button clears it.
    /// </summary>
    private string? _viewingKey;
    private string? _viewingName;
    /// <summary>
    /// Running-tool id to the bar drawn for it in the current build, for `Tick` to update.
    /// </summary>
    private readonly Dictionary<long, ProgressBar> _bars = new();

    protected override string TitleKey => "ui.rig.title";
    protected override Vector2 DefaultSize => new(560, 660);

    protected override void Rebuild()
    {
        Ui.Clear(Body);
        // Emptied with the body so that `Tick` only writes to bars that belong to this build.
        _bars.Clear();

        var catalog = G.Sim.Catalog;
        var stats = Ralnoza.Core.Rig.RigStats.Compute(S.Rig, catalog);

        // Reader mode: a heading with a close button above the file text, then an early return, so
        // none of the rig view is built.
        if (_viewingKey is not null)
        {
            // Close clears the key and marks the window dirty, so the next `Rebuild` draws the
            // full rig view again.
            Body.AddChild(Ui.Row(8, Ui.Expand(Ui.Heading(_viewingName ?? "")), Ui.Btn(G.T("ui.close"), () => { _viewingKey = null; MarkDirty(); })));
            var (scroll, view) = Ui.ScrollList(6);
            view.AddChild(Ui.Wrapped(G.T(_viewingKey), 14));
            Body.AddChild(scroll);
            return;
        }

        // Used storage is the sum of file sizes against the rig's capacity; files of 120 and 80 MB
        // on a 500 MB rig show "200 / 500 MB".
        var storage = S.Rig.Files.Sum(f => f.SizeMb);

        // The capability panel: what this rig can do, how hard, how hot.
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 4);
        AddStat(grid, "ui.rig.cpu", $"×{stats.Cpu:0.#}");
        AddStat(grid, "ui.rig.gpu", $"×{stats.Gpu:0.#}");
        AddStat(grid, "ui.rig.memory", $"{stats.MemoryGb:0.#} GB");
        AddStat(grid, "ui.rig.storage", $"{storage} / {stats.StorageMb} MB");
        AddStat(grid, "ui.rig.bandwidth", $"{stats.BandwidthMbps:0} Mbit/s");
        AddStat(grid, "ui.rig.relays", $"{stats.MaxRelays}");
        // Power and throttle turn red whenever throttle is below 1; a throttle of 0.75 reads "75
        // %".
        AddStat(grid, "ui.rig.power", $"{stats.PowerDraw:0.#} / {stats.Cooling:0.#}", stats.Throttle < 1 ? Palette.Danger : Palette.Text);
        AddStat(grid, "ui.rig.throttle", $"{stats.Throttle * 100:0} %", stats.Throttle < 1 ? Palette.Danger : Palette.Ok);
        // The qubit row appears only if any quantum slot is filled; a count of 0 means the set is
        // incomplete and shows a warning text instead.
        if (S.Rig.Installed.Keys.Any(slot => slot is Ralnoza.Core.Rig.RigSlot.Qpu or Ralnoza.Core.Rig.RigSlot.QpuFridge or Ralnoza.Core.Rig.RigSlot.QpuControl))
        {
            var qubits = GameQueries.OwnQubits(S, catalog);
            AddStat(grid, "ui.rig.qubits",
                qubits > 0 ? G.T("ui.part.qpu", ("n", qubits)) : G.T("ui.rig.qubits_incomplete"),
                qubits > 0 ? Palette.Ok : Palette.Warn);
        }
        Body.AddChild(Ui.Card(grid));

        var (columnScroll, column) = Ui.ScrollList(4);
        Body.AddChild(columnScroll);

        // The chassis, slot by slot.
        column.AddChild(Ui.Heading(G.T("ui.rig.installed")));
        // Rows follow the enum's order; a slot that is empty, or whose part id the catalog lacks,
        // is skipped.
        foreach (var slot in System.Enum.GetValues<Ralnoza.Core.Rig.RigSlot>())
        {
            if (!S.Rig.Installed.TryGetValue(slot, out var partId) || !catalog.Parts.TryGetValue(partId, out var part)) continue;
            var slotLabel = Ui.Text(G.T("slot." + slot.ToString().ToLowerInvariant()), 13, Palette.Dim);
            slotLabel.CustomMinimumSize = new Vector2(110, 0);
            column.AddChild(Ui.Row(8, slotLabel, Ui.Expand(Ui.Text(G.T($"part.{part.Id}.name"))), Ui.Text(Describe(part), 12, Palette.Cyan)));
        }

        // Bought, but not yet installed.
        if (S.Rig.Inventory.Count > 0 || S.Deliveries.Count > 0)
        {
            column.AddChild(new HSeparator());
            column.AddChild(Ui.Heading(G.T("ui.rig.inventory")));
            foreach (var partId in S.Rig.Inventory)
            {
                if (!catalog.Parts.TryGetValue(partId, out var part)) continue;
                // The lambda captures this copy, and the Install button sends the part id as an
                // `InstallPartCommand`.
                var id = partId;
                column.AddChild(Ui.Row(8, Ui.Expand(Ui.Text(G.T($"part.{part.Id}.name"))), Ui.Text(Describe(part), 12, Palette.Cyan), Ui.Btn(G.T("ui.rig.install"), () => G.Do(new InstallPartCommand(id)), ButtonKind.Primary)));
            }
            // Deliveries are shown dimmed with their arrival day and have no button.
            foreach (var delivery in S.Deliveries)
                column.AddChild(Ui.Row(8, Ui.Expand(Ui.Text(G.T($"part.{delivery.PartId}.name"), color: Palette.Dim)), Ui.Text(G.T("ui.rig.arrives", ("day", delivery.ArrivesDay)), 12, Palette.Warn)));
        }

        // The files on this rig; locked ones carry a decrypt button, readable ones a read button.
        column.AddChild(new HSeparator());
        column.AddChild(Ui.Heading(G.T("ui.rig.files")));
        if (S.Rig.Files.Count == 0)
            column.AddChild(Ui.Text(G.T("ui.empty"), color: Palette.Faint));

        foreach (var file in S.Rig.Files)
        {
            var fileName = file.Name;
            var name = Ui.Expand(Ui.Text(file.Name));
            name.ClipText = true;
            var row = Ui.Row(8, name, Ui.Text(G.T("ui.megabytes", ("n", file.SizeMb)), 12, Palette.Dim));

            // A file counts as being cracked when a running tool has the file's name as its `Arg`
            // and the catalog lists that tool as a `Decrypter`.
            var crack = S.RunningTools.FirstOrDefault(t => t.Arg == file.Name && catalog.Tools[t.ToolId].Kind == ToolKind.Decrypter);
            // A running crack takes precedence over the encrypted label; the Read button only
            // appears for files with level 0 that carry a content key.
            if (crack is not null)
            {
                var bar = Ui.Bar(Palette.Cyan, 10, 140);
                bar.Value = crack.Progress;
                _bars[crack.Id] = bar;
                row.AddChild(bar);
            }
            else if (file.EncryptionLevel > 0)
            {
                row.AddChild(Ui.Text(G.T("ui.encrypted", ("n", file.EncryptionLevel)), 11, Palette.Warn));
                // Only the best owned decrypter is offered. The button is disabled when there is
                // none, or when its version is below the file's level: a version 2 tool against a
                // level 3 file is disabled, while version 3 is enabled.
                var crackers = ToolLibrary.BestOwned(S.Rig, catalog, ToolKind.Decrypter);
                var btn = Ui.Btn(G.T("ui.rig.decrypt"), () => G.Do(new StartToolCommand(crackers?.Id ?? "", fileName)));
                if (crackers is null) { btn.Disabled = true; btn.TooltipText = G.T("ui.rig.no_decrypter"); }
                else if (crackers.Version < file.EncryptionLevel) { btn.Disabled = true; btn.TooltipText = G.T("error.tool.version_too_low", ("level", file.EncryptionLevel)); }
                row.AddChild(btn);
            }
            else if (file.ContentKey is not null)
            {
                var key = file.ContentKey;
                row.AddChild(Ui.Btn(G.T("ui.rig.read"), () => { _viewingKey = key; _viewingName = fileName; MarkDirty(); }));
            }

            // Every file gets a delete button, including files still being decrypted.
            row.AddChild(Ui.Btn("✕", () => G.Do(new DeleteRigFileCommand(fileName)), ButtonKind.Ghost, tooltip: G.T("ui.remote.delete")));
            column.AddChild(row);
        }
    }

    protected override void Tick(double delta)
    {
        foreach (var (runId, bar) in _bars)
        {
            // If the run has left `RunningTools`, its bar keeps its last value until the next
            // `Rebuild`.
            var tool = S.RunningTools.FirstOrDefault(t => t.Id == runId);
            if (tool is not null)
                bar.Value = tool.Progress;
        }
    }

    // --- UI -------------------------------------------------------------------------------

    /// <summary>The owned numbers in a player's language: what a part is for.</summary>
    public static string Describe(PartDef part)
    {
        // This method is static, so it reaches the translator through `GameRoot.Instance` rather
        // than `G`. Any slot not listed in the switch gives an empty string.
        var game = GameRoot.Instance;
        return part.Slot switch
        {
            Ralnoza.Core.Rig.RigSlot.Cpu => game.T("ui.part.cpu", ("n", part.Cpu.ToString("0.#"))),
            Ralnoza.Core.Rig.RigSlot.Gpu => game.T("ui.part.gpu", ("n", part.Gpu.ToString("0.#"))),
            Ralnoza.Core.Rig.RigSlot.Memory => game.T("ui.part.memory", ("n", part.MemoryGb.ToString("0"))),
            Ralnoza.Core.Rig.RigSlot.Storage => game.T("ui.part.storage", ("n", part.StorageGb)),
            Ralnoza.Core.Rig.RigSlot.Network => game.T("ui.part.network", ("mbps", part.BandwidthMbps.ToString("0")), ("relays", part.MaxRelays)),
            Ralnoza.Core.Rig.RigSlot.Cooling => game.T("ui.part.cooling", ("n", part.Cooling.ToString("0"))),
            Ralnoza.Core.Rig.RigSlot.Qpu => game.T("ui.part.qpu", ("n", part.Qubits)),
            Ralnoza.Core.Rig.RigSlot.QpuFridge => game.T("ui.part.qpufridge"),
            Ralnoza.Core.Rig.RigSlot.QpuControl => game.T("ui.part.qpucontrol"),
            _ => ""
        };
    }

    /// <summary>
    /// Adds two cells, a label and a value, so the four-column grid holds two stats per row.
    /// </summary>
    private static void AddStat(GridContainer grid, string key, string value, Color? color = null)
    {
        grid.AddChild(Ui.Text(GameRoot.Instance.T(key), 12, Palette.Dim));
        grid.AddChild(Ui.Text(value, 13, color ?? Palette.Text));
    }
}
