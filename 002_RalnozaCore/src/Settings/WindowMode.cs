namespace Ralnoza.Core.Settings;

/// <summary>
/// How the game window is shown - DEVPLAN.md > Part 4 > Input, window and display.
/// </summary>
public enum WindowMode
{
    /// <summary>
    /// Implicit values; appending a mode keeps Windowed at zero as the default.
    /// </summary>
    Windowed,
    Fullscreen,
}
