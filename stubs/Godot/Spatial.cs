// A plain stand-in for the Godot engine API (not Godot): the 3D nodes and resources the room builds. They hold
// their values and render nothing; transforms compose up the tree.
namespace Godot;

public class Node3D : Node
{
    private Transform3D _local = Transform3D.Identity;
    private Vector3 _rotation;
    public bool Visible { get; set; } = true;
    public Vector3 Position { get => _local.Origin; set => _local.Origin = value; }
    /// <summary>
    /// Setting Rotation replaces the whole local basis with a pure rotation, so any scale in it is
    /// lost. Godot keeps the node's scale.
    /// </summary>
    public Vector3 Rotation { get => _rotation; set { _rotation = value; _local.Basis = Basis.FromEuler(value); } }
    private Transform3D ParentGlobal => Parent is Node3D p ? p.GlobalTransform : Transform3D.Identity;
    /// <summary>
    /// Setting the transform here leaves the cached Rotation unchanged. In Godot the rotation is
    /// read back from the transform.
    /// </summary>
    public Transform3D GlobalTransform { get => ParentGlobal * _local; set => _local = ParentGlobal.Inverse() * value; }
    public Vector3 GlobalPosition { get => GlobalTransform.Origin; set => GlobalTransform = new(GlobalTransform.Basis, value); }
}

public class Camera3D : Node3D
{
    public bool Current { get; set; }
    public float Fov { get; set; } = 75;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000;
}

public class VisualInstance3D : Node3D { }

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; } = null!;
}

public class MeshInstance3D : GeometryInstance3D { }

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D { }

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5;
}

public class Material : Resource { }

public class BaseMaterial3D : Material
{
    public enum SpecularModeEnum { SchlickGgx, Toon, Disabled }
    public Color AlbedoColor { get; set; } = Colors.White;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = Colors.Black;
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public Texture2D EmissionTexture { get; set; } = null!;
    public SpecularModeEnum SpecularMode { get; set; }
    public bool TextureRepeat { get; set; } = true;
    public Vector3 Uv1Offset { get; set; }
    public Vector3 Uv1Scale { get; set; } = new(1, 1, 1);
}

public class StandardMaterial3D : BaseMaterial3D { }

public class Environment : Resource
{
    public enum BGMode { ClearColor, Color, Sky, Canvas, Keep, CameraFeed }
    public enum AmbientSource { Bg, Disabled, Color, Sky }
    public enum ToneMapper { Linear, Reinhardt, Filmic, Aces }
    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = Colors.Black;
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = Colors.Black;
    public float AmbientLightEnergy { get; set; } = 1;
    public ToneMapper TonemapMode { get; set; }
    public float TonemapExposure { get; set; } = 1;
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public float GlowHdrThreshold { get; set; } = 1;
    public bool SsaoEnabled { get; set; }
    public float SsaoIntensity { get; set; } = 2;
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; } = null!;
}

/// <summary>A scene file is not imported here: instancing gives an empty node of the asked type.</summary>
public class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)Activator.CreateInstance(typeof(T))!;
}
