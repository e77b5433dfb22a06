/*
 * Paints a full-size backdrop: a base fill, then either the texture looked up by ArtId, scaled to
 * cover the control and darkened by Dim, or a procedural dot grid with some diagonal strokes when
 * no texture is returned. The setters do not request a redraw, so changes appear on the next
 * _Draw.
 */
using Godot;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox
{
    public partial class Wallpaper : Control
    {
        public string ArtId { get; set; } = "art.nox.wallpaper";

        /// <summary>Backdrop dim for contrast, 0..1.</summary>
        public float Dim { get; set; } = 0.15f;

        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), Palette.Bg0);
            var tex = Assets.Texture(ArtId);
            if (tex is not null)
            {
                var ts = tex.GetSize();
                // Taking the larger ratio covers the area and crops the overflow; a 1000x1000
                // texture in 1920x1080 gets sc 1.92, drawn 1920x1920, offset (0,-420).
                float sc = System.Math.Max(Size.X / ts.X, Size.Y / ts.Y);
                var drawn = ts * sc;
                DrawTextureRect(tex, new Rect2((Size - drawn) / 2f, drawn), false);
                DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, Dim));
                return;
            }
            // Procedural dark grid + diagonal sweeps while art is absent.
            var c = Size / 2f;
            // Half the diagonal makes f 1 at the centre and near 0 at the corners.
            float maxd = Size.Length() / 2f;
            for (float x = 24f; x < Size.X; x += 48f)
            {
                for (float y = 24f; y < Size.Y; y += 48f)
                {
                    var p = new Vector2(x, y);
                    float f = 1f - Mathf.Clamp(p.DistanceTo(c) / maxd, 0f, 1f);
                    // Cell (0,0) gives 0, so it is violet.
                    bool acc = ((int)(x / 48f) * 7 + (int)(y / 48f) * 13) % 11 == 0;
                    DrawCircle(p, 1.2f, Palette.Alpha(acc ? Palette.Violet : Palette.Cyan, 0.04f + 0.14f * f));
                    if (((int)(x / 48f) + (int)(y / 48f) * 3) % 5 == 0)
                    {
                        DrawLine(p, p + new Vector2(48f, 48f),
                            Palette.Alpha(Palette.Line, 0.25f * f), 1f);
                    }
                }
            }
        }
    }
}
