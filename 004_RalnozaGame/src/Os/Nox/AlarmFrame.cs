using Godot;

namespace Ralnoza.Game.Os.Nox
{
    /// <summary>Pulse border shown while an alarm is active.</summary>
    public partial class AlarmFrame : Control
    {
        private double _time;

        public override void _Process(double delta)
        {
            // Hidden frames stop accumulating time and redrawing.
            if (!Visible) return;
            _time += delta;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Alpha swings between 0 and 0.5 at about 1.4 pulses per second.
            float a = 0.25f + 0.25f * (float)System.Math.Sin(_time * 9.0);
            for (int i = 0; i < 6; i++)
                DrawRect(new Rect2(i, i, Size.X - 2 * i, Size.Y - 2 * i),
                    Palette.Alpha(Palette.Danger, a * (1f - i / 6f)), false, 1f);
        }
    }
}
