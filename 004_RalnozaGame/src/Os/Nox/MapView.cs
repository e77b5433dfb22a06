using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using FileAccess = Godot.FileAccess;
using Ralnoza.Core;
using Ralnoza.Core.Net;
using Ralnoza.Core.Systems;
using Ralnoza.Core.World;
using Ralnoza.Game.App;

namespace Ralnoza.Game.Os.Nox;

/// <summary>
/// The geographic map. A plate-carrée window onto the globe: latitude runs -58..82,
/// longitude -180..180. Land comes from a raster authored as ASCII. Hosts are pinned by
/// their coordinates; the player's route is drawn between them in click order.
/// </summary>
public partial class MapView : Control
{
    private static bool[,] _mask;
    private static int _maskCols;
    private static int _maskRows;

    private const float NorthLat = 82f;
    private const float SouthLat = -58f;
    private const float PickRadius = 14f;

    private ImageTexture _land;
    private Vector2 _landSize;
    private string _hover;
    private double _time;

    private static GameRoot G => GameRoot.Instance;

    public override void _Ready()
    {
        ClipContents = true;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        LoadMask();
        MouseExited += () => _hover = null;
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        _time += delta;
        QueueRedraw();
    }

    /// <summary>Drop the cached land mask so it is loaded again on next use.</summary>
    public static void Release() => _mask = null;

    private static void LoadMask()
    {
        // The mask is static, so every MapView shares it and it is parsed once until Release
        // clears it.
        if (_mask is not null) return;
        string[] rows = FileAccess.GetFileAsString("res://content/worldmask.txt")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _maskRows = rows.Length;
        // The column count comes from the first row. Shorter rows leave their missing cells as
        // water instead of failing, and an empty file gives a 0 by 0 mask.
        _maskCols = rows.Length == 0 ? 0 : rows[0].Length;
        _mask = new bool[_maskCols, _maskRows];
        for (int r = 0; r < _maskRows; r++)
        {
            for (int c = 0; c < _maskCols && c < rows[r].Length; c++)
                _mask[c, r] = rows[r][c] == '#';
        }
    }

    /// <summary>
    /// The drawn rect, fitted inside the control at the projection's aspect ratio while
    /// keeping our content centred, so drawing, picking and routing always agree.
    /// </summary>
    private Rect2 MapRect()
    {
        // This is the width-to-height ratio of the visible window, 360 / 140, about 2.57. The rect
        // is fitted by width first and falls back to height when it would be too tall.
        float ratio = 360f / (NorthLat - SouthLat);
        Vector2 size = Size;
        float width = size.X;
        float height = width / ratio;
        if (height > size.Y)
        {
            height = size.Y;
            width = height * ratio;
        }
        return new Rect2((size.X - width) / 2, (size.Y - height) / 2, width, height);
    }

    private Vector2 Project(double latitude, double longitude)
    {
        Rect2 map = MapRect();
        float x = (float)((longitude + 180) / 360) * map.Size.X + map.Position.X;
        float y = (float)((NorthLat - latitude) / (NorthLat - SouthLat)) * map.Size.Y + map.Position.Y;
        return new Vector2(x, y);
    }

    /// <summary>Rasterise the land into a flat image once per layout size. Cheap to sample every frame.</summary>
    private void EnsureLandTexture()
    {
        Rect2 map = MapRect();
        // The texture is only rebuilt when the fitted rect changes size. Moving the rect without
        // resizing it reuses the old texture.
        if (_land is not null && _landSize == map.Size) return;
        _landSize = map.Size;

        // The canvas is at least 8 pixels on each side, so a control that is collapsed or not yet
        // laid out still makes a valid image.
        int canvas_w = Math.Max(8, (int)map.Size.X);
        int canvas_h = Math.Max(8, (int)map.Size.Y);
        Image image = Image.CreateEmpty(canvas_w, canvas_h, false, Image.Format.Rgba8);
        Color fill = Palette.Alpha(Palette.LineBright, 0.85f);

        for (int row = 0; row < _maskRows; row++)
        {
            // The mask rows are read as spanning 90..-90 at equal steps, so a mask of 180 rows
            // gives row 0 a latitude of 89.5. Rows outside 82..-58 are dropped, which means the
            // mask must cover the whole globe, not just the visible window.
            double latitude = 90 - ((row + 0.5) / _maskRows) * 180;
            if (latitude > NorthLat || latitude < SouthLat) continue;
            int y = (int)((NorthLat - latitude) / (NorthLat - SouthLat) * canvas_h);
            for (int col = 0; col < _maskCols; col++)
            {
                if (!_mask[col, row]) continue;
                int x = (int)((col + 0.5) / _maskCols * canvas_w);
                // The limits stop one pixel short of the right and bottom edges so the second
                // pixel at x + 1 always stays inside the image. Dots on the last column or row are
                // skipped.
                if (x < 0 || y < 0 || x >= canvas_w - 1 || y >= canvas_h - 1) continue;
                // 2px wide dots read as terrain rather than noise.
                image.SetPixel(x, y, fill);
                image.SetPixel(x + 1, y, fill);
            }
        }
        _land = ImageTexture.CreateFromImage(image);
    }

    private IEnumerable<Host> VisibleHosts()
    {
        // Known ids that are missing from the world are mapped to null and then filtered out by
        // OfType.
        return G.State.Player.KnownHosts
            .Select(id => G.State.World.Hosts.GetValueOrDefault(id))
            .OfType<Host>();
    }

    private Vector2 RigPosition()
    {
        return Project(G.State.Rig.Latitude, G.State.Rig.Longitude);
    }

    public override void _Draw()
    {
        if (G.Sim is null) return;
        GameState state = G.State;
        Rect2 map = MapRect();
        DrawRect(new Rect2(Vector2.Zero, Size), Palette.Bg0);

        // Graticule: the meridians/parallels that define the projection.
        for (int lon = -150; lon <= 150; lon += 30)
        {
            float x = Project(0, lon).X;
            DrawLine(new Vector2(x, map.Position.Y), new Vector2(x, map.End.Y), Palette.Alpha(Palette.Line, 0.35f));
        }
        for (int lat = -30; lat <= 60; lat += 30)
        {
            float y = Project(lat, 0).Y;
            DrawLine(new Vector2(map.Position.X, y), new Vector2(map.End.X, y), Palette.Alpha(Palette.Line, 0.35f));
        }

        EnsureLandTexture();
        DrawTexture(_land, map.Position);

        Connection connection = state.Connection;
        // While connected, the live route replaces the planned one for drawing. That is why clicks
        // are ignored while a connection exists.
        List<string> route = connection?.Route ?? G.PlannedRoute;
        Vector2 rig = RigPosition();

        // Route: your point, then each hop in order. A live connection is solid; a plan is faint.
        if (route.Count > 0)
        {
            List<Vector2> points = new() { rig };
            // The indexer throws if a route id is missing from the world. Route ids are not
            // filtered the way known hosts are.
            points.AddRange(route.Select(id => state.World.Hosts[id]).Select(h => Project(h.Latitude, h.Longitude)));
            Color lineColor = connection is null ? Palette.Alpha(Palette.Cyan, 0.45f) : Palette.Cyan;
            for (int i = 0; i < points.Count - 1; i++)
                DrawLine(points[i], points[i + 1], lineColor, connection is null ? 1.5f : 2.0f, true);

            if (connection is not null)
            {
                // The signal itself, creeping along the path.
                double segment = (_time * 0.6) % 1.0 * (points.Count - 1);
                // The clamp keeps from + 1 a valid index even if segment rounds up to exactly
                // points.Count - 1.
                int from = Math.Min((int)segment, points.Count - 2);
                DrawCircle(points[from].Lerp(points[from + 1], (float)(segment - from)), 3f, Colors.White);

                // And when you're hot, the route is red — rolled back along the hops already traced.
                if (connection.TraceActive)
                    DrawTrace(points, TraceSystem.Progress(state, G.Sim.Catalog));
            }
        }

        Font font = Ui.Mono;
        foreach (Host host in VisibleHosts())
        {
            Vector2 pos = Project(host.Latitude, host.Longitude);
            bool onRoute = route.Contains(host.Id);
            bool isEndpoint = route.Count > 0 && route[^1] == host.Id;
            Color color = host.Kind == HostKind.Internal ? Palette.Cyan : Palette.Violet;

            // Slow pulse so the map feels alive without drawing attention.
            float pulse = 0.5f + 0.5f * (float)Math.Sin(_time * 2.0 + pos.X * 0.05);
            DrawCircle(pos, 9f, Palette.Alpha(color, 0.06f + 0.05f * pulse));
            DrawCircle(pos, onRoute ? 4.5f : 3.2f, color);
            if (onRoute)
                DrawArc(pos, isEndpoint ? 10 : 8, 0, Mathf.Tau, 32, isEndpoint ? Palette.Violet : Palette.Cyan, 1.5f);
            if (host.Id == _hover)
                DrawArc(pos, 12f, 0, Mathf.Tau, 32, Colors.White, 1.0f);

            if (onRoute || host.Id == _hover)
                DrawLabel(font, pos + new Vector2(12, -8), host.Name, host.Id == _hover ? Colors.White : Palette.Text);
        }

        // You are here, drawn last so a host sitting on your own position never hides it.
        DrawArc(rig, 6f, 0, Mathf.Tau, 24, Palette.Warn, 2f);
        DrawCircle(rig, 2f, Palette.Warn);
    }

    private void DrawTrace(List<Vector2> points, TraceProgress progress)
    {
        // Count down from the far end so the trace visibly rolls back along what you have used.
        float remaining = (float)progress.Fraction * (points.Count - 1);
        float flash = 0.6f + 0.4f * (float)Math.Sin(_time * 10.0);
        Color color = Palette.Alpha(Palette.Danger, flash);
        for (int i = points.Count - 1; i > 0 && remaining > 0; i--, remaining -= 1f)
        {
            // Only the final, partial segment is drawn shorter than full length. The loop ends
            // once remaining reaches zero or the rig is reached.
            float t = Math.Min(1f, remaining);
            DrawLine(points[i], points[i].Lerp(points[i - 1], t), color, 3.5f, true);
        }
    }

    private void DrawLabel(Font font, Vector2 position, string text, Color color)
    {
        Vector2 box = font.GetStringSize(text, HorizontalAlignment.Left, -1, 12);
        // Keep labels on-screen near the edges.
        if (position.X + box.X + 8 > Size.X) position.X -= box.X + 24;
        if (position.Y - box.Y < 0) position.Y += box.Y + 14;
        DrawRect(new Rect2(position + new Vector2(-4, -box.Y + 2), box + new Vector2(8, 4)), Palette.Alpha(Palette.Bg0, 0.85f));
        DrawString(font, position, text, HorizontalAlignment.Left, -1, 12, color);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (G.Sim is null) return;

        if (@event is InputEventMouseMotion motion)
        {
            // Hover is only recomputed when the mouse moves, so a host that moves under a still
            // cursor keeps its old hover state.
            _hover = HostAt(motion.Position)?.Id;
            return;
        }
        // Only left presses go on to change the route. Releases and other buttons fall through
        // without being accepted.
        if (@event is not InputEventMouseButton button || !button.Pressed || button.ButtonIndex != MouseButton.Left)
            return;

        // Routes are planned before you go, not edited while connected.
        if (G.State.Connection is not null) return;

        Host host = HostAt(button.Position);
        if (host is null) return;

        // Toggle: clicking a host already on the route takes it back off.
        if (!G.PlannedRoute.Remove(host.Id))
            G.PlannedRoute.Add(host.Id);
        G.NotifyRouteChanged();
        AcceptEvent();
    }

    private Host HostAt(Vector2 position)
    {
        Host best = null;
        // Only a host closer than PickRadius can win. Of overlapping pins, the nearest one is
        // picked.
        float bestDistance = PickRadius;
        foreach (Host host in VisibleHosts())
        {
            float distance = Project(host.Latitude, host.Longitude).DistanceTo(position);
            if (distance < bestDistance)
            {
                best = host;
                bestDistance = distance;
            }
        }
        return best;
    }
}
