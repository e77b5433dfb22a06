using Godot;
using FileAccess = Godot.FileAccess;
using Ralnoza.Core;
using Ralnoza.Core.Loc;
using Ralnoza.Core.Recording;
using Ralnoza.Core.Persistence;
using Ralnoza.Core.Settings;
using Ralnoza.Content;
using Ralnoza.Scripting;

namespace Ralnoza.Game.App;

/// <summary>The autoload: one game run at a time, one Simulation inside it.</summary>
public partial class GameRoot : Node
{
    // Demo launches (`--shots=` for the screenshot set, `--e2e=` for the
    // verification tour) use their own save and report folders, so running
    // them never overwrites a player's saves (ADR-021).
    private static readonly string Scripted =
        OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--shots=")) ? "demo" :
        OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--e2e=")) ? "e2e" : null;
    private static readonly bool Demo = Scripted != null;
    private static readonly string SaveDirectory = Demo ? $"user://{Scripted}_saves" : "user://saves";
    private static readonly string ReportDirectory = Demo ? $"user://{Scripted}_reports" : "user://reports";
    private const string LegacySavePath = "user://save.json";
    private const string SettingsPath = "user://settings.cfg";
    private const string BuildInfoPath = "res://build_info.txt";

    public static GameRoot Instance { get; private set; } = null!;

    public ContentPack Content { get; private set; } = null!;
    public LocCatalog Loc { get; private set; } = null!;
    public string Language { get; private set; } = "en";
    public GameSettings Settings { get; private set; } = new();
    public AiHub Ai { get; private set; } = null!;
    public SaveSlots Saves { get; private set; } = null!;
    public SessionRecorder? Recorder { get; private set; }

    public BuildInfo BuildInfo { get; private set; } = BuildInfo.Source;
    public string Build => BuildInfo.ToString();

    /// <summary>The time pauses while the pause panel is up (ADR-017).</summary>
    public bool Paused { get; set; }

    public Simulation? Sim { get; private set; }
    /// <summary>
    /// Throws if no run is attached; check Sim before reading State.
    /// </summary>
    public GameState? State => Sim!.State;
    public ScriptHost? Scripts { get; private set; }

    /// <summary>Planned star stops shared by the player, missions and scripts (ADR-019).</summary>
    public List<string> PlannedRoute { get; } = new();

    /// <summary>Emitted after every event the simulation produced this frame.</summary>
    public event Action<IGameEvent>? GameEvent;
    /// <summary>The same events, once per batch — for systems that read gained progress
    /// rather than singles (Fame notifications).</summary>
    public event Action<IReadOnlyList<IGameEvent>>? EventBatch;
    /// <summary>A command the simulation refused, as text the player should see.</summary>
    public event Action<LocText>? CommandRefused;
    public event Action? SimulationChanged;
    public event Action? RouteChanged;
    /// <summary>The interface language changed — every open screen refills itself.</summary>
    public event Action? LanguageChanged;

    public override void _EnterTree()
    {
        Instance = this;
        Ai = new AiHub();
        Content = ContentPack.Load(relative => FileAccess.GetFileAsString("res://content/" + relative));
        // Exports read the scalar that export rendered into the package; editor
        // and headless runs keep reading the file they are standing in.
        if (!OS.HasFeature("editor") && FileAccess.FileExists(BuildInfoPath))
            BuildInfo = Ralnoza.Core.BuildInfo.Parse(FileAccess.GetFileAsString(BuildInfoPath));
        Saves = new SaveSlots(new UserSaveStorage(SaveDirectory));
        // A save from an earlier build is picked up as one more slot, once.
        if (!Demo && Saves.List().Count == 0 && FileAccess.FileExists(LegacySavePath))
            Saves.Import("earlier save", FileAccess.GetFileAsString(LegacySavePath));
        Settings = ReadSettings();
        ApplyLanguage(Settings.Language);
    }

    public override void _Ready()
    {
        // The director lives in the scene tree (a child, not an AutoLoad): the GUT runner owns its own AutoLoad at /root/AudioDirector and send_event() reads the global singleton, so a root AutoLoad of our own is unreachable from tests.
        AddChild(new Ralnoza.Game.Audio.AudioDirector { Name = "Audio" });
        ApplyVolumes();
        // Only a non-default window is applied at startup, leaving the default window as the
        // project setup created it.
        if (Settings.Window != WindowMode.Windowed || Settings.WindowWidth != 1920 || Settings.WindowHeight != 1080)
            ApplyWindow();
        // Headless never composes a radio show: the whole weights+adapter+PCM
        // download is about two gigabytes that nothing on that end can use.
        // Shots keep theirs: the radio screen reads the shared show.
        if (DisplayServer.GetName() != "headless") _ = Ai.DetectAsync();
    }

    public override void _ExitTree()
    {
        Assets.Release();
        Ralnoza.Game.Os.Ui.Release();
        Ralnoza.Game.Os.Nox.MapView.Release();
    }

    public override void _Process(double delta)
    {
        // Nothing advances while paused or between runs, so scripts do not tick either.
        if (Sim is null || Paused) return;
        var events = Sim.Advance(TimeSpan.FromSeconds(delta));
        if (events.Count > 0) EventBatch?.Invoke(events);
        Scripts?.Tick();
    }

    /// <summary>Plays the flight forward in 0.1 s steps (demo/testing only).</summary>
    public void FastForward(double seconds)
    {
        if (Sim is null) return;
        // The step count rounds seconds to the nearest 0.1 s: 1.04 gives 10 steps, 1.05 may give
        // 10 or 11, and anything under 0.05 gives none. The loop also stops early if a script or
        // event closes the run, since Sim then becomes null.
        for (int i = 0, n = (int)Math.Round(seconds / 0.1); i < n && Sim is not null; i++)
        {
            var events = Sim.Advance(TimeSpan.FromSeconds(0.1));
            if (events.Count > 0) EventBatch?.Invoke(events);
            Scripts?.Tick();
        }
    }

    public string T(string key, params (string Name, object Value)[] args) => Loc.Format(key, args);
    public string T(LocText text) => Loc.Format(text);

    /// <summary>Sets the interface language, keeps it for later runs and flushes every open screen (ADR-023).</summary>
    public void SetLanguage(string language)
    {
        ChangeSettings(Settings with { Language = language });
    }

    /// <summary>Keeps what changed, applies it, writes it down, and flushes the language.</summary>
    public void ChangeSettings(GameSettings settings)
    {
        var before = Settings;
        // Settings are normalized before anything reads them, so the window, volume and language
        // steps below only ever see corrected values.
        Settings = settings.Normalized();
        ApplyVolumes();
        // The window is only re-applied when mode or size actually changed, so saving a volume
        // change never moves or resizes the window.
        if (before.Window != Settings.Window
            || before.WindowWidth != Settings.WindowWidth
            || before.WindowHeight != Settings.WindowHeight)
            ApplyWindow();
        WriteSettings();
        // LanguageChanged fires only on a real change, after Loc has been replaced, so screens
        // that refill themselves read the new catalog.
        if (before.Language != Settings.Language)
        {
            ApplyLanguage(Settings.Language);
            LanguageChanged?.Invoke();
        }
    }

    private static GameSettings ReadSettings()
    {
        // Scripted launches (ADR-021) always begin with a neat default window, whatever the player's own is.
        if (Demo) return new GameSettings();
        // Only German and English exist; any other system locale falls back to English.
        var system = OS.GetLocaleLanguage() == "de" ? "de" : "en";
        var defaults = new GameSettings().ToValues().Keys.ToArray();
        var stored = new Dictionary<string, string>();
        var file = new ConfigFile();
        if (file.Load(SettingsPath) == Error.Ok)
        {
            foreach (var key in defaults)
            {
                // Config keys cannot hold dots, so "audio.music" is stored as "audio_music";
                // WriteSettings uses the same mapping.
                var section = key.Replace('.', '_');
                if (file.HasSectionKey("settings", section))
                    stored[key] = file.GetValue("settings", section).AsString();
            }
            // The old flat settings.cfg kept the language beside the music (ADR-023).
            if (!stored.ContainsKey("language") && file.HasSectionKey("general", "language"))
                stored["language"] = file.GetValue("general", "language").AsString();
        }
        return GameSettings.FromValues(stored, system);
    }

    private void WriteSettings()
    {
        if (Demo) return;
        var file = new ConfigFile();
        // The existing file is loaded first so keys outside the "settings" section survive the
        // rewrite; a missing file just starts empty.
        file.Load(SettingsPath);
        foreach (var (key, value) in Settings.ToValues())
            file.SetValue("settings", key.Replace('.', '_'), value);
        file.Save(SettingsPath);
    }

    private void ApplyVolumes()
    {
        // Each named bus wears its own setting (ADR-016); "Master" stays open as the main fader.
        foreach (AudioBus bus in Enum.GetValues<AudioBus>())
        {
            int index = AudioServer.GetBusIndex(Ralnoza.Game.Audio.AudioDirector.BusName(bus));
            // A bus not present in the current layout has index -1 and is skipped.
            if (index < 0) continue;
            int volume = Settings.Volume(bus);
            AudioServer.SetBusVolumeDb(index, (float)GameSettings.Decibels(volume));
            // Volume 0 mutes the bus outright rather than relying on a very low decibel value.
            AudioServer.SetBusMute(index, volume == 0);
        }
    }

    private void ApplyWindow()
    {
        if (Demo || DisplayServer.GetName() == "headless") return;
        if (Settings.Window == WindowMode.Fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            return;
        }
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        var size = new Vector2I(Settings.WindowWidth, Settings.WindowHeight);
        DisplayServer.WindowSetSize(size);
        int current = DisplayServer.WindowGetCurrentScreen();
        // Centers the window on its current screen: a 1920x1080 window on a 2560x1440 screen at
        // origin 0,0 lands at 320,180.
        DisplayServer.WindowSetPosition(DisplayServer.ScreenGetPosition(current)
            + (DisplayServer.ScreenGetSize(current) - size) / 2);
    }

    private void ApplyLanguage(string language)
    {
        Language = language == "de" ? "de" : "en";
        Loc = Content.Loc(Language);
    }

    /// <summary>Commands are the only way state changes (ADR-003).</summary>
    public CommandResult Do(ICommand command)
    {
        var result = Sim!.Execute(command);
        // A refusal without an error text raises nothing; successful commands publish their events
        // as one batch, like a frame does.
        if (!result.Ok && result.Error is { } why) CommandRefused?.Invoke(why);
        else if (result.Events.Count > 0) EventBatch?.Invoke(result.Events);
        return result;
    }

    public void NotifyRouteChanged() => RouteChanged?.Invoke();

    public void NewGame(string civilianName, string handle, Difficulty difficulty = Difficulty.Operator, ulong? seed = null)
    {
        // Without a given seed, the clock in seconds is mixed with a random 32-bit value so two
        // runs started in the same second still differ.
        ulong actualSeed = seed ?? ((ulong)Time.GetUnixTimeFromSystem() ^ GD.Randi());
        var state = NewGameFactory.Create(Content, new NewGameOptions(actualSeed, civilianName, handle, difficulty));
        Attach(state);
    }

    /// <summary>Erases the current run's save, milestones included (ADR-007).</summary>
    public void EraseSave() { if (Sim is not null) Saves.EraseRun(Sim.State); }

    public bool HasSave => Saves.Latest() is not null;

    /// <summary>Loads the most recently played run, if there is one.</summary>
    public bool LoadLatest()
    {
        var latest = Saves.Latest();
        return latest is not null && LoadGame(latest.File);
    }

    public bool LoadGame(string file)
    {
        try
        {
            var state = Saves.Load(file);
            SaveUpgrade.Apply(state, Content);
            Attach(new Simulation(state, Content.Catalog));
            return true;
        }
        catch (SaveFormatException ex)
        {
            GD.PushWarning($"Could not load save: {ex.Message}");
            return false;
        }
    }

    /// <summary>Saves the current run, keeping the rotation depth.</summary>
    public void Save() { if (Sim is not null) Saves.Autosave(Sim.State); }

    /// <summary>Saves by hand under a name; returns why not, or none on success.</summary>
    public LocText? SaveAs(string name)
        => Sim is null ? LocText.Of("error.game.over") : Saves.SaveAs(Sim.State, name);

    /// <summary>Writes a problem report for the current run and its EventLog (ADR-021), with the scene the player saw.</summary>
    public (ProblemReport Report, string Path)? WriteReport(string note, Image? picture = null)
    {
        if (Sim is null || Recorder is null) return null;
        // A stamp such as 20240101-120000 keeps the file name free of colons; two reports in the
        // same second share the name and the later one overwrites.
        var stamp = Time.GetDatetimeStringFromSystem(false, false).Replace(":", "").Replace("-", "").Replace("T", "-");
        var report = ProblemReport.Create(Recorder, Sim.State, Sim.Catalog, note, Language,
            Time.GetDatetimeStringFromSystem(false, true));
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(ReportDirectory));
        var path = $"{ReportDirectory}/report-{stamp}.json";
        using (var file = FileAccess.Open(path, FileAccess.ModeFlags.Write))
        {
            // If the file cannot be opened, no report or picture is written and the caller gets
            // null.
            if (file is null) return null;
            file.StoreString(ProblemReport.Serialize(report));
        }
        picture?.SavePng($"{ReportDirectory}/report-{stamp}.png");
        return (report, ProjectSettings.GlobalizePath(path));
    }

    /// <summary>The folder reports and screenshots are written to.</summary>
    public static string ReportFolder => ProjectSettings.GlobalizePath(ReportDirectory);

    public void CloseGame()
    {
        Paused = false;
        Recorder?.Dispose();
        Recorder = null;
        if (Sim is not null)
            Sim.EventRaised -= OnSimEvent;
        Scripts?.Dispose();
        Scripts = null;
        Sim = null;
        PlannedRoute.Clear();
        SimulationChanged?.Invoke();
    }

    /// <summary>
    /// Order matters: the old simulation's handler is detached and its scripts disposed before the
    /// new one is hooked up, so no event from the old run reaches listeners after the switch.
    /// </summary>
    private void Attach(Simulation simulation)
    {
        Paused = false;
        if (Sim is not null)
            Sim.EventRaised -= OnSimEvent;
        Scripts?.Dispose();
        Sim = simulation;
        Sim.EventRaised += OnSimEvent;
        Recorder?.Dispose();
        // Every event since the run started, whatever the player kept in their
        // own log (ADR-021): a problem is usually two or three events back.
        Recorder = new SessionRecorder(simulation, Build, 20000);
        PlannedRoute.Clear();
        // The route list is cleared before the script host gets it, so scripts always start from
        // an empty shared route.
        Scripts = new ScriptHost(simulation, PlannedRoute);
        Scripts.RouteChanged += NotifyRouteChanged;
        SimulationChanged?.Invoke();
    }

    private void OnSimEvent(IGameEvent e)
    {
        // Only the run's end stops the scripts: the run continues once the credits have been seen
        // (`Victory` below the end of the story).
        if (e is GameEnded)
            Scripts?.StopAll();
        GameEvent?.Invoke(e);
    }
}
