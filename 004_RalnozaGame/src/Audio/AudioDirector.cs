/*
 * Turns game events, command refusals and newly added UI controls into one-shot sounds, and each
 * frame sets target volumes for the ambience, music and tool loops, which then fade toward those
 * targets. _Ready creates any missing buses, builds the one-shot pool and subscribes to the
 * events. _ExitTree undoes this only if the node is still the static instance. One-shots go
 * through Play, which reuses a fixed pool round-robin. Loops go through SetLoop, which only
 * records a target, and _Process moves each loop's volume toward its target at a fixed rate while
 * trace progress drives tick cadence, a one-time critical cue and a tension layer.
 */
using System.Collections.Generic;
using Godot;
using Ralnoza.Core;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Settings;
using Ralnoza.Core.Systems;
using Ralnoza.Core.Tools;
using Ralnoza.Core.Time;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Audio;

// Subscribes to the game's events and command refusals and turns them into sounds, and owns the
// ambience, music and tool loops. It only listens, so muting or freeing this node never changes
// what the game computes.
public partial class AudioDirector : Node
{
    /// <summary>
    /// These bus names are created in _Ready if absent and used as the Bus of every player made
    /// here, and BusName maps the settings enum onto them.
    /// </summary>
    public const string BusMusic = "Music";
    public const string BusSfx = "SFX";
    public const string BusAmbience = "Ambience";
    public const string BusVoice = "Voice";
    /// <summary>
    /// Volume floor in dB: loops are created at this level, a target at or below it means off, and
    /// a fading loop stops once it is within 0.5 dB of it.
    /// </summary>
    private const float Silent = -60f;
    /// <summary>
    /// Size of the one-shot pool, so an eleventh overlapping sound cuts off the oldest one.
    /// </summary>
    private const int OneShotVoices = 10;

    /// <summary>
    /// Meta key set on each control that OnNodeAdded has hooked.
    /// </summary>
    private static readonly StringName HookedMeta = "ql_audio_hooked";

    // Bounded pool of one-shot players, used round-robin.
    private readonly List<AudioStreamPlayer> _oneShots = new();
    // Looping layers, by stream id — created on first desire, faded rather than hard-stopped.
    private readonly Dictionary<string, Loop> _loops = new();
    private readonly RandomNumberGenerator _random = new();
    /// <summary>
    /// Index of the pool player the next Play call takes, wrapping with modulo.
    /// </summary>
    private int _nextVoice;
    /// <summary>
    /// Seconds until the next trace tick. TraceStarted resets it to zero, so the first tick sounds
    /// on the next frame the trace is active.
    /// </summary>
    private double _traceTick;
    /// <summary>
    /// Limits the critical cue to once per trace and is cleared on TraceStarted.
    /// </summary>
    private bool _traceCriticalPlayed;
    /// <summary>
    /// Seconds left before another typing tick may play. It drops every frame in _Process and may
    /// go negative.
    /// </summary>
    private double _typeCooldown;
    /// <summary>
    /// Created on the first voice preview and kept outside the pool, so other one-shots never steal
    /// the preview.
    /// </summary>
    private AudioStreamPlayer? _voiceSample;

    public static AudioDirector? Instance { get; private set; }

    /// <summary>
    /// Every member here assumes GameRoot.Instance is already set, because the null-forgiving
    /// operator performs no check.
    /// </summary>
    private static GameRoot G => GameRoot.Instance!;

    public override void _Ready()
    {
        // On a headless display server nothing is set up or subscribed, so Instance stays unset
        // and _ExitTree returns at its first check.
        if (DisplayServer.GetName() == "headless")
        {
            SetProcess(false);
            return;
        }

        Instance = this;

        foreach (var name in new[] { BusMusic, BusSfx, BusAmbience, BusVoice })
        {
            // A bus is added only when missing, appended at the end and sent to Master, so a
            // second director does not duplicate buses.
            if (AudioServer.GetBusIndex(name) < 0)
            {
                AudioServer.AddBus();
                var index = AudioServer.BusCount - 1;
                AudioServer.SetBusName(index, name);
                AudioServer.SetBusSend(index, "Master");
            }
        }

        for (var i = 0; i < OneShotVoices; i++)
        {
            var player = new AudioStreamPlayer { Bus = BusSfx };
            AddChild(player);
            _oneShots.Add(player);
        }

        // NodeAdded fires for the whole tree, so every control added after this point passes
        // through OnNodeAdded, while controls already present stay unhooked.
        G.GameEvent += OnGameEvent;
        G.CommandRefused += OnRefused;
        GetTree().NodeAdded += OnNodeAdded;
    }

    public override void _ExitTree()
    {
        // A newer director may already have claimed the static hook — only clear our own claim.
        if (!ReferenceEquals(Instance, this))
            return;
        G.GameEvent -= OnGameEvent;
        G.CommandRefused -= OnRefused;
        GetTree().NodeAdded -= OnNodeAdded;
        if (ReferenceEquals(Instance, this))
            Instance = null;
        foreach (var player in _oneShots)
        {
            player.Stop();
            player.Stream = null;
        }
        foreach (var loop in _loops.Values)
        {
            loop.Player.Stop();
            loop.Player.Stream = null;
        }
        _loops.Clear();
    }

    /// <summary>
    /// Any value other than the four named buses, Master included, falls back to the Master bus.
    /// </summary>
    public static string BusName(AudioBus bus) => bus switch
    {
        AudioBus.Music => BusMusic,
        AudioBus.Sfx => BusSfx,
        AudioBus.Ambience => BusAmbience,
        AudioBus.Voice => BusVoice,
        _ => "Master",
    };

    // Plays a preview sample for a bus.
    public void PlaySample(AudioBus bus)
    {
        // Outside the voice bus only Sfx and Master preview with the confirm cue, so Music and
        // Ambience previews play nothing.
        if (bus != AudioBus.Voice)
        {
            if (bus is AudioBus.Sfx or AudioBus.Master)
                Play("sfx.ui.confirm");
            return;
        }
        // The sample id ends with the current language, so each language needs its own sample
        // asset or the preview stays silent.
        var sample = Assets.Audio($"voice.wren.sample.{G.Language}");
        if (sample == null)
            return; // The sample asset is absent.
        if (_voiceSample == null)
        {
            _voiceSample = new AudioStreamPlayer { Bus = BusVoice };
            AddChild(_voiceSample);
        }
        _voiceSample.Stream = sample;
        _voiceSample.Play();
    }

    // Plays a one-shot sample by content id. Missing content is a silent no-op — never an error
    // the player has to act on.
    public void Play(string id, float volumeDb = 0f, float pitchJitter = 0f)
    {
        var stream = Assets.Audio(id);
        if (stream == null)
            return;
        // The pool player at _nextVoice is taken whether or not it is still sounding. With ten
        // players the index runs 0 to 9 and back to 0.
        var player = _oneShots[_nextVoice];
        _nextVoice = (_nextVoice + 1) % _oneShots.Count; // steal the oldest voice
        player.Stream = stream;
        player.VolumeDb = volumeDb;
        // Jitter is a half-width: 0.04 gives a pitch scale drawn between 0.96 and 1.04, and zero
        // or less keeps 1.
        player.PitchScale = pitchJitter <= 0f ? 1f : 1f + _random.RandfRange(-pitchJitter, pitchJitter);
        player.Play();
    }

    /// <summary>
    /// The refusal text is ignored, so every refusal gets the same error cue.
    /// </summary>
    private void OnRefused(LocText _) => Play("sfx.ui.error", -6f);

    /// <summary>
    /// Each event type maps to a cue with its own dB offset. Unlisted events, and closures for any
    /// reason other than Player, make no sound.
    /// </summary>
    private void OnGameEvent(IGameEvent ev)
    {
        switch (ev)
        {
            // Dial and connected start in the same frame on two pool voices, so they overlap
            // rather than play in sequence.
            case ConnectionOpened:
                Play("sfx.net.dial", -8f);
                Play("sfx.net.connected", -4f);
                break;
            case ConnectionClosed { Reason: CloseReason.Player }:
                Play("sfx.net.disconnect", -4f);
                break;
            case LoginSucceeded:
                Play("sfx.ui.confirm", -4f);
                break;
            case LoginFailed:
                Play("sfx.net.refused", -4f);
                break;
            case HostScanned:
                Play("sfx.ui.notification", -8f);
                break;
            case PasswordCracked:
                Play("sfx.tool.cracker.success", -2f);
                break;
            case LayerBypassed:
                Play("sfx.tool.bypass.engaged", -3f);
                break;
            case FileCopied or FileUploaded:
                Play("sfx.tool.copy.done", -3f);
                break;
            case FileDeleted or RecordAltered:
                Play("sfx.tool.delete", -4f);
                break;
            case FileDecrypted:
                Play("sfx.tool.decrypt.done", -3f);
                break;
            case LogScrubbed:
                Play("sfx.tool.logscrub", -4f);
                break;
            // Only failed tools sound here, because successes are voiced by their specific result
            // events.
            case ToolFinished { Success: false }:
                Play("sfx.ui.error", -6f);
                break;
            // Resets the tick timer and critical flag so the new trace starts its cadence and its
            // one critical cue afresh.
            case TraceStarted:
                Play("sfx.trace.started");
                _traceCriticalPlayed = false;
                _traceTick = 0;
                break;
            case TraceCompleted:
                Play("sfx.trace.busted");
                break;
            case GameEnded:
                Play("sfx.room.door.knock");
                Play("sfx.trace.busted", -3f);
                break;
            case ContractAccepted:
                Play("sfx.ui.confirm", -6f);
                break;
            case ContractCompleted:
                Play("sfx.econ.credits.received", -2f);
                break;
            case ContractFailed:
                Play("sfx.ui.error", -3f);
                break;
            case SoftwareBought or PartOrdered or LaunderingStarted:
                Play("sfx.ui.purchase", -4f);
                break;
            case PartDelivered:
                Play("sfx.econ.delivery.doorbell", -4f);
                break;
            case PartInstalled:
                Play("sfx.econ.package.open", -4f);
                break;
            case MailReceived:
                Play("sfx.ui.mail.received", -5f);
                break;
            case ContractsOffered:
                Play("sfx.ui.notification", -8f);
                break;
            case HeatStageReached:
                Play("sfx.trace.critical", -6f);
                break;
        }
    }

    // Gives every BaseButton added to the tree a click and a hover cue (hover only while enabled),
    // and every LineEdit a per-character tick and an enter cue. The meta tag marks processed
    // nodes so a node that enters the tree again is never hooked twice.
    private void OnNodeAdded(Node node)
    {
        // Only buttons and line edits are hooked, each at most once, because the meta tag stays on
        // a node that leaves and re-enters the tree.
        if (node is not (BaseButton or LineEdit) || node.HasMeta(HookedMeta))
            return;
        node.SetMeta(HookedMeta, true);
        switch (node)
        {
            case BaseButton button:
                button.Pressed += () => Play("sfx.ui.click", -10f, 0.04f);
                button.MouseEntered += () =>
                {
                    // Disabled is read when the mouse enters, not when the handler was attached.
                    if (!button.Disabled)
                        Play("sfx.ui.hover", -22f, 0.05f);
                };
                break;
            case LineEdit line:
                line.TextChanged += _ =>
                {
                    // Allows at most one typing tick per 0.045 s of frame time and drops changes
                    // in between. RandiRange picks variant 1, 2 or 3 inclusive.
                    if (_typeCooldown > 0)
                        return;
                    _typeCooldown = 0.045;
                    Play($"sfx.ui.type.{_random.RandiRange(1, 3)}", -16f, 0.08f);
                };
                line.TextSubmitted += _ => Play("sfx.ui.terminal.enter", -10f);
                break;
        }
    }

    // A loop "player" whose volume crossfades toward [targetDb], or fades out then stops.
    private void SetLoop(string id, string bus, float targetDb)
    {
        // The first request for an id creates its player unless the target is silent or the asset
        // is missing. A missing asset is looked up again on every later call.
        if (!_loops.TryGetValue(id, out var loop))
        {
            if (targetDb <= Silent)
                return; // Absent and wanted silent — nothing to start.
            var stream = Assets.Audio(id);
            if (stream == null)
                return;
            // Ogg streams are forced to loop, while other stream types keep their own loop
            // setting.
            if (stream is AudioStreamOggVorbis ogg)
                ogg.Loop = true;
            // The player starts at Silent, so _Process fades it in over the following frames
            // instead of jumping to the target.
            var player = new AudioStreamPlayer { Bus = bus, Stream = stream, VolumeDb = Silent };
            AddChild(player);
            loop = new Loop { Player = player };
            _loops[id] = loop;
        }
        // Only the target is stored here, and _Process does the starting, fading and stopping.
        loop.TargetDb = targetDb;
    }

    public override void _Process(double delta)
    {
        _typeCooldown -= delta;
        var sim = G.Sim;
        // Outside a running game, with no sim or an outcome already set, day and night are both
        // false.
        var running = sim != null && sim.State.Outcome == GameOutcome.None;
        var night = running && sim!.State.Clock.Phase == Phase.Night;
        var day = running && sim!.State.Clock.Phase == Phase.Day;

        // Soundscape: always declared; a missing asset simply stays silent.
        SetLoop("amb.rain.window", BusAmbience, day ? Silent : -16f);
        SetLoop("amb.city.night", BusAmbience, night ? -20f : Silent);
        SetLoop("amb.room.tone", BusAmbience, night ? -24f : Silent);
        SetLoop("amb.office.day", BusAmbience, day ? -18f : Silent);
        SetLoop("music.night.bed", BusMusic, day ? Silent : -14f);
        SetLoop("music.day.theme", BusMusic, day ? -16f : Silent);

        // Tool loops: derived from the catalog kinds of the running tools.
        var cracking = false;
        var copying = false;
        var scanning = false;
        var decrypting = false;
        var running_any = false;
        var progress = new TraceProgress();
        if (running)
        {
            foreach (var job in sim!.State.RunningTools)
            {
                if (job.State != ToolRunState.Working)
                    continue;
                running_any = true;
                // Every working job's ToolId must be a key in the catalog's tool table.
                switch (sim.Catalog.Tools[job.ToolId].Kind)
                {
                    case ToolKind.BruteCracker or ToolKind.DictionaryCracker or ToolKind.QuantumCracker:
                        cracking = true;
                        break;
                    case ToolKind.FileCopier or ToolKind.FileUploader:
                        copying = true;
                        break;
                    case ToolKind.Scanner:
                        scanning = true;
                        break;
                    case ToolKind.Decrypter:
                        decrypting = true;
                        break;
                }
            }
            progress = TraceSystem.Progress(sim.State, sim.Catalog);
        }
        SetLoop("sfx.tool.cracker.loop", BusSfx, cracking ? -12f : Silent);
        SetLoop("sfx.tool.copy.loop", BusSfx, copying ? -14f : Silent);
        SetLoop("sfx.tool.scan.loop", BusSfx, scanning ? -14f : Silent);
        SetLoop("sfx.tool.decrypt.loop", BusSfx, decrypting ? -14f : Silent);
        // Fan loops play only at night: the low loop when no tool is working, the high loop when
        // any tool is.
        SetLoop("sfx.hw.fan.loop.low", BusAmbience, night && !running_any ? -26f : Silent);
        SetLoop("sfx.hw.fan.loop.high", BusAmbience, night && running_any ? -22f : Silent);
        // The tension layer rises linearly with trace fraction: 0 gives -18 dB, 0.5 gives -12 dB
        // and 1 gives -6 dB.
        SetLoop("music.tension.layer1", BusMusic, progress.Active ? Mathf.Lerp(-18f, -6f, (float)progress.Fraction) : Silent);

        if (progress.Active)
        {
            _traceTick -= delta;
            if (_traceTick <= 0)
            {
                // Cue and interval depend on the fraction. Below 0.40 a slow tick plays every 1.0
                // s, below 0.75 a medium tick every 0.55 s, and otherwise a fast tick every 0.28
                // s. For example, 0.6 gives medium ticks.
                var (cue, interval) = progress.Fraction switch
                {
                    < 0.40 => ("sfx.trace.tick.slow", 1.0),
                    < 0.75 => ("sfx.trace.tick.medium", 0.55),
                    _ => ("sfx.trace.tick.fast", 0.28),
                };
                Play(cue, -8f);
                _traceTick = interval;
            }
            // Above 0.85 the critical cue plays once, until the next TraceStarted clears the flag.
            if (progress.Fraction > 0.85 && !_traceCriticalPlayed)
            {
                _traceCriticalPlayed = true;
                Play("sfx.trace.critical", -2f);
            }
        }

        // At 60 frames per second each step moves about 0.67 dB, so fading from -60 to -16 takes
        // about 1.1 s.
        var rate = (float)delta * 40f; // 40 dB per second
        foreach (var loop in _loops.Values)
        {
            var player = loop.Player;
            // A stopped loop with an audible target is restarted before its volume moves.
            if (loop.TargetDb > Silent && !player.Playing)
                player.Play();
            player.VolumeDb = Mathf.MoveToward(player.VolumeDb, loop.TargetDb, rate);
            // A loop stops only when its target is silent and its volume is within 0.5 dB of -60.
            // Its player stays in _loops for reuse.
            if (loop.TargetDb <= Silent && player.Playing && player.VolumeDb <= Silent + 0.5f)
                player.Stop();
        }
    }

    /// <summary>
    /// Pairs a loop's player with the volume it is fading toward, starting from a silent target.
    /// </summary>
    private sealed class Loop
    {
        public required AudioStreamPlayer Player { get; init; }
        public float TargetDb = Silent;
    }
}
