using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.LogicalTree;
using Avalonia.Media;
using FenraVio.Core;
using Shapes = Avalonia.Controls.Shapes;

namespace FenraVio.Views;

public static class Icons
{
    /// <summary>The icon art is missing: every name draws this one rounded square. The App's
    /// "icon" style gives it to the nameless paths too.</summary>
    public static readonly Geometry Blank = Geometry.Parse("M 3,1 H 11 A 2,2 0 0 1 13,3 V 11 A 2,2 0 0 1 11,13 H 3 A 2,2 0 0 1 1,11 V 3 A 2,2 0 0 1 3,1 Z");

    /// <summary>An icon by name; the name stays in Tag for when the art comes.</summary>
    public static Shapes.Path Sign(string name) => new() { Classes = { "icon" }, Tag = name, Data = Blank };
}

public static class Buttons
{
    /// <summary>The icon face of a tool button, stroked in its tone. The caller puts it in a
    /// Button with the tooltip `said`; once it sits there, that button's click runs `pressed`.</summary>
    public static Control Named(string icon, IBrush tone, double size, string said, Action pressed)
    {
        var face = Icons.Sign(icon);
        face.Stroke = tone;
        Tinting.Size(face, size, 1.5);
        var wired = false;
        face.AttachedToLogicalTree += (_, _) =>
        {
            // Attached again after a move, the face keeps the one click it was given.
            if (wired || face.Parent is not Button button) return;
            wired = true;
            button.Click += (_, _) => pressed();
        };
        return face;
    }
}

public static class Tinting
{
    /// <summary>The icon's size and the weight of its stroke.</summary>
    public static void Size(Control face, double size, double stroke)
    {
        face.Width = face.Height = size;
        if (face is Shape shape) shape.StrokeThickness = stroke;
    }
}

public static class PixelGrid
{
    /// <summary>A text box in the grid's font, laid on whole pixels.</summary>
    public static void Field(TextBox box)
    {
        box.UseLayoutRounding = true;
        box.Ink(TextBox.FontFamilyProperty, "FontGrid");
    }
}
