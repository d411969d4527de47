// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the core of the small flow layout. Every element measures itself, splits at a page end
// and draws itself through PdfSharpCore.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal readonly record struct Size(float Width, float Height);

/// <summary>What elements need while measuring and drawing.</summary>
internal sealed class LayoutContext
{
    private readonly Dictionary<(string, float, bool, bool), XFont> _fonts = [];
    private readonly Dictionary<string, XBrush> _brushes = [];

    public LayoutContext(XGraphics graphics) => Graphics = graphics;

    public XGraphics Graphics { get; set; }
    public TextStyle PageStyle { get; set; } = TextStyle.Default;
    public int PageNumber { get; set; } = 1;
    public int TotalPages { get; set; } = 1;

    public XFont Font(TextStyle style)
    {
        // An unset family falls back to Arial, where QuestPDF's default family is Lato; size 12
        // and black match it.
        var key = (style.Family ?? "Arial", style.Size ?? 12f, style.IsBold ?? false, style.IsItalic ?? false);
        if (!_fonts.TryGetValue(key, out var font))
        {
            var estilo = (key.Item3 ? XFontStyle.Bold : XFontStyle.Regular) | (key.Item4 ? XFontStyle.Italic : XFontStyle.Regular);
            font = new XFont(key.Item1, key.Item2, estilo);
            _fonts[key] = font;
        }
        return font;
    }

    public XBrush Brush(string? color)
    {
        color ??= "#000000";
        if (!_brushes.TryGetValue(color, out var brush))
        {
            brush = new XSolidBrush(Colors.Parse(color));
            _brushes[color] = brush;
        }
        return brush;
    }
}

internal static class Units
{
    public static float ToPoints(float value, Unit unit) => unit == Unit.Centimetre ? value * 72f / 2.54f : value;
}

/// <summary>"#RRGGBB" or "#AARRGGBB", as the callers write colours.</summary>
internal static class Colors
{
    public static XColor Parse(string color)
    {
        var hex = color.TrimStart('#');
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        }
        var value = Convert.ToUInt32(hex, 16);
        return hex.Length == 8
            ? XColor.FromArgb((int)(value >> 24), (int)((value >> 16) & 0xFF), (int)((value >> 8) & 0xFF), (int)(value & 0xFF))
            : XColor.FromArgb(255, (int)((value >> 16) & 0xFF), (int)((value >> 8) & 0xFF), (int)(value & 0xFF));
    }
}

internal abstract class Element
{
    /// <summary>
    /// Slack in Split's fit test. An element too tall for an empty page is placed whole at its top
    /// here; QuestPDF stops with a layout exception instead.
    /// </summary>
    protected const float Epsilon = 0.01f;

    /// <summary>Natural size for a given width (and the height there is, for what fills it).</summary>
    public abstract Size Measure(LayoutContext ctx, float width, float height);

    /// <summary>
    /// What fits in <paramref name="height"/> (Head) and what goes on the next page (Tail).
    /// Head null: nothing fits here. Tail null: all of it fits. At the top of a page an
    /// element that can't be split is placed anyway, so the layout always moves on.
    /// </summary>
    public virtual (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop) =>
        Measure(ctx, width, height).Height <= height + Epsilon || atTop ? (this, null) : (null, this);

    public abstract void Draw(LayoutContext ctx, float x, float y, float width, float height);
}

/// <summary>A slot for one child: what <see cref="IContainer"/> is under the hood.</summary>
internal sealed class Container : Element, IContainer
{
    private Element? _child;

    public Container(Element? owner = null, Element? child = null)
    {
        Owner = owner;
        _child = child;
    }

    /// <summary>The wrapper whose slot this is (so BorderColor finds its border).</summary>
    public Element? Owner { get; }

    public Element? Child => _child;

    public T Set<T>(T child) where T : Element
    {
        if (_child is not null)
        {
            throw new InvalidOperationException("This container already has content; a container takes only one child.");
        }
        _child = child;
        return child;
    }

    public override Size Measure(LayoutContext ctx, float width, float height) =>
        _child?.Measure(ctx, width, height) ?? new Size(0, 0);

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop) =>
        _child is null ? (this, null) : _child.Split(ctx, width, height, atTop);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        _child?.Draw(ctx, x, y, width, height);
}

/// <summary>Forces the rest of the column onto a new page (ignored at a page's top).</summary>
internal sealed class PageBreakElement : Element
{
    public override Size Measure(LayoutContext ctx, float width, float height) => new(0, 0);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
    }

    public static bool Is(Element element) => element switch
    {
        PageBreakElement => true,
        Container { Child: { } child } => Is(child),
        _ => false,
    };
}
