using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DaldeRo.App.Marke;

/// <summary>
/// Die grüne Leuchtstiftmarkierung hinter dem Eigennamen „Eifach Gäbig" —
/// eine gezeichnete Geste statt eines Rechtecks. Die Farbe ist über <see cref="Farbe"/>
/// einstellbar; ohne Angabe gilt `#7FDCA0`.
/// </summary>
public sealed class LeuchtstiftStrich : Control
{
    /// <summary>Die Farbe des Strichs. Standard ist die dunkle Leuchtfarbe.</summary>
    public static readonly StyledProperty<IBrush> FarbeProperty =
        AvaloniaProperty.Register<LeuchtstiftStrich, IBrush>(
            nameof(Farbe),
            new SolidColorBrush(Color.Parse("#7FDCA0")));

    public IBrush Farbe
    {
        get => GetValue(FarbeProperty);
        set => SetValue(FarbeProperty, value);
    }

    static LeuchtstiftStrich()
    {
        // Without this, setting a new Farbe would not redraw the stroke until something else
        // invalidates the control.
        AffectsRender<LeuchtstiftStrich>(FarbeProperty);
    }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        // Leicht gedreht und unten um drei Pixel nach links versetzt: wirkt von Hand
        // gezogen, nicht gestempelt.
        var geometrie = new StreamGeometry();
        using (var pfad = geometrie.Open())
        {
            // In local coordinates from Bounds' size: at 100×20 the corners are (0,4), (100,0.8),
            // (97,16.8) and (-3,20), so the lower edge reaches 3 px left of the control's origin.
            pfad.BeginFigure(new Point(0, b.Height * 0.20), isFilled: true);
            pfad.LineTo(new Point(b.Width, b.Height * 0.04));
            pfad.LineTo(new Point(b.Width - 3, b.Height * 0.84));
            pfad.LineTo(new Point(-3, b.Height));
            pfad.EndFigure(isClosed: true);
        }
        ctx.DrawGeometry(Farbe, null /* kein Umriss: nur die Fläche. */, geometrie);
    }
}
