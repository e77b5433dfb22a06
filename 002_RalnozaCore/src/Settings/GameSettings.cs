/*
 * Holds the player's preferences as an immutable record and converts them to and from a flat map
 * of string keys and values for storage. FromValues starts from defaults, overlays each key it can
 * read, then runs Normalized so every stored value ends up in range. ToValues writes the same keys
 * back, with numbers in invariant culture so the file parses the same under any locale. Volume
 * changes always go through WithVolume, which clamps them.
 */
using System.Globalization;

namespace Ralnoza.Core.Settings;

/// <summary>
/// The player's preferences. Values normalize rather than throw so a hand-edited file can never leave the game
/// unable to start.
/// </summary>
public sealed record GameSettings
{
    public const int MinWindowWidth = 1280;
    public const int MinWindowHeight = 720;

    /// <summary>
    /// Normalized and FromValues accept only language codes found in this list.
    /// </summary>
    private static readonly IReadOnlyList<string> Languages = ["en", "de"];
    /// <summary>
    /// Ordered smallest first; WindowSizes falls back to the entry at index 0.
    /// </summary>
    private static readonly (int W, int H)[] StandardSizes =
        [(1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160)];

    public string Language { get; init; } = "en";

    /// <summary>Bus volumes as percentages 0–100.</summary>
    public int MasterVolume { get; init; } = 80;
    public int MusicVolume { get; init; } = 60;
    public int SfxVolume { get; init; } = 80;
    public int AmbienceVolume { get; init; } = 70;
    public int VoiceVolume { get; init; } = 80;

    public WindowMode Window { get; init; } = WindowMode.Windowed;
    public int WindowWidth { get; init; } = 1920;
    public int WindowHeight { get; init; } = 1080;

    /// <summary>
    /// The default arm means any bus not named above, Voice included, reads VoiceVolume.
    /// </summary>
    public int Volume(AudioBus bus) => bus switch
    {
        AudioBus.Master => MasterVolume,
        AudioBus.Music => MusicVolume,
        AudioBus.Sfx => SfxVolume,
        AudioBus.Ambience => AmbienceVolume,
        _ => VoiceVolume,
    };

    public GameSettings WithVolume(AudioBus bus, int percent)
    {
        // Out-of-range input is clamped rather than rejected, so 150 becomes 100 and -5 becomes 0.
        percent = Math.Clamp(percent, 0, 100);
        return bus switch
        {
            AudioBus.Master => this with { MasterVolume = percent },
            AudioBus.Music => this with { MusicVolume = percent },
            AudioBus.Sfx => this with { SfxVolume = percent },
            AudioBus.Ambience => this with { AmbienceVolume = percent },
            _ => this with { VoiceVolume = percent },
        };
    }

    /// <summary>Every field forced into range; an unknown language falls back to the default one.</summary>
    public GameSettings Normalized()
    {
        var value = this with
        {
            Language = Languages.Contains(Language) ? Language : new GameSettings().Language,
            WindowWidth = Math.Max(MinWindowWidth, WindowWidth),
            WindowHeight = Math.Max(MinWindowHeight, WindowHeight),
        };
        // Writing each bus's own volume back through WithVolume is what clamps it, so a
        // hand-edited 150 in the file ends up as 100.
        foreach (var bus in Enum.GetValues<AudioBus>())
            value = value.WithVolume(bus, Volume(bus));
        return value;
    }

    /// <summary>Percent → deciBels on a perceptual curve. 0% maps to -80 dB.</summary>
    public static double Decibels(int percent) =>
        percent <= 0 ? -80 : 40 * Math.Log10(Math.Min(percent, 100) / 100.0);

    /// <summary>Standard window sizes that fit the given screen; always at least the smallest one.</summary>
    public static IReadOnlyList<(int Width, int Height)> WindowSizes(int screenWidth, int screenHeight)
    {
        // For a 1920×1080 screen this keeps 1280×720, 1600×900 and 1920×1080.
        var fit = StandardSizes.Where(s => s.W <= screenWidth && s.H <= screenHeight).ToList();
        // A screen smaller than every standard size still gets 1280×720.
        return fit.Count > 0 ? fit : [StandardSizes[0]];
    }

    public IReadOnlyDictionary<string, string> ToValues()
    {
        var values = new Dictionary<string, string>
        {
            ["language"] = Language,
            ["window"] = Window.ToString(),
            ["window.width"] = Number(WindowWidth),
            ["window.height"] = Number(WindowHeight),
        };
        foreach (var bus in Enum.GetValues<AudioBus>())
            values[VolumeKey(bus)] = Number(Volume(bus));
        return values;
    }

    /// <summary>Unknown or unreadable values keep their default rather than failing the whole file.</summary>
    public static GameSettings FromValues(IReadOnlyDictionary<string, string> values, string defaultLanguage)
    {
        // An unsupported default language falls back to "en", so the starting record always holds
        // a listed language.
        var settings = new GameSettings
        {
            Language = Languages.Contains(defaultLanguage) ? defaultLanguage : "en",
        };
        if (values.TryGetValue("language", out var language) && Languages.Contains(language))
            settings = settings with { Language = language };
        // Enum.IsDefined rejects numeric text such as "7", which TryParse accepts even when no
        // member has that value.
        if (values.TryGetValue("window", out var mode) && Enum.TryParse<WindowMode>(mode, out var modeValue)
            && Enum.IsDefined(modeValue))
            settings = settings with { Window = modeValue };

        // A missing key or text that is not an integer returns the fallback, which is the value
        // already in the record.
        static int Int(string key, int fallback, IReadOnlyDictionary<string, string> values) =>
            values.TryGetValue(key, out var text)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : fallback;

        // Parsed sizes are taken as they are here; a width below 1280 is raised only by the
        // Normalized call at the end.
        settings = settings with
        {
            WindowWidth = Int("window.width", settings.WindowWidth, values),
            WindowHeight = Int("window.height", settings.WindowHeight, values),
        };
        foreach (var bus in Enum.GetValues<AudioBus>())
            settings = settings.WithVolume(bus, Int(VolumeKey(bus), settings.Volume(bus), values));
        return settings.Normalized();
    }

    /// <summary>
    /// AudioBus.Music gives the key "volume.music".
    /// </summary>
    private static string VolumeKey(AudioBus bus) => $"volume.{bus.ToString().ToLowerInvariant()}";

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
