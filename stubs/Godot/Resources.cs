// A plain stand-in for the Godot engine API (not Godot): themes, style boxes, fonts, textures and images.
// Images keep their pixels and save as real PNG files.
using System.IO.Compression;

namespace Godot;

public class TextServer : RefCounted
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    [Flags] public enum JustificationFlag { None = 0, Kashida = 1, WordBound = 2 }
    public enum Direction { Auto, Ltr, Rtl, Inherited }
    public enum Orientation { Horizontal, Vertical }
}

public class Theme : Resource
{
    internal readonly Dictionary<string, object> Items = [];
    public Font DefaultFont { get; set; } = null!;
    public int DefaultFontSize { get; set; } = -1;
    public void SetColor(StringName name, StringName themeType, Color color) => Items[$"color/{themeType}/{name}"] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => Items[$"constant/{themeType}/{name}"] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => Items[$"font/{themeType}/{name}"] = font;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Items[$"stylebox/{themeType}/{name}"] = texture;
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;

    /// <summary>An unset (negative) content margin falls back to the box's own border, as in Godot.</summary>
    internal virtual float Border(int side) => 0;
    private float Margin(float set, int side) => set >= 0 ? set : Border(side);
    internal Vector2 TopLeft => new(Margin(ContentMarginLeft, 0), Margin(ContentMarginTop, 1));
    internal Vector2 Padding => TopLeft + new Vector2(Margin(ContentMarginRight, 2), Margin(ContentMarginBottom, 3));
}

public class StyleBoxEmpty : StyleBox { }

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
    /// <summary>
    /// SetCornerRadiusAll does nothing in this stub. In Godot it sets all four corner radii of the
    /// box.
    /// </summary>
    public void SetCornerRadiusAll(int radius) { }
    internal override float Border(int side) => side switch { 0 => BorderWidthLeft, 1 => BorderWidthTop, 2 => BorderWidthRight, _ => BorderWidthBottom };
}

public class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = Colors.Black;
    public int Thickness { get; set; } = 1;
}

public class Font : Resource
{
    /// <summary>
    /// Only the text and the font size are used, and the size comes from Control.TextSize. In Godot
    /// the font's own glyphs set the size, and the width and alignment arguments change it.
    /// </summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        Control.TextSize(text, fontSize);
}

public class SyntaxHighlighter : Resource { }

public class CodeHighlighter : SyntaxHighlighter
{
    public Color FunctionColor { get; set; }
    public Color MemberVariableColor { get; set; }
    public Color NumberColor { get; set; }
    public Color SymbolColor { get; set; }
    /// <summary>
    /// Color regions and keyword colors are thrown away here. Godot's CodeHighlighter keeps them
    /// and uses them to colour the text.
    /// </summary>
    public void AddColorRegion(string startKey, string endKey, Color color, bool lineOnly = false) { }
    public void AddKeywordColor(string keyword, Color color) { }
}

public class Texture : Resource { }

/// <summary>A texture loaded from a file is empty (no decoder here): size zero.</summary>
public class Texture2D : Texture
{
    internal virtual Vector2 Dimensions => default;
    public Vector2 GetSize() => Dimensions;
    public Image GetImage() => Picture();
    internal virtual Image Picture() => Image.CreateEmpty((int)Dimensions.X, (int)Dimensions.Y, false, Image.Format.Rgba8);
}

public class ImageTexture : Texture2D
{
    private Image _image = null!;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
    internal override Vector2 Dimensions => new(_image.Width, _image.Height);
    internal override Image Picture() => _image;
}

/// <summary>What a viewport shows; nothing is rendered, so its image is blank at the viewport's size.</summary>
public class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;
    internal override Vector2 Dimensions => _viewport.VpSize;
}

public class Image : Resource
{
    public enum Format { L8, La8, R8, Rg8, Rgb8, Rgba8 }
    internal int Width, Height;
    private byte[] _rgba = [];

    /// <summary>
    /// The mipmap flag and the format are ignored, so pixels are always stored as four RGBA bytes
    /// each. In Godot the format decides how the image stores its pixels.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { Width = width, Height = height, _rgba = new byte[width * height * 4] };

    public void SetPixel(int x, int y, Color color)
    {
        // A pixel outside the image is skipped without a message, while Godot reports an error for
        // it.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        var i = (y * Width + x) * 4;
        foreach (var c in new[] { color.R, color.G, color.B, color.A }) _rgba[i++] = (byte)MathF.Round(Math.Clamp(c, 0, 1) * 255);
    }

    /// <summary>Writes the pixels as an 8-bit RGBA PNG.</summary>
    public Error SavePng(string path)
    {
        if (Width == 0 || Height == 0) return Error.Failed;
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            Chunk(file, "IHDR", [.. BigEndian(Width), .. BigEndian(Height), 8, 6, 0, 0, 0]);
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, leaveOpen: true))
                for (var y = 0; y < Height; y++)
                {
                    z.WriteByte(0);
                    z.Write(_rgba, y * Width * 4, Width * 4);
                }
            Chunk(file, "IDAT", data.ToArray());
            Chunk(file, "IEND", []);
            return Error.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = [.. type.Select(c => (byte)c), .. data];
        uint crc = ~0u;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        s.Write(BigEndian(data.Length));
        s.Write(body);
        s.Write(BigEndian((int)~crc));
    }
}
