/*
 * Reads settings from a string dictionary as a hand-edited file would give them, clamping or
 * replacing bad values, and checks that ToValues then FromValues gives back an equal record.
 */
using Ralnoza.Core.Settings;

namespace Ralnoza.Tests.Core;

public class GameSettingsTests
{
    [Fact]
    public void Hand_edited_values_are_normalised_and_written_values_read_back_the_same()
    {
        var read = GameSettings.FromValues(new Dictionary<string, string>
        {
            ["language"] = "fr", ["window"] = "7", ["window.width"] = "800", ["window.height"] = "wide",
            ["volume.music"] = "250", ["volume.voice"] = "-3",
        }, "de");
        // The unsupported "fr" falls back to the given "de", width 800 is raised to 1280, music
        // 250 clamps to 100 and voice -3 to 0, while the unparsable window mode and height leave
        // their defaults.
        Assert.Equal(new GameSettings { Language = "de", WindowWidth = 1280, MusicVolume = 100, VoiceVolume = 0 }, read);
        // Normalized with no fallback to hand turns an unsupported language into "en".
        Assert.Equal("en", (read with { Language = "fr" }).Normalized().Language);

        var changed = read.WithVolume(AudioBus.Sfx, 35) with { Window = WindowMode.Fullscreen };
        Assert.Equal(changed, GameSettings.FromValues(changed.ToValues(), "en"));
        Assert.Equal((-80, 0), (GameSettings.Decibels(0), GameSettings.Decibels(100)));
        Assert.Equal([(1280, 720), (1600, 900), (1920, 1080)], GameSettings.WindowSizes(1920, 1080));
        // Only sizes that fit the screen are offered, but 1280×720 is kept even on a 1024×768
        // screen.
        Assert.Equal([(1280, 720)], GameSettings.WindowSizes(1024, 768));
    }
}
