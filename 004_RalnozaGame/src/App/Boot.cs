using System;
using System.Linq;
using Godot;
using Ralnoza.Game.Apartment;

namespace Ralnoza.Game.App;

/// <summary>Root scene: switches between the title screen and the game scene and hosts the
/// overlay menus. Everything inside <c>GameRoot.Sim != null</c> is the game; everything else
/// is the frame.</summary>
public partial class Boot : Control
{
    private Node? _current;

    public override void _Ready()
    {
        // Subscribed before the first ShowCurrent so no change is missed; the matching unsubscribe
        // in _ExitTree keeps the singleton from holding a freed node.
        GameRoot.Instance.SimulationChanged += ShowCurrent;
        ShowCurrent();
        AddChild(new GameMenu { Name = "Menu" });
        GD.Print($"RALNOZA_VERSION {GameRoot.Instance.BuildInfo.Version}");
        GD.Print("RALNOZA_BOOT_OK");

        // Non-interactive proof on real hardware: `--shots=<dir>` walks a scripted
        // playthrough and saves one viewport PNG per step.
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--shots=")) is { } shots)
            AddChild(new DemoDriver { OutputDirectory = shots[8..], Host = this });

        // `--e2e=<nights>` replaces the scripted walkthrough with the one thing the rest cannot
        // see — an unscripted play-through of N nights on real hardware (QLink-19s). Omitted,
        // the boot is exactly the interactive game, with nothing driving it.
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--e2e=")) is { } e2e)
            AddChild(new E2EDriver
            {
                Nights = int.TryParse(e2e[6..], out var n) && n > 0 ? n : 10,
                Host = this,
            });
    }

    public override void _ExitTree() => GameRoot.Instance.SimulationChanged -= ShowCurrent;

    /// <summary>The current Room while the game scene is showing — tests drive scenes
    /// headlessly through this.</summary>
    public Room? Room => _current as Room;

    /// <summary>The Nox desktop already mounted in the current Room, when the player
    /// sees one — tests drive its narrowed seams through this.</summary>
    public Os.Nox.NoxDesktop? Desktop => Room?.Desktop;

    private void ShowCurrent()
    {
        if (_current != null)
        {
            // Removed immediately rather than waiting for QueueFree, so the old scene is gone from
            // the tree before the new one is added.
            RemoveChild(_current);
            _current.QueueFree();
        }
        _current = GameRoot.Instance.Sim != null ? new Room() : new TitleScreen();
        AddChild(_current);
        // Index 0 draws the scene beneath later children such as the menu and drivers, keeping
        // overlays on top.
        MoveChild(_current, 0);
    }
}
