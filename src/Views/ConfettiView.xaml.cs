using Microsoft.Maui.Controls;

namespace HydroPal.Views
{
    public enum ConfettiShape
    {
        Rectangle,
        Circle
    }
}
