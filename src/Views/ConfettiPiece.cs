using Microsoft.Maui.Controls;

namespace HydroPal.Views
{
    public enum ConfettiShape
    {
        Rectangle,
        Circle
    }

    /// <summary>
    /// One falling piece of confetti: position, size and motion per animation frame, and its look.
    /// </summary>
    public class ConfettiPiece
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Size { get; set; }
        public float Speed { get; set; }
        public float HorizontalSpeed { get; set; }
        public float Rotation { get; set; }
        public float RotationSpeed { get; set; }
        public Color Color { get; set; }
        public ConfettiShape Shape { get; set; }
    }
}
