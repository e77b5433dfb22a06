/*
 * Shows language, per-bus volume and window settings as buttons and sliders. Every change copies
 * the current G.Settings with `with`, alters one field and hands the result to G.ChangeSettings
 * through Change. Button choices then rebuild the whole panel, so the highlighted choice and the
 * window-size row follow the new state. Sliders save without a rebuild and update their own label
 * instead. The window-size row exists only in windowed mode, offering the sizes
 * GameSettings.WindowSizes returns for the screen the window is on.
 */
using System;
using Godot;
using Ralnoza.Core.Settings;
using Ralnoza.Game.Os;

namespace Ralnoza.Game.App;

/// <summary>Sprache, Lautstärke, Anzeige. Jede Änderung geht über den GameRoot —
/// dieses Widget wird neu aufgebaut, damit es den neuen Stand zeigt.</summary>
public partial class SettingsPanel : VBoxContainer
{
    private static GameRoot G => GameRoot.Instance;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 10);
        Rebuild();
    }

    /// <summary>Neue Werte anwenden und die Anzeige auffrischen. <paramref name="rebuild"/> false beim Schieberegler — sonst riss man ihn aus der Hand.</summary>
    private void Change(GameSettings settings, bool rebuild = true)
    {
        // The settings are applied first so that Rebuild reads the new G.Settings when it draws
        // the selected choices.
        G.ChangeSettings(settings);
        if (rebuild) { Rebuild(); }
    }

    private void Rebuild()
    {
        Ui.Clear(this);
        // The captured settings record only marks the selected choices; each handler below copies
        // G.Settings as it is when pressed, since a slider moves without a rebuild.
        var settings = G.Settings;

        // Sprache.
        AddChild(Ui.Heading(G.T("ui.settings.language")));
        AddChild(Ui.Row(8,
            Choice("English", settings.Language == "en", () => Change(G.Settings with { Language = "en" })),
            Choice("Deutsch", settings.Language == "de", () => Change(G.Settings with { Language = "de" })),
            Ui.Spacer()));

        // Lautstärke.
        AddChild(Ui.Heading(G.T("ui.settings.sound")));
        // One volume row per AudioBus value, in enum order.
        foreach (var bus in Enum.GetValues<AudioBus>()) { AddChild(VolumeRow(bus)); }

        // Anzeige.
        AddChild(Ui.Heading(G.T("ui.settings.display")));
        AddChild(Ui.Row(8,
            Choice(G.T("ui.settings.windowed"), settings.Window == WindowMode.Windowed, () => Change(G.Settings with { Window = WindowMode.Windowed })),
            Choice(G.T("ui.settings.fullscreen"), settings.Window == WindowMode.Fullscreen, () => Change(G.Settings with { Window = WindowMode.Fullscreen })),
            Ui.Spacer()));
        if (settings.Window == WindowMode.Windowed)
        {
            var screen = DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen());
            var row = Ui.Row(8, Ui.Text(G.T("ui.settings.window_size"), 13, Palette.Dim));
            foreach (var (width, height) in GameSettings.WindowSizes(screen.X, screen.Y))
            {
                // width and height are fresh variables in each iteration, so every button's
                // handler keeps its own size pair.
                row.AddChild(Choice($"{width} × {height}", settings.WindowWidth == width && settings.WindowHeight == height,
                    () => Change(G.Settings with { WindowWidth = width, WindowHeight = height })));
            }
            row.AddChild(Ui.Spacer());
            AddChild(row);
        }
        AddChild(Ui.Wrapped(G.T("ui.settings.display_hint"), 12, Palette.Faint));
    }

    private static Button Choice(string text, bool selected, Action onPressed)
    {
        // The selected option is drawn as primary and the others as normal. The 120-pixel minimum
        // width keeps the buttons in a row the same size.
        var button = Ui.Btn(text, onPressed, selected ? ButtonKind.Primary : ButtonKind.Normal);
        button.CustomMinimumSize = new Vector2(120f, 0f);
        return button;
    }

    private Control VolumeRow(AudioBus bus)
    {
        // Read only when the row is built; after that the slider handler updates the label
        // directly.
        var percent = G.Settings.Volume(bus);
        var name = Ui.Text(G.T("ui.settings.volume." + bus.ToString().ToLowerInvariant()), 14);
        name.CustomMinimumSize = new Vector2(150f, 0f);
        var value = Ui.Text(percent == 0 ? G.T("ui.settings.muted") : percent + " %", 14, percent == 0 ? Palette.Warn : Palette.Cyan);
        value.CustomMinimumSize = new Vector2(70f, 0f);
        value.HorizontalAlignment = HorizontalAlignment.Right;

        // Step 5 limits the value to multiples of 5 from 0 to 100. With no focus, keyboard
        // navigation skips the slider.
        var slider = new HSlider
        {
            MinValue = 0, MaxValue = 100, Step = 5, Value = percent,
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(260f, 20f),
        };
        slider.ValueChanged += moved =>
        {
            var level = (int)moved;
            // Each step along the drag saves a new settings record. Zero is shown with the muted
            // text and the warning colour.
            Change(G.Settings.WithVolume(bus, level), rebuild: false); // Speichern ohne den Regler abzureißen
            value.Text = level == 0 ? G.T("ui.settings.muted") : level + " %";
            value.AddThemeColorOverride("font_color", level == 0 ? Palette.Warn : Palette.Cyan);
        };
        // The sample plays once when dragging stops, not at every step. It is skipped if no
        // AudioDirector instance exists.
        slider.DragEnded += _ => Audio.AudioDirector.Instance?.PlaySample(bus); // ein Ton zum Hören, was man einstellt
        return Ui.Row(12, name, slider, value);
    }
}
