// Stand-in for the Swiss QR bill library (SwissQRBill), written for this project from its callers
// and the Swiss QR-bill standard (SIX Implementation Guidelines). Only what the project calls.
using SkiaSharp;

namespace Codecrete.SwissQRBill.Generator.Canvas;

/// <summary>
/// A drawing surface. Units are millimetres, font sizes points, y measured from the bottom edge
/// of the page; the y of PutText is the text's baseline.
/// </summary>
public interface ICanvas
{
    void PutText(string text, double x, double y, int fontSize, bool isBold);
    double TextWidth(string text, int fontSize, bool isBold);
    double LineHeight(int fontSize);
    void FillRectangle(double x, double y, double width, double height, bool white = false);
    void Line(double x1, double y1, double x2, double y2, double lineWidth, bool dashed = false);
}

/// <summary>The common SkiaSharp drawing of PDFCanvas and PNGCanvas.</summary>
public abstract class SkiaCanvas : ICanvas, IDisposable
{
    private const double PunktInMm = 25.4 / 72;
    private readonly double _hoehe;
    private readonly SKTypeface _normal;
    private readonly SKTypeface _fett;
    protected SKCanvas Leinwand = null!;

    protected SkiaCanvas(double height, string fontFamily)
    {
        _hoehe = height;
        _normal = SKTypeface.FromFamilyName(fontFamily, SKFontStyle.Normal);
        _fett = SKTypeface.FromFamilyName(fontFamily, SKFontStyle.Bold);
    }

    /// <summary>Sets up the Skia canvas so that one unit is one millimetre.</summary>
    protected void Beginne(SKCanvas leinwand, double pixelProMm)
    {
        Leinwand = leinwand;
        Leinwand.Scale((float)pixelProMm);
    }

    private SKPaint Schrift(int fontSize, bool isBold) => new()
    {
        Typeface = isBold ? _fett : _normal,
        TextSize = (float)(fontSize * PunktInMm),
        Color = SKColors.Black,
        IsAntialias = true,
        SubpixelText = true,
        HintingLevel = SKPaintHinting.NoHinting,
    };

    public void PutText(string text, double x, double y, int fontSize, bool isBold)
    {
        using var paint = Schrift(fontSize, isBold);
        Leinwand.DrawText(text, (float)x, (float)(_hoehe - y), paint);
    }

    public double TextWidth(string text, int fontSize, bool isBold)
    {
        using var paint = Schrift(fontSize, isBold);
        return paint.MeasureText(text);
    }

    public double LineHeight(int fontSize)
    {
        using var paint = Schrift(fontSize, false);
        return paint.FontSpacing;
    }

    public void FillRectangle(double x, double y, double width, double height, bool white = false)
    {
        using var paint = new SKPaint { Color = white ? SKColors.White : SKColors.Black, Style = SKPaintStyle.Fill };
        Leinwand.DrawRect(SKRect.Create((float)x, (float)(_hoehe - y - height), (float)width, (float)height), paint);
    }

    public void Line(double x1, double y1, double x2, double y2, double lineWidth, bool dashed = false)
    {
        using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = (float)lineWidth, IsAntialias = true };
        if (dashed) paint.PathEffect = SKPathEffect.CreateDash([1.5f, 1.5f], 0);
        Leinwand.DrawLine((float)x1, (float)(_hoehe - y1), (float)x2, (float)(_hoehe - y2), paint);
    }

    public virtual void Dispose()
    {
        _normal.Dispose();
        _fett.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>One PDF page of the given size in millimetres.</summary>
public sealed class PDFCanvas : SkiaCanvas
{
    private readonly MemoryStream _strom = new();
    private readonly SKDocument _dokument;

    public PDFCanvas(double width, double height, string fontFamily) : base(height, fontFamily)
    {
        _dokument = SKDocument.CreatePdf(_strom);
        Beginne(_dokument.BeginPage((float)(width * 72 / 25.4), (float)(height * 72 / 25.4)), 72 / 25.4);
    }

    public byte[] ToByteArray()
    {
        _dokument.EndPage();
        _dokument.Close();
        return _strom.ToArray();
    }

    public override void Dispose()
    {
        _dokument.Dispose();
        _strom.Dispose();
        base.Dispose();
    }
}

/// <summary>A PNG image of the given size in millimetres at the given resolution (dpi), on white.</summary>
public sealed class PNGCanvas : SkiaCanvas
{
    private readonly SKSurface _flaeche;

    public PNGCanvas(double width, double height, int resolution, string fontFamily) : base(height, fontFamily)
    {
        var proMm = resolution / 25.4;
        _flaeche = SKSurface.Create(new SKImageInfo((int)Math.Round(width * proMm), (int)Math.Round(height * proMm)));
        _flaeche.Canvas.Clear(SKColors.White);
        Beginne(_flaeche.Canvas, proMm);
    }

    public byte[] ToByteArray()
    {
        using var bild = _flaeche.Snapshot();
        using var daten = bild.Encode(SKEncodedImageFormat.Png, 100);
        return daten.ToArray();
    }

    public override void Dispose()
    {
        _flaeche.Dispose();
        base.Dispose();
    }
}
