using Avalonia;
using Avalonia.Controls;

namespace FendeLix.Views;

/// <summary>A horizontal row that drops, from the end, whatever does not fit its width.</summary>
public sealed class FitRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FitRow, double>(nameof(Spacing));

    static FitRow() => AffectsMeasure<FitRow>(SpacingProperty);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size available)
    {
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            double next = width + (width > 0 ? Spacing : 0) + child.DesiredSize.Width;
            if (next > available.Width) break;
            width = next;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        bool full = false;
        foreach (var child in Children)
        {
            double end = x + child.DesiredSize.Width;
            full |= end > final.Width;
            // What does not fit is laid out at no size, so it neither draws nor takes clicks.
            child.Arrange(full ? default : new Rect(x, (final.Height - child.DesiredSize.Height) / 2, child.DesiredSize.Width, child.DesiredSize.Height));
            if (!full) x = end + Spacing;
        }
        return final;
    }
}
