using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace FendeLix;

/// <summary>
/// The program's marks on a 12.6-unit box. Placeholder art: plain strokes standing in for
/// the icon set, which is not part of this tree.
/// </summary>
public static class Icons
{
    private static readonly Dictionary<string, string> Shapes = new()
    {
        ["x"] = "M2,2 L10.6,10.6 M10.6,2 L2,10.6",
        ["square"] = "M2.5,2.5 H10.1 V10.1 H2.5 Z",
        ["play"] = "M3,1.8 L10.8,6.3 L3,10.8 Z",
        ["pause"] = "M4,2 V10.6 M8.6,2 V10.6",
        ["chevron-down"] = "M2.5,4.5 L6.3,8.3 L10.1,4.5",
        ["rotate-ccw"] = "M2,2 V5.5 H5.5 M2.3,5.3 A4.5,4.5 0 1 1 3.2,9.5",
        ["copy"] = "M4,4 H11 V11 H4 Z M1.6,8.6 V1.6 H8.6",
        ["eraser"] = "M1.5,8.5 L7.5,2.5 L11,6 L5.5,11.5 H3.5 Z M4.5,5.5 L8,9",
        ["maximize-2"] = "M7.5,1.5 H11.1 V5.1 M5.1,11.1 H1.5 V7.5 M11.1,1.5 L7,5.6 M1.5,11.1 L5.6,7",
        ["file-text"] = "M2.5,1 H7.5 L10.1,3.6 V11.6 H2.5 Z M4.5,6 H8.1 M4.5,8.5 H8.1",
        ["settings"] = "M6.3,4.3 A2,2 0 1 1 6.29,4.3 M6.3,0.8 V2.4 M6.3,10.2 V11.8 M0.8,6.3 H2.4 M10.2,6.3 H11.8",
        ["sun"] = "M6.3,3.8 A2.5,2.5 0 1 1 6.29,3.8 M6.3,0.5 V2 M6.3,10.6 V12.1 M0.5,6.3 H2 M10.6,6.3 H12.1",
        ["package"] = "M1.5,3.5 L6.3,1.2 L11.1,3.5 V9.1 L6.3,11.4 L1.5,9.1 Z M1.5,3.5 L6.3,5.8 L11.1,3.5 M6.3,5.8 V11.4",
        ["gpu"] = "M1,3 H11.6 V9.6 H1 Z M3.5,5 H6 V7.6 H3.5 Z M2.5,9.6 V11.4 M10,9.6 V11.4",
        ["sm7b"] = "M4.3,1.3 H8.3 V7.3 H4.3 Z M2.3,5.8 A4,4 0 0 0 10.3,5.8 M6.3,9.8 V11.8",
        ["record"] = "M6.3,2.3 A4,4 0 1 1 6.29,2.3",
        ["film"] = "M1.5,1.5 H11.1 V11.1 H1.5 Z M4,1.5 V11.1 M8.6,1.5 V11.1",
        ["users"] = "M4.3,2 A2,2 0 1 1 4.29,2 M0.8,11 A3.5,3.5 0 0 1 7.8,11 M8.8,2.6 A1.7,1.7 0 1 1 8.79,2.6 M9.3,7.6 A3,3 0 0 1 11.8,10.6",
        ["folder"] = "M1,2.5 H5 L6.3,4 H11.6 V10.6 H1 Z",
        ["key"] = "M3.8,5.3 A2.5,2.5 0 1 1 3.79,5.3 M6.2,6.8 H11.6 V9 M9.6,6.8 V8.6",
    };

    /// <summary>The mark's path data, or null for a name the set does not hold.</summary>
    public static string? Glyph(string name) => Shapes.GetValueOrDefault(name);

    public static Path Sign(string name)
    {
        var sign = new Path { Tag = name, Width = 12.6, Height = 12.6 };
        sign.Classes.Add("icon");
        return sign;
    }

    /// <summary>A Path.icon takes its geometry from its Tag, whoever made it.</summary>
    public static void Watch() => Control.TagProperty.Changed.AddClassHandler<Path>((path, e) =>
    {
        if (e.NewValue is string name && Glyph(name) is { } glyph) path.Data = Geometry.Parse(glyph);
    });
}
