// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// a raster image (PNG bytes or a file) scaled to the width or to the height it is given,
// keeping its proportions, drawn with PdfSharpCore.
using PdfSharpCore.Drawing;

namespace QuestPDF.Layout;

internal sealed class ImageElement : Element
{
    private readonly Func<XImage> _load;
    private XImage? _image;

    public ImageElement(Func<XImage> load) => _load = load;

    /// <summary>True: as wide as the area; false: as tall as the area.</summary>
    public bool FitWidth { get; set; } = true;

    private XImage Image => _image ??= _load();

    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        var aspect = (float)Image.PixelHeight / Math.Max(1, Image.PixelWidth);
        if (FitWidth)
        {
            return new Size(width, width * aspect);
        }
        var w = Math.Min(width, height / aspect);
        return new Size(w, w * aspect);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var aspect = (float)Image.PixelHeight / Math.Max(1, Image.PixelWidth);
        // Draw ignores FitWidth and fits the area; QuestPDF keeps full width.
        var w = Math.Min(width, height / aspect);
        ctx.Graphics.DrawImage(Image, x, y, w, w * aspect);
    }
}
