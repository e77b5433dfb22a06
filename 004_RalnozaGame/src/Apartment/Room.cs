using Godot;
using System;
using System.Linq;
using Ralnoza.Core;
using Ralnoza.Core.Rig;
using Ralnoza.Core.Time;
using Ralnoza.Game.App;
using Ralnoza.Game.Audio;
using Ralnoza.Game.Os;
using Ralnoza.Game.Os.Aurelia;
using Ralnoza.Game.Os.Nox;

namespace Ralnoza.Game.Apartment;

/// <summary>
/// The player's apartment. You look around freely, walk to the desk and sit down; the
/// camera moves into place and hands the *same* desktop scene that runs inside the
/// monitor to a 2D overlay layer, so it renders pixel-crisp instead of as a texture.
/// The installed rig parts show up as props in the room, and the bed ends the phase.
/// No freelook while seated.
/// </summary>
public partial class Room : Node3D
{
    static readonly Vector2I ScreenResolution = new(1920, 1080);
    const string Models = "res://assets/models/";
    const float LookSensitivity = 0.0022f;

    Node3D                  _apartment;
    Camera3D                _camera;
    SubViewport             _screenViewport;
    CanvasLayer             _seatLayer;
    Label                   _prompt;
    ColorRect               _fade;
    AureliaDesk             _workDesk;
    Transform3D             _standTransform, _sitTransform;
    Vector3                 _screenCenter, _bedCenter;
    float                   _yaw, _pitch;
    bool                    _moving;
    string                  _lookingAt;

    /// <summary>Demo mode: the mouse is never captured.</summary>
    public static bool DemoMode { get; set; }

    public NoxDesktop Desktop { get; private set; }

    /// <summary>The work desk overlay shown during the work phase.</summary>
    public AureliaDesk WorkDesk => _workDesk;

    public bool Seated { get; private set; }
    bool AtWork => _workDesk.Visible;

    static GameRoot G => GameRoot.Instance;

    public override void _Ready()
    {
        BuildEnvironment();
        BuildApartment();
        BuildScreen();
        BuildHud();
        UpdateRig();

        _camera = new Camera3D { Fov = 68f, Near = 0.05f, Far = 2000f, Current = true, GlobalTransform = _standTransform };
        AddChild(_camera);

        G.GameEvent += OnGameEvent;
        // The mouse is captured only after the camera exists; demo mode leaves it visible.
        if (!DemoMode) Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    public override void _ExitTree()
    {
        G.GameEvent -= OnGameEvent;
        // The mouse is released on exit so whatever scene comes next does not start with it
        // captured.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    // --------------------------------------------------------------- the set ----

    void BuildEnvironment()
    {
        // Deepsea mood: a near-black navy room, one cool light from the ceiling
        // (only the screen and the lamp are allowed to glow), real shadows.
        var env = new Godot.Environment
        {
            BackgroundMode      = Godot.Environment.BGMode.Color,
            BackgroundColor     = new Color("05080f"),
            AmbientLightSource  = Godot.Environment.AmbientSource.Color,
            AmbientLightColor   = new Color("223049"),
            AmbientLightEnergy  = 0.35f,
            TonemapMode         = Godot.Environment.ToneMapper.Aces,
            TonemapExposure     = 1.1f,
            GlowEnabled         = true,
            GlowIntensity       = 0.9f,
            GlowBloom           = 0.12f,
            GlowHdrThreshold    = 0.9f,
            SsaoEnabled         = true,
            SsaoIntensity       = 1.6f,
        };
        AddChild(new WorldEnvironment { Environment = env });

        var sun = new DirectionalLight3D
        {
            LightColor  = new Color("5a7fc0"),
            LightEnergy = 0.22f,
            ShadowEnabled = true,
            Rotation    = new Vector3(Mathf.DegToRad(-22.0f), Mathf.DegToRad(192.0f), 0f),
        };
        AddChild(sun);
    }

    static Node3D Instance(string file)
    {
        var scene = GD.Load<PackedScene>(Models + file);
        return scene?.Instantiate<Node3D>();
    }

    Node3D Find(string name) =>
        _apartment.FindChild(name, recursive: true, owned: false) as Node3D;

    void BuildApartment()
    {
        // If the apartment model fails to load, an empty node stands in, so Find returns null and
        // every fallback transform below is used.
        _apartment = Instance("apartment.glb") ?? new Node3D();
        AddChild(_apartment);

        // Furniture and every console part are loose models placed on their
        // anchors; the remaining props come as one model.
        foreach (var (file, anchor) in new[]
        {
            ("desk.glb",    "Anchor_Desk"),
            ("monitors.glb","Anchor_Desk"),
            ("rig.glb",     "Anchor_Desk"),
            ("bed.glb",     "Anchor_Bed"),
            ("shelf.glb",   "Anchor_Shelf"),
            ("lamp.glb",    "Anchor_Lamp"),
            ("skyline.glb", "Anchor_Skyline"),
            ("qpu.glb",     "Anchor_QPU"),
        })
        {
            // A part whose anchor is missing is attached to the apartment root instead; a missing
            // model file is skipped.
            if (Instance(file) is { } model) (Find(anchor) ?? (Node)_apartment).AddChild(model);
        }

        if (Instance("props.glb") is { } props) _apartment.AddChild(props);

        _standTransform = (Find("Anchor_Camera_Stand")?.GlobalTransform)
                          ?? new Transform3D(Basis.Identity, new Vector3(0.6f, 1.68f, 0.9f));
        _sitTransform   = (Find("Anchor_Camera_Sit")?.GlobalTransform)
                          ?? new Transform3D(Basis.Identity, new Vector3(-0.5f, 1.18f, -0.84f));
        // The bed target is raised half a unit above the anchor so the aim cone points at the
        // mattress rather than the floor.
        _bedCenter      = (Find("Anchor_Bed")?.GlobalPosition ?? new Vector3(-1.37f, 0f, 1.2f))
                          + new Vector3(0f, 0.50f, 0f);

        // Lamp light on its anchor; the shade casts no shadow so the light gets out.
        if (Find("Anchor_Light_Lamp") is { } lamp)
        {
            lamp.AddChild(new OmniLight3D
            {
                LightColor = new Color("ffb46a"), LightEnergy = 1.4f,
                OmniRange = 4.5f, ShadowEnabled = true,
            });
            if (Find("Lamp_Shade") is GeometryInstance3D shade)
                shade.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
    }

    /// <summary>
    /// One viewport shows the whole game; the main screen's emission reads it while
    /// you stand, while the 2D overlay only takes the desktop once you sit down — so
    /// the desktop never exists twice at once.
    /// </summary>
    void BuildScreen()
    {
        _screenViewport = new SubViewport
        {
            Size = ScreenResolution,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            TransparentBg = false,
            HandleInputLocally = false,
        };
        AddChild(_screenViewport);

        Desktop = new NoxDesktop();
        Desktop.StandUpRequested += StandUp;
        _screenViewport.AddChild(Desktop);

        _seatLayer = new CanvasLayer { Layer = 5 };
        AddChild(_seatLayer);

        // --- the main screen: the desktop image sits centered at three quarters of the panel's width
        if (Find("Screen_Main") is MeshInstance3D screenMesh)
        {
            _screenCenter = screenMesh.GlobalPosition;
            // With scale 0.75 the U scale is 1/0.75 ≈ 1.333 and the offset is -(0.25/2)/0.75 ≈
            // -0.1667, so the image spans the middle 75% of the panel's width; with repeat off,
            // the sides beyond it show edge pixels.
            const float scale = 0.75f;
            screenMesh.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor          = Colors.Black,
                EmissionEnabled      = true,
                EmissionTexture      = _screenViewport.GetTexture(),
                EmissionEnergyMultiplier = 1.25f,
                Uv1Scale             = new Vector3(1f / scale, 1f, 1f),
                Uv1Offset            = new Vector3(-(1f - scale) / 2f / scale, 0f, 0f),
                TextureRepeat        = false,
                SpecularMode         = BaseMaterial3D.SpecularModeEnum.Disabled,
            };
            screenMesh.AddChild(new OmniLight3D
            {
                LightColor = new Color("4fd6ff"), LightEnergy = 0.9f,
                OmniRange = 3.2f, Position = new Vector3(0f, 0f, 0.25f),
                ShadowEnabled = true,
            });
        }
        else _screenCenter = _sitTransform.Origin + (_sitTransform.Basis * new Vector3(0f, 0f, -0.74f));

        var dark = new StandardMaterial3D
        {
            AlbedoColor = Colors.Black,
            EmissionEnabled = true, Emission = new Color("0c1830"), EmissionEnergyMultiplier = 0.6f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
        };
        // Every other panel gets a dim flat glow instead of the desktop.
        foreach (var panel in _apartment.FindChildren("Screen_*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            // Any panel whose name starts with Screen_Main keeps its material, so only it shows
            // the desktop.
            if (!panel.Name.ToString().StartsWith("Screen_Main")) panel.MaterialOverride = dark;
        }
    }

    void BuildHud()
    {
        var layer = new CanvasLayer { Layer = 2 };
        AddChild(layer);

        var cross = new ColorRect { Color = new Color(1f, 1f, 1f, 0.5f), CustomMinimumSize = new Vector2(4f, 4f) };
        cross.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        cross.Name = "Crosshair";
        layer.AddChild(cross);

        _prompt = Ui.Text("", 22, Colors.White);
        _prompt.AddThemeFontOverride("font", Ui.DisplayBold);
        _prompt.HorizontalAlignment = HorizontalAlignment.Center;
        _prompt.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
        _prompt.GrowHorizontal = Control.GrowDirection.Both;
        _prompt.OffsetBottom = -90f;
        _prompt.OffsetTop = -130f;
        layer.AddChild(_prompt);

        var layer3 = new CanvasLayer { Layer = 8 };
        AddChild(layer3);
        _workDesk = new AureliaDesk { Visible = false };
        layer3.AddChild(_workDesk);

        // Fade overlay for the bed (and anything else that needs a cut to black).
        var layer2 = new CanvasLayer { Layer = 20 };
        AddChild(layer2);
        _fade = new ColorRect { Color = new Color(0f, 0f, 0f, 0f), MouseFilter = Control.MouseFilterEnum.Ignore };
        _fade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer2.AddChild(_fade);
    }

    // --------------------------------------------------------------- the rig ----

    /// <summary>Show exactly the installed parts: one tier per slot, the QPU stack per the rules.</summary>
    void UpdateRig()
    {
        bool Has(RigSlot slot) => G.State.Rig.Installed.ContainsKey(slot);
        // Without a simulation there is no catalog, so the rig is left as loaded; Has is only a
        // local function and is not called before this check.
        if (G.Sim is null) return;
        var catalog = G.Sim.Catalog;
        // A slot with no part, or a part id missing from the catalog, counts as tier 0.
        int Tier(RigSlot slot) =>
            G.State.Rig.Installed.TryGetValue(slot, out var pid) && catalog.Parts.TryGetValue(pid, out var def)
                ? def.Tier : 0;

        ShowTier("Slot_CPU",      "CPU_T",      Tier(RigSlot.Cpu), exclusive: true);
        ShowTier("Slot_GPU",      "GPU_T",      Tier(RigSlot.Gpu), exclusive: true);
        ShowTier("Slot_Network",  "Network_T",  Tier(RigSlot.Network), exclusive: true);
        ShowTier("Slot_Cooling",  "Cooling_T",  Tier(RigSlot.Cooling), exclusive: true);
        ShowTier("Slot_Memory",   "Memory_",    Tier(RigSlot.Memory), exclusive: false); // one RAM module per tier step
        // Storage is offset by one, so with nothing installed (tier 0) step 1 is still visible.
        ShowTier("Slot_Storage",  "Storage_",   Tier(RigSlot.Storage) + 1, exclusive: false);
        // Tier 0 hides every security module whose suffix is 1 or higher.
        ShowTier("Slot_Security", "Security_Module_", 0, exclusive: false);

        bool qpu = Has(RigSlot.Qpu), qpuCooling = Has(RigSlot.QpuFridge);
        Show("QPU_Rack",        Has(RigSlot.QpuControl));
        Show("QPU_Cryostat",    qpu);
        // The can and the chandelier are mutually exclusive: which one appears depends on whether
        // QPU cooling is installed alongside the unit.
        Show("QPU_Can",         qpu && !qpuCooling);
        Show("QPU_Chandelier",  qpu && qpuCooling);
    }

    void Show(string nodeName, bool visible)
    {
        if (Find(nodeName) is { } n) n.Visible = visible;
    }

    void ShowTier(string slotName, string prefix, int tier, bool exclusive)
    {
        if (Find(slotName) is not { } slot) return;
        var steps = slot.GetChildren()
            .OfType<Node3D>()
            .Where(n => n.Name.ToString().StartsWith(prefix))
            .ToList();
        int max = steps.Count;
        foreach (var n in steps)
        {
            // Children whose suffix after the prefix is not an integer are skipped and keep
            // whatever visibility they had.
            if (!int.TryParse(n.Name.ToString()[prefix.Length..], out int level)) continue;
            // Exclusive slots show only the one step matching the tier, clamped to the step count,
            // so a tier above the modelled steps still shows the highest one; tier 0 shows none.
            // Cumulative slots show every step up to the tier, e.g. tier 3 shows steps 1, 2 and 3.
            n.Visible = exclusive ? level == Math.Min(tier, max) : level <= tier;
        }
    }

    // ----------------------------------------------------------- interaction ----

    public void SitDown(bool instantly = false)
    {
        if (Seated || _moving) return;
        _moving = true;
        _prompt.Text = "";
        AudioDirector.Instance?.Play("sfx.room.chair.sit", -6f, 0f);
        MoveCamera(_sitTransform, instantly ? 0.0 : 0.90, () =>
        {
            Seated = true; _moving = false;
            // The handover waits until the camera arrives, so the monitor texture keeps showing
            // the desktop during the approach.
            Handover(_screenViewport, _seatLayer);
            Input.MouseMode = Input.MouseModeEnum.Visible;
        });
    }

    public void StandUp()
    {
        // Standing up is refused while a desktop modal is open, so the modal is never reparented
        // mid-interaction.
        if (!Seated || _moving || Desktop.ModalOpen) return;
        _moving = true;
        // Seated is cleared before the tween, so input and _Process treat the room as not seated
        // during the walk back, while _moving blocks new actions.
        Seated = false;
        // The desktop goes back into the viewport immediately so the monitor texture shows it
        // again while the camera is still moving.
        Handover(_seatLayer, _screenViewport);
        AudioDirector.Instance?.Play("sfx.room.chair.stand", -6f, 0f);
        // Look angles reset because the stand transform is restored without them; keeping old
        // values would jump the view on the next mouse motion.
        _yaw = _pitch = 0f;
        MoveCamera(_standTransform, 0.8, () =>
        {
            _moving = false;
            if (!DemoMode) Input.MouseMode = Input.MouseModeEnum.Captured;
        });
    }

    /// <summary>The desktop has exactly one parent at any moment — no double HUD.</summary>
    void Handover(Node from, Node to)
    {
        // RemoveChild before AddChild is required: a node can have only one parent, and AddChild
        // on a node that still has a parent fails.
        from.RemoveChild(Desktop);
        to.AddChild(Desktop);
    }

    void MoveCamera(Transform3D target, double seconds, Action done)
    {
        // A zero or negative duration snaps the camera and runs the callback synchronously, so
        // SitDown's completion (Seated, handover, mouse) happens before SitDown returns.
        if (seconds <= 0.0) { _camera.GlobalTransform = target; done(); return; }
        var tween = CreateTween();
        tween.TweenProperty(_camera, "global_transform", target, seconds)
             .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        tween.TweenCallback(Callable.From(done));
    }

    void GoToBed()
    {
        // The bed ends the current phase behind a fade to black.
        if (G.Sim is null || G.State.Clock.Phase != Phase.Night || _moving) return;
        _moving = true;
        var tween = CreateTween();
        tween.TweenProperty(_fade, "color:a", 1.0, 0.7);
        // The phase ends while the screen is fully black, then stays black 0.6 s before fading
        // back in. _moving is released just before, so the morning can put you in the chair.
        tween.TweenCallback(Callable.From(() => { _moving = false; G.Do(new EndPhaseCommand()); }));
        tween.TweenInterval(0.6);
        tween.TweenProperty(_fade, "color:a", 0.0, 0.9);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // While the work desk is shown, all unhandled input stops here; freelook, interaction and
        // standing up are unavailable.
        if (AtWork)
        {
            // escape at the work desk opens the game menu
            if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
                GameMenu.Instance?.Open("game");
            return;
        }
        if (Seated)
        {
            if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape }) StandUp();
            return;
        }
        if (_moving) return;

        if (@event is InputEventMouseMotion motion)
        {
            // Freelook only applies with a captured mouse, so motion in demo mode never turns the
            // camera.
            if (Input.MouseMode != Input.MouseModeEnum.Captured) return;
            // Yaw is limited to plus or minus 150 degrees and pitch to between -60 and 55 degrees,
            // relative to the stand transform's basis.
            _yaw   = Mathf.Clamp(_yaw   - motion.Relative.X * LookSensitivity, Mathf.DegToRad(-150.0f), Mathf.DegToRad(150.0f));
            _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * LookSensitivity, Mathf.DegToRad(-60.0f), Mathf.DegToRad(55.0f));
            _camera.GlobalTransform = new Transform3D(
                _standTransform.Basis * Basis.FromEuler(new Vector3(_pitch, _yaw, 0f)),
                _standTransform.Origin);
        }
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // When the mouse is free, the first click only captures it and does not interact; in
            // demo mode the mouse stays free and clicks interact directly.
            if (!DemoMode && Input.MouseMode != Input.MouseModeEnum.Captured)
            {
                Input.MouseMode = Input.MouseModeEnum.Captured; // the first click re-captures
                return;
            }
            Interact();
        }
        else if (@event is InputEventKey { Pressed: true, Keycode: Key.E or Key.Space or Key.Enter })
        {
            Interact();
        }
        else if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Input.MouseMode = Input.MouseModeEnum.Visible;
            GameMenu.Instance?.Open("game"); // free roam: escape releases the mouse AND opens the menu
        }
    }

    void Interact()
    {
        switch (_lookingAt)
        {
            case "sit": SitDown(); break;
            case "bed": GoToBed(); break;
        }
    }

    public override void _Process(double delta)
    {
        var work = G.Sim is not null && G.State.Clock.Phase == Phase.Day && G.State.Outcome == GameOutcome.None;
        // The work overlay is toggled only on a change of state, so the mouse is made visible once
        // at the start of work rather than every frame.
        if (work != _workDesk.Visible)
        {
            _workDesk.Visible = work;
            if (work) Input.MouseMode = Input.MouseModeEnum.Visible;
        }
        if (work)
        {
            _prompt.Text = "";
            return;
        }
        if (Seated || _moving) { _lookingAt = null; return; }

        var t = _camera.GlobalTransform;
        var forward = -t.Basis.Z;
        var origin = _camera.GlobalPosition;

        float Angle(Vector3 point) => forward.AngleTo((point - origin).Normalized());
        // The screen is checked first, so when both targets lie within their cones the desk wins.
        // With 32 degrees, anything within that angle of the screen center counts as looking at
        // it.
        _lookingAt = Angle(_screenCenter) < Mathf.DegToRad(32.0f) ? "sit"
                   : Angle(_bedCenter)    < Mathf.DegToRad(24.0f) ? "bed"
                   : null;

        // While the mouse is free outside demo mode, the prompt asks for a click to capture it
        // instead of naming an action.
        _prompt.Text = ((Input.MouseMode == Input.MouseModeEnum.Captured) || DemoMode) ? (_lookingAt switch
        {
            "sit" => G.T("ui.room.interact", ("action", G.T("ui.room.sit"))),
            "bed" => G.T("ui.room.interact", ("action", G.T("ui.room.bed"))),
            _ => "",
        })
            : G.T("ui.room.mouse");
    }

    /// <summary>
    /// A game event reaches the room: an installed part shows up in the rig at once,
    /// and the morning phase or the end of the game puts you in the chair.
    /// </summary>
    void OnGameEvent(IGameEvent e)
    {
        switch (e)
        {
            case PartInstalled: UpdateRig(); break;
            case PhaseChanged { Phase: Phase.Day }:
                // These events always put the player in the chair instantly, skipping the tween,
                // and do nothing if already seated.
                if (!Seated) SitDown(instantly: true);
                break;
            case GameEnded:
                if (!Seated) SitDown(instantly: true);
                break;
        }
    }
}
