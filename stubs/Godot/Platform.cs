// A plain stand-in for the Godot engine API (not Godot): paths, files, folders, config files, the OS, time,
// printing and loading, the display and the audio buses. Files are real files: res:// is the repository's
// game/ folder, user:// the per-user folder (RALNOZA_USER_DIR, else ~/.local/share/ralnoza).
using System.Globalization;
using System.Text;
using Ralnoza.Content;

namespace Godot;

public static class ProjectSettings
{
    private static readonly string Res = Path.Combine(RepoPaths.FindRepoRoot(), "game");
    internal static readonly string User = System.Environment.GetEnvironmentVariable("RALNOZA_USER_DIR") is { Length: > 0 } dir
        ? Path.GetFullPath(dir)
        : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ralnoza");

    public static string GlobalizePath(string path) =>
        path.StartsWith("res://") ? Path.Combine(Res, path[6..]) :
        path.StartsWith("user://") ? Path.Combine(User, path[7..]) : path;
}

public class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
    private FileStream? _stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>The whole file as text; a missing file gives "", as in Godot.</summary>
    public static string GetFileAsString(string path) =>
        FileExists(path) ? File.ReadAllText(ProjectSettings.GlobalizePath(path)) : "";

    public static ulong GetModifiedTime(string file) => FileExists(file)
        ? (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(ProjectSettings.GlobalizePath(file))).ToUnixTimeSeconds() : 0;

    /// <summary>Null when the file cannot be opened (Write creates or empties it; its folder must exist).</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            var mode = flags is ModeFlags.Read or ModeFlags.ReadWrite ? FileMode.Open : FileMode.Create;
            // The stream always asks for read and write access. So a file that can be read but not
            // written gives null even in Read mode, where Godot opens it read-only.
            return new() { _stream = new FileStream(ProjectSettings.GlobalizePath(path), mode, System.IO.FileAccess.ReadWrite) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null!; }
    }

    public bool StoreString(string @string)
    {
        _stream?.Write(Encoding.UTF8.GetBytes(@string));
        return _stream is not null;
    }

    public override void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }
}

public class DirAccess : RefCounted
{
    private string _path = "";

    public static DirAccess Open(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(full) ? new() { _path = full } : null!;
    }

    public string[] GetFiles() =>
        Directory.GetFiles(_path).Select(f => Path.GetFileName(f)).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    public static Error MakeDirRecursiveAbsolute(string path) =>
        Try(() => Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)), Error.CantCreate);

    /// <summary>
    /// Only files are moved. A folder as source gives Error.Failed, where Godot renames folders
    /// too.
    /// </summary>
    public static Error RenameAbsolute(string from, string to) =>
        Try(() => File.Move(ProjectSettings.GlobalizePath(from), ProjectSettings.GlobalizePath(to), overwrite: true), Error.Failed);

    /// <summary>
    /// A missing file in an existing folder gives Error.Ok, since File.Delete does not throw for
    /// it. Godot returns Error.Failed in that case.
    /// </summary>
    public static Error RemoveAbsolute(string path) => Try(() =>
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (Directory.Exists(full)) Directory.Delete(full);
        else File.Delete(full);
    }, Error.Failed);

    private static Error Try(Action action, Error failure)
    {
        try { action(); return Error.Ok; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return failure; }
    }
}

/// <summary>Godot's INI-like format: [section] lines, then key=value with values written as Godot writes them
/// ("text" quoted, true/false, numbers).</summary>
public class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = [];

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

    public bool HasSectionKey(string section, string key) => _sections.TryGetValue(section, out var keys) && keys.ContainsKey(key);

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = [];
        keys[key] = value;
    }

    public Error Load(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        // Loaded keys are merged into what is already held, where Godot clears the object first.
        var section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']') section = line[1..^1];
            else if (line.IndexOf('=') is > 0 and var eq) SetValue(section, line[..eq].Trim(), Parse(line[(eq + 1)..].Trim()));
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append($"[{section}]\n\n");
            foreach (var (key, value) in keys) text.Append($"{key}={Write(value)}\n");
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString()); return Error.Ok; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    /// <summary>
    /// Only quoted text, true/false, integers and decimals are read. Anything else, such as
    /// Vector2(1, 2), stays a plain string, where Godot parses the full Variant syntax.
    /// </summary>
    private static Variant Parse(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\\\", "\\") :
        v is "true" or "false" ? v == "true" :
        long.TryParse(v, CultureInfo.InvariantCulture, out var l) ? new Variant(l) :
        double.TryParse(v, CultureInfo.InvariantCulture, out var d) ? d : v;

    private static string Write(Variant v) => v.Obj switch
    {
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        double d => d.ToString(d % 1 == 0 ? "0.0" : "R", CultureInfo.InvariantCulture),
        _ => v.AsString(),
    };
}

public static class OS
{
    internal static string[] UserArgs = [];
    public static string[] GetCmdlineUserArgs() => UserArgs;
    public static string GetLocaleLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "iv" ? "en" : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    /// <summary>A run from source, as from the editor rather than an export.</summary>
    public static bool HasFeature(string tagName) => tagName == "editor";
    /// <summary>
    /// Opens nothing and reports success.
    /// </summary>
    public static Error ShellOpen(string uri) => Error.Ok;
}

public static class Time
{
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) => Stamp(utc ? DateTime.UtcNow : DateTime.Now, useSpace);
    public static string GetDatetimeStringFromUnixTime(long unixTimeVal, bool useSpace = false) => Stamp(DateTime.UnixEpoch.AddSeconds(unixTimeVal), useSpace);

    public static Collections.Dictionary GetTimeZoneFromSystem()
    {
        var zone = new Collections.Dictionary();
        zone["bias"] = new Variant((long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes);
        zone["name"] = TimeZoneInfo.Local.StandardName;
        return zone;
    }

    private static string Stamp(DateTime t, bool useSpace) =>
        t.ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}

public static class GD
{
    /// <summary>An empty resource of the asked type when the file exists, else null: nothing is decoded here.</summary>
    public static T Load<T>(string path) where T : class => FileAccess.FileExists(path) ? (T)Activator.CreateInstance(typeof(T))! : null!;
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    internal static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static uint Randi() => (uint)Random.Shared.NextInt64(1L << 32);
}

/// <summary>A display that is not "headless", so the game's window, audio and AI paths run; window calls are kept.</summary>
public static class DisplayServer
{
    public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    internal static WindowMode Mode;
    internal static Vector2I WindowSize = new(1920, 1080), WindowPosition;
    public static string GetName() => "standin";
    /// <summary>
    /// The screen is fixed at 1920×1080 at the origin, whatever the index.
    /// </summary>
    public static Vector2I ScreenGetPosition(int screen = -1) => default;
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
    public static int WindowGetCurrentScreen(int windowId = 0) => 0;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => Mode = mode;
    public static void WindowSetPosition(Vector2I position, int windowId = 0) => WindowPosition = position;
    public static void WindowSetSize(Vector2I size, int windowId = 0) => WindowSize = size;
}

/// <summary>The bus layout with names, sends, volumes and mutes; no sound is mixed.</summary>
public static class AudioServer
{
    private sealed class Bus { public string Name = "", Send = ""; public float VolumeDb; public bool Mute; }
    private static readonly List<Bus> Buses = [new() { Name = "Master" }];
    public static int BusCount => Buses.Count;
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, new() { Name = "New Bus" });
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == (string)busName);
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
}

public class AudioStream : Resource { }

public class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
}

public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; } = null!;
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    public bool Playing { get; set; }
    /// <summary>
    /// No sound plays, so Playing stays true until Stop. Godot clears it when a non-looping stream
    /// ends.
    /// </summary>
    public void Play(float fromPosition = 0) => Playing = Stream is not null;
    public void Stop() => Playing = false;
}
