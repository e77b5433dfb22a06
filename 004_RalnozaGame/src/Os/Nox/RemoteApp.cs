/*
 * Builds and refreshes the remote console for the host the player is connected to, turning game
 * state into stacked cards of labels, buttons and progress bars. Rebuild tears the whole body down
 * and recreates it from the current connection, scan and login state, while Tick only refreshes
 * the live values the build left behind. The build records those values in the bar map and the
 * link-clock fields, which Tick reads and Rebuild resets. Every action goes out as a command
 * through G.Do, and tool actions go through StartBest, which picks the best owned tool of the
 * wanted kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Tools;
using Ralnoza.Core.World;
using Host = Ralnoza.Core.World.Host;

namespace Ralnoza.Game.Os.Nox;

/// <summary>The Remote console. Until a host has been scanned, the player logs in by
/// typing an account and password. After the SCAN tool has run, Remote shows what the
/// scan learned — the defences raised and the accounts seen. Security is layered:
/// monitoring, proxies, firewall, then a QKD link and a key.</summary>
public partial class RemoteApp : NoxWindow
{
    /// <summary>
    /// Bars keyed by running-tool id so Tick can update each one; bars for runs that have ended
    /// stay here, untouched, until the next Rebuild clears the map.
    /// </summary>
    private readonly Dictionary<long, ProgressBar> _bars = [];
    /// <summary>
    /// The typed account and password are never reset in Rebuild, so text entered in the manual
    /// login survives every redraw of the window.
    /// </summary>
    private string _account = "";
    private string _password = "";
    /// <summary>
    /// Set only when LinkRow shows a joined link; Tick reads both fields through UpdateLinkClock.
    /// </summary>
    private Label? _linkClock;
    private string? _linkId;

    protected override string TitleKey => "ui.remote.title";
    protected override Vector2 DefaultSize => new(640, 720);

    /// <summary>
    /// Clears the bar map and link fields before anything is built, so Tick never touches controls
    /// from an earlier build.
    /// </summary>
    protected override void Rebuild()
    {
        Ui.Clear(Body);
        _bars.Clear();
        _linkClock = null;
        _linkId = null;
        if (S.Connection == null)
        {
            Body.AddChild(Ui.Wrapped(G.T("ui.remote.none"), 14, Palette.Dim));
            return;
        }

        // Which cards appear depends on state: files once logged in, upload once logged in with
        // files on the rig, and records and logs only with admin rights.
        var host = S.World.Hosts[S.Connection.TargetHostId];
        var scanned = S.Player.ScannedHosts.Contains(host.Id);
        var org = S.World.Organisations.GetValueOrDefault(host.OrgId);

        var title = Ui.Text(host.Name, 20, Colors.White);
        title.AddThemeFontOverride("font", Ui.DisplayBold);
        Body.AddChild(title);
        Body.AddChild(Ui.Text($"{host.Address}  ·  {G.T($"hostkind.{host.Kind.ToString().ToLowerInvariant()}")}" +
                              $"  ·  {org?.Name ?? ""}", 12, Palette.Dim));

        var (scroll, inner) = Ui.ScrollList();
        Body.AddChild(scroll);

        // Security first: until SCAN has run there is nothing to see but a button.
        inner.AddChild(SecurityCard(host, scanned));
        inner.AddChild(SessionCard(host, S.Connection.LoggedInAs, S.Connection.IsAdmin, scanned));

        if (S.Connection.LoggedInAs != null)
            inner.AddChild(FilesCard(host));
        if (S.Connection.LoggedInAs != null && S.Rig.Files.Count > 0)
            inner.AddChild(UploadCard());
        if (S.Connection.IsAdmin && host.Records.Count > 0)
            inner.AddChild(RecordsCard(host));
        if (S.Connection.IsAdmin)
            inner.AddChild(LogsCard(host, S.Connection.Id));
    }

    /// <summary>Live readouts: tool bars and the QKD lock's clock.</summary>
    protected override void Tick(double delta)
    {
        foreach (var (runId, bar) in _bars)
        {
            // Finds the run by id each tick; a run no longer listed leaves its bar at its last
            // value.
            var run = S.RunningTools.FirstOrDefault(t => t.Id == runId);
            if (run != null) bar.Value = run.Progress;
        }
        UpdateLinkClock();
    }

    /// <summary>How exposed to attack you are. Nothing is known until the host has
    /// been scanned; after that each defensive layer the scan found stands as a row,
    /// with the tool that circumvents it and any tool already running against it.
    /// The QKD link and the key come last.</summary>
    private Control SecurityCard(Host host, bool scanned)
    {
        var card = Ui.Col(6, Ui.Heading(G.T("ui.remote.security")));
        // Before the scan the card offers just SCAN, or the scanner's bar once it runs.
        if (!scanned)
        {
            var run = Running(ToolKind.Scanner);
            var row = Ui.Row(8, Ui.Expand(Ui.Wrapped(G.T("ui.remote.unscanned"), 13, Palette.Dim)));
            row.AddChild(run != null ? BarFor(run, 120) : Ui.Btn(G.T("ui.remote.scan"), () => StartBest(ToolKind.Scanner), ButtonKind.Primary));
            card.AddChild(row);
            return Ui.Card(card);
        }

        card.AddChild(LayerRow("ui.layer.monitor", "ui.layer.monitor.hint", host.MonitorLevel, ToolKind.MonitorBypass));
        card.AddChild(LayerRow("ui.layer.proxy", "ui.layer.proxy.hint", host.ProxyLevel, ToolKind.ProxyBypass));
        card.AddChild(LayerRow("ui.layer.firewall", "ui.layer.firewall.hint", host.FirewallLevel, ToolKind.FirewallBypass));
        // The link row appears only on QKD-locked hosts and the key row only when the key has a
        // positive qubit count.
        if (host.QkdLocked) card.AddChild(LinkRow(host));
        if (host.KeyQubits > 0) card.AddChild(KeyRow(host));
        return Ui.Card(card);
    }

    private Control LinkRow(Host host)
    {
        var catalog = G.Sim.Catalog;
        // True when any installed software id maps, through the catalog, to a tool of the given
        // kind; ids absent from the catalog are skipped.
        bool Owns(ToolKind kind) => S.Rig.Software.Any(id =>
            catalog.Tools.TryGetValue(id, out var tool) && tool.Kind == kind);

        // A shut link offers Entangler (a bar while one runs, a button only if one is owned,
        // otherwise just the warning); an open link shows its countdown and offers Collapse the
        // same way.
        if (GameQueries.LinkShut(S, catalog, host))
        {
            var run = Running(ToolKind.Entangler);
            var row = Ui.Row(10, Ui.Expand(Ui.Wrapped(G.T(run == null ? "ui.remote.qkd" : "ui.remote.entangling"),
                13, run == null ? Palette.Danger : Palette.Warn)));
            if (run != null) row.AddChild(BarFor(run, 140));
            else if (Owns(ToolKind.Entangler)) row.AddChild(
                Ui.Btn(G.T("ui.remote.entangle"), () => StartBest(ToolKind.Entangler), ButtonKind.Primary, tooltip: G.T("ui.remote.entangle.hint")));
            return row;
        }
        // Recording the link id and label here is what turns on the countdown refresh in Tick.
        _linkId = host.QkdLink;
        _linkClock = Ui.Wrapped("", 13, Palette.Warn);
        UpdateLinkClock();
        var joined = Ui.Row(10, Ui.Expand(_linkClock));
        var running = Running(ToolKind.Collapse);
        if (running != null) joined.AddChild(BarFor(running, 140));
        else if (Owns(ToolKind.Collapse)) joined.AddChild(
            Ui.Btn(G.T("ui.remote.collapse"), () => StartBest(ToolKind.Collapse), tooltip: G.T("ui.remote.collapse.hint")));
        return joined;
    }

    private void UpdateLinkClock()
    {
        // The label can already be freed by Ui.Clear, and the sim may be gone, so both are checked
        // before writing.
        if (_linkClock == null || _linkId == null || !GodotObject.IsInstanceValid(_linkClock)
            || G.Sim == null) return;
        // Rounded up, so 2.3 seconds left reads as 3 and the clock shows 0 only when none remain.
        _linkClock.Text = G.T("ui.remote.joined",
            ("seconds", (int)Math.Ceiling(GameQueries.LinkSecondsLeft(S, G.Sim.Catalog, _linkId))));
    }

    private Control KeyRow(Host host)
    {
        // A key that no longer stands is shown as broken in the OK colour, with no action offered.
        if (!GameQueries.KeyStands(S, host))
            return Ui.Wrapped(G.T("ui.remote.key_broken", ("qubits", host.KeyQubits)), 13, Palette.Ok);
        var row = Ui.Row(10, Ui.Expand(Ui.Wrapped(G.T("ui.remote.key", ("qubits", host.KeyQubits)), 13, Palette.Warn)));
        var run = Running(ToolKind.KeyBreaker);
        if (run != null) row.AddChild(BarFor(run, 140));
        else row.AddChild(Ui.Btn(G.T("ui.remote.shor"), () => StartBest(ToolKind.KeyBreaker), ButtonKind.Primary,
            tooltip: G.T("ui.remote.shor.hint", ("qubits", host.KeyQubits))));
        return row;
    }

    private Control LayerRow(string nameKey, string hintKey, int level, ToolKind bypass)
    {
        var label = Ui.Text(G.T(nameKey), 14);
        label.CustomMinimumSize = new Vector2(90, 0);
        label.TooltipText = G.T(hintKey);
        label.MouseFilter = Control.MouseFilterEnum.Stop;
        var row = Ui.Row(10, label);
        // A level of zero or below means the layer is absent and gets no action.
        if (level <= 0)
        {
            row.AddChild(Ui.Text(G.T("ui.layer.none"), 13, Palette.Faint));
            return row;
        }
        row.AddChild(Ui.Text(G.T("ui.level", ("n", level)), 13, Palette.Warn));
        row.AddChild(Ui.Spacer());
        // Matched by tool kind only, not argument, so any running bypass of this kind counts for
        // this host's row.
        var run = S.RunningTools.FirstOrDefault(t =>
            G.Sim.Catalog.Tools[t.ToolId].Kind == bypass);
        // A run in the Holding state means the bypass is in effect, shown as text instead of a
        // bar.
        if (run != null && run.State == ToolRunState.Holding)
        {
            row.AddChild(Ui.Text(G.T("ui.layer.bypassed"), 13, Palette.Ok));
        }
        else if (run != null)
        {
            row.AddChild(BarFor(run, 120));
        }
        else
        {
            // The button is built either way and then disabled with a reason: none owned, or the
            // best owned version is below the layer level, e.g. version 2 against a level 3
            // firewall.
            var tool = ToolLibrary.BestOwned(S.Rig, G.Sim.Catalog, bypass);
            var btn = Ui.Btn(G.T("ui.layer.bypass"), () => StartBest(bypass));
            if (tool == null)
            {
                btn.Disabled = true;
                btn.TooltipText = G.T("ui.layer.no_tool");
            }
            else if (tool.Version < level)
            {
                btn.Disabled = true;
                btn.TooltipText = G.T("error.tool.version_too_low", ("level", level));
            }
            row.AddChild(btn);
        }
        return row;
    }

    private Control SessionCard(Host host, string? loggedInAs, bool isAdmin, bool scanned)
    {
        var card = Ui.Col(6, Ui.Heading(G.T("ui.remote.session")));
        if (loggedInAs != null)
            card.AddChild(Ui.Text(G.T(isAdmin ? "ui.remote.logged_in_admin" : "ui.remote.logged_in",
                ("account", loggedInAs)), 14, Palette.Ok));

        if (scanned)
        {
            // The scan found every account on this host, privileged ones marked.
            foreach (var account in host.Accounts)
            {
                // One row per account; the right-hand side is chosen in order: the current login,
                // a known password, a running cracker, a locked host, or the cracker buttons.
                var line = Ui.Text(account.Name, 14);
                line.CustomMinimumSize = new Vector2(150, 0);
                var row = Ui.Row(8, line);
                if (account.IsAdmin)
                    row.AddChild(Ui.Text(G.T("ui.remote.admin_tag"), 11, Palette.Violet));
                row.AddChild(Ui.Spacer());
                var credential = S.Player.FindCredential(host.Id, account.Name);
                // A cracker counts only when its argument is this account's name and its kind is
                // one of the three password crackers.
                var attacking = S.RunningTools.FirstOrDefault(t =>
                    t.Arg == account.Name && G.Sim.Catalog.Tools[t.ToolId].Kind is
                        ToolKind.DictionaryCracker or ToolKind.BruteCracker or ToolKind.QuantumCracker);
                if (loggedInAs == account.Name)
                    row.AddChild(Ui.Text("●", 14, Palette.Ok));
                else if (credential != null)
                {
                    row.AddChild(Ui.Text(credential.Password, 12, Palette.Dim));
                    // Copies taken at build time fix the name and password the login button sends.
                    var name = account.Name;
                    var password = credential.Password;
                    row.AddChild(Ui.Btn(G.T("ui.remote.login"), () => G.Do(new LoginCommand(name, password)), ButtonKind.Primary));
                }
                else if (attacking != null)
                    row.AddChild(BarFor(attacking, 140));
                else if (host.QkdLocked || GameQueries.KeyStands(S, host))
                    row.AddChild(Ui.Text("—", 14, Palette.Faint));
                else
                {
                    var name = account.Name;
                    row.AddChild(Ui.Btn(G.T("ui.remote.dictionary"), () => StartBest(ToolKind.DictionaryCracker, name),
                        tooltip: G.T("ui.remote.dictionary.hint")));
                    row.AddChild(Ui.Btn(G.T("ui.remote.brute"), () => StartBest(ToolKind.BruteCracker, name),
                        tooltip: G.T("ui.remote.brute.hint")));
                    // Grover is offered only when a quantum cracker is installed; dictionary and
                    // brute force are always offered.
                    if (S.Rig.Software.Any(id => G.Sim.Catalog.Tools.TryGetValue(id, out var tool)
                                                 && tool.Kind == ToolKind.QuantumCracker))
                        row.AddChild(Ui.Btn(G.T("ui.remote.grover"), () => StartBest(ToolKind.QuantumCracker, name),
                            tooltip: G.T("ui.remote.grover.hint")));
                }
                card.AddChild(row);
            }
        }
        else if (loggedInAs == null)
        {
            var account = Ui.Expand(new LineEdit { PlaceholderText = G.T("ui.remote.account"), Text = _account });
            var password = Ui.Expand(new LineEdit { PlaceholderText = G.T("ui.remote.password"), Text = _password, Secret = true });
            // Keeping the fields in sync on every keystroke is what lets the text survive a
            // rebuild.
            account.TextChanged += t => _account = t;
            password.TextChanged += t => _password = t;
            // Pressing Enter in the password box sends the same login as the button.
            password.TextSubmitted += _ => G.Do(new LoginCommand(_account, _password));
            card.AddChild(Ui.Row(8, account, password, Ui.Btn(G.T("ui.remote.login"),
                () => G.Do(new LoginCommand(_account, _password)), ButtonKind.Primary)));
            card.AddChild(Ui.Wrapped(G.T("ui.remote.manual_hint"), 12, Palette.Faint));
        }
        return Ui.Card(card);
    }

    private Control FilesCard(Host host)
    {
        var card = Ui.Col(4, Ui.Heading(G.T("ui.remote.files")));
        // The empty notice is added before the loop, which then adds nothing.
        if (host.Files.Count == 0)
            card.AddChild(Ui.Text(G.T("ui.empty"), 13, Palette.Faint));
        foreach (var file in host.Files)
        {
            var nameLabel = Ui.Expand(Ui.Text(file.Name, 13));
            nameLabel.ClipText = true;
            var row = Ui.Row(8, nameLabel, Ui.Text(G.T("ui.megabytes", ("n", file.SizeMb)), 12, Palette.Dim));
            if (file.EncryptionLevel > 0)
                row.AddChild(Ui.Text(G.T("ui.encrypted", ("n", file.EncryptionLevel)), 11, Palette.Warn));
            // Copy and delete are looked up by file name as the tool argument.
            var copying = Running(ToolKind.FileCopier, file.Name);
            var deleting = Running(ToolKind.FileDeleter, file.Name);
            if (copying != null || deleting != null)
            {
                // When both a copy and a delete run on one file, only the copy's bar is shown.
                row.AddChild(BarFor(copying ?? deleting!));
            }
            else
            {
                var name = file.Name;
                row.AddChild(Ui.Btn(G.T("ui.remote.copy"), () => StartBest(ToolKind.FileCopier, name)));
                row.AddChild(Ui.Btn(G.T("ui.remote.delete"), () => StartBest(ToolKind.FileDeleter, name), ButtonKind.Danger));
            }
            card.AddChild(row);
        }
        return Ui.Card(card);
    }

    private Control UploadCard()
    {
        var card = Ui.Col(4, Ui.Heading(G.T("ui.remote.upload")));
        // Upload rows list the rig's own files, with the file name as the uploader's argument.
        foreach (var file in S.Rig.Files)
        {
            var nameLabel = Ui.Expand(Ui.Text(file.Name, 13));
            nameLabel.ClipText = true;
            var row = Ui.Row(8, nameLabel, Ui.Text(G.T("ui.megabytes", ("n", file.SizeMb)), 12, Palette.Dim));
            var running = Running(ToolKind.FileUploader, file.Name);
            if (running != null) row.AddChild(BarFor(running));
            else
            {
                var name = file.Name;
                row.AddChild(Ui.Btn(G.T("ui.remote.upload_action"), () => StartBest(ToolKind.FileUploader, name)));
            }
            card.AddChild(row);
        }
        return Ui.Card(card);
    }

    private Control RecordsCard(Host host)
    {
        var card = Ui.Col(4, Ui.Heading(G.T("ui.remote.records")));
        card.AddChild(Ui.Wrapped(G.T("ui.remote.records_hint"), 12, Palette.Faint));
        foreach (var record in host.Records)
        {
            var line = Ui.Text(record.Subject, 13);
            line.CustomMinimumSize = new Vector2(150, 0);
            var row = Ui.Row(8, line,
                Ui.Text(G.T($"recordcategory.{record.Category.ToString().ToLowerInvariant()}"), 12, Palette.Dim),
                Ui.Text(G.T($"record.value.{record.Value}"), 13, Palette.Warn),
                Ui.Spacer());
            // One button per other value allowed for the record's category, each sending an
            // AlterRecordCommand with that value.
            foreach (var target in RecordValues.For(record.Category))
            {
                if (target == record.Value) continue; // nothing to do with the value it has
                // Locals hold the id and target for each button's closure.
                var recordId = record.Id;
                var newValue = target;
                var btn = Ui.Btn("→ " + G.T($"record.value.{target}"),
                    () => G.Do(new AlterRecordCommand(recordId, newValue)));
                btn.AddThemeFontSizeOverride("font_size", 12);
                row.AddChild(btn);
            }
            card.AddChild(row);
        }
        return Ui.Card(card);
    }

    private Control LogsCard(Host host, long connectionId)
    {
        var card = Ui.Col(3, Ui.Heading(G.T("ui.remote.logs")));
        card.AddChild(Ui.Wrapped(G.T("ui.remote.logs_hint"), 12, Palette.Faint));
        // Walks the log list from its end, showing at most 40 entries, last first.
        foreach (var entry in host.Logs.AsEnumerable().Reverse().Take(40))
        {
            // Entries from this connection or from the player's rig are highlighted as the
            // player's own.
            var own = entry.ConnectionId == connectionId || entry.FromHostId == "rig.player";
            var source = entry.FromHostId == "rig.player"
                ? G.T("ui.map.your_rig")
                : S.World.Hosts.TryGetValue(entry.FromHostId, out var src) ? src.Name : entry.FromHostId;
            // Gap entries carry no kind or source, only a placeholder text.
            var text = entry.Gap
                ? G.T("ui.remote.log_gap")
                : G.T($"logkind.{entry.Kind.ToString().ToLowerInvariant()}") +
                  $"  ←  {source}" + (entry.Subject.Length > 0 ? $"  [{entry.Subject}]" : "");
            var number = Ui.Text($"#{entry.Id}", 12, Palette.Faint);
            number.CustomMinimumSize = new Vector2(52, 0);
            var row = Ui.Row(6, number,
                Ui.Text(G.T("ui.day_short", ("n", entry.Day)), 12, Palette.Faint),
                Ui.Expand(Ui.Text(text, 12, entry.Gap ? Palette.Faint : own ? Palette.Warn : Palette.Dim)));
            // Child 2 is the message label, the third control given to Ui.Row; clipping it stops
            // long messages from widening the row.
            row.GetChild<Label>(2).ClipText = true;
            // The log deleter's argument is the entry id as a string, matching the value sent by
            // the scrub button.
            var cleaning = Running(ToolKind.LogDeleter, entry.Id.ToString());
            if (cleaning != null) row.AddChild(BarFor(cleaning, 100));
            else if (!entry.Gap)
            {
                var logId = entry.Id.ToString();
                row.AddChild(Ui.Btn(G.T("ui.remote.scrub"), () => StartBest(ToolKind.LogDeleter, logId)));
            }
            card.AddChild(row);
        }
        return Ui.Card(card);
    }

    /// <summary>The running tool aimed at a thing, of a kind.</summary>
    private RunningTool? Running(ToolKind kind, string? arg = null)
        => S.RunningTools.FirstOrDefault(t => G.Sim.Catalog.Tools[t.ToolId].Kind == kind && t.Arg == arg);

    /// <summary>A progress bar attached to a running tool; ticked in <see cref="Tick"/>.</summary>
    private ProgressBar BarFor(RunningTool run, float width = 150)
    {
        // The bar starts at the run's current progress so it is correct before the first tick.
        var bar = Ui.Bar(Palette.Cyan, 10, width);
        bar.Value = run.Progress;
        // A later bar for the same run replaces the earlier one here, so only the last is ticked.
        _bars[run.Id] = bar;
        return bar;
    }

    private void StartBest(ToolKind kind, string? arg = null)
    {
        // If no tool of the kind is owned, the command still goes out, with an empty id.
        var tool = ToolLibrary.BestOwned(S.Rig, G.Sim.Catalog, kind);
        G.Do(new StartToolCommand(tool?.Id ?? "", arg));
    }
}
