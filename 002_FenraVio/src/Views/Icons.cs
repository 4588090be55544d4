// TEMP PLACEHOLDER (H-app)
using Avalonia.Controls;
using Avalonia.Media;
using Shapes = Avalonia.Controls.Shapes;

namespace FenraVio.Views;

public static class Icons
{
    public static Shapes.Path Sign(string name) => new() { Classes = { "icon" }, Tag = name };
}

public static class Buttons
{
    public static Control Named(string icon, IBrush tone, double size, string said, Action pressed) => Icons.Sign(icon);
}

public static class Tinting
{
    public static void Size(Control face, double size, double stroke) { }
}

public static class PixelGrid
{
    public static void Field(TextBox box) { }
}
