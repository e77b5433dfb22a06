// A plain stand-in for the Godot engine API (not Godot): the math value types the game uses, doing the real math.
namespace Godot;

/// <summary>
/// RandomNumberGenerator (further down) draws from an unseeded System.Random, so its sequences
/// differ from those of Godot's PCG32 generator.
/// </summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => default;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    internal readonly float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    internal readonly Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    internal readonly float Length() => MathF.Sqrt(Dot(this));
    public readonly Vector3 Normalized() { var l = Length(); return l == 0 ? this : new(X / l, Y / l, Z / l); }
    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

/// <summary>A 3×3 matrix kept as its three column vectors X, Y, Z, as Godot's Basis.</summary>
public struct Basis
{
    internal Vector3 X, Y;
    public Vector3 Z { readonly get; set; }
    internal Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }
    public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        float cx = MathF.Cos(euler.X), sx = MathF.Sin(euler.X), cy = MathF.Cos(euler.Y), sy = MathF.Sin(euler.Y);
        float cz = MathF.Cos(euler.Z), sz = MathF.Sin(euler.Z);
        Basis rx = new(new(1, 0, 0), new(0, cx, sx), new(0, -sx, cx));
        Basis ry = new(new(cy, 0, -sy), new(0, 1, 0), new(sy, 0, cy));
        Basis rz = new(new(cz, sz, 0), new(-sz, cz, 0), new(0, 0, 1));
        return order switch
        {
            EulerOrder.Xyz => rx * ry * rz, EulerOrder.Xzy => rx * rz * ry, EulerOrder.Yzx => ry * rz * rx,
            EulerOrder.Zxy => rz * rx * ry, EulerOrder.Zyx => rz * ry * rx, _ => ry * rx * rz,
        };
    }
    public static Vector3 operator *(Basis basis, Vector3 vector) => basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;
    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
    /// <summary>The transpose, which is the inverse of the rotations this stand-in composes.</summary>
    internal readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    internal static Transform3D Identity => new(Basis.Identity, default);
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
    internal readonly Transform3D Inverse() { var t = Basis.Transposed(); return new(t, -(t * Origin)); }
}

public struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector2 GetCenter() => Position + Size / 2f;
    internal readonly bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < End.X && p.Y < End.Y;
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    /// <summary>An HTML colour code: rgb, rgba, rrggbb or rrggbbaa, with or without '#'.</summary>
    public Color(string code)
    {
        var h = code.TrimStart('#');
        if (h.Length is 3 or 4) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length == 6) h += "ff";
        if (h.Length != 8) throw new ArgumentOutOfRangeException(nameof(code), "Invalid color code: " + code);
        float At(int i) => Convert.ToInt32(h.Substring(i * 2, 2), 16) / 255f;
        (R, G, B, A) = (At(0), At(1), At(2), At(3));
    }
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}

public static class Mathf
{
    public const float Tau = MathF.Tau;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float DegToRad(float deg) => deg * MathF.PI / 180f;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
}

public class RandomNumberGenerator : RefCounted
{
    /// <summary>
    /// Godot's RandomNumberGenerator uses PCG32; this stub uses an unseeded System.Random instead,
    /// so no run repeats Godot's sequence of values.
    /// </summary>
    private readonly Random _random = new();
    public float RandfRange(float from, float to) => from + (float)_random.NextDouble() * (to - from);
    public int RandiRange(int from, int to) => _random.Next(from, to + 1);
}
