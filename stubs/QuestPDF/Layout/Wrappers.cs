// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the decorations a container chain puts around its content (padding, border, background,
// fixed height, alignment, keep-together).
using PdfSharpCore.Drawing;

namespace QuestPDF.Layout;

/// <summary>An element around one child slot; split pieces keep the same decoration.</summary>
internal abstract class Wrapper : Element
{
    /// <summary>
    /// Each split piece gets its own Container around the piece, so the original wrapper's child
    /// slot is never re-parented.
    /// </summary>
    protected Wrapper() => Inner = new Container(this);

    public Container Inner { get; private set; }

    /// <summary>A copy of this decoration around <paramref name="child"/>.</summary>
    protected Wrapper Around(Element child)
    {
        var copy = (Wrapper)MemberwiseClone();
        copy.Inner = new Container(copy, child);
        return copy;
    }

    /// <summary>The child's area inside this element's area.</summary>
    protected virtual (float X, float Y, float Width, float Height) Inside(float x, float y, float width, float height) =>
        (x, y, width, height);

    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        var inside = Inside(0, 0, width, height);
        var child = Inner.Measure(ctx, Math.Max(0, inside.Width), Math.Max(0, inside.Height));
        return new Size(child.Width + width - inside.Width, child.Height + height - inside.Height);
    }

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop)
    {
        var inside = Inside(0, 0, width, height);
        var (head, tail) = Inner.Split(ctx, Math.Max(0, inside.Width), Math.Max(0, inside.Height), atTop);
        return (head is null ? null : ReferenceEquals(head, Inner) ? this : Around(head),
                tail is null ? null : ReferenceEquals(tail, Inner) ? this : Around(tail));
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var inside = Inside(x, y, width, height);
        Inner.Draw(ctx, inside.X, inside.Y, Math.Max(0, inside.Width), Math.Max(0, inside.Height));
    }
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    protected override (float X, float Y, float Width, float Height) Inside(float x, float y, float width, float height) =>
        (x + left, y + top, width - left - right, height - top - bottom);
}

/// <summary>Lines on the chosen sides, drawn on the edge of the area (they take no room).</summary>
internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
{
    public string Color { get; set; } = "#000000";

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        var color = Layout.Colors.Parse(Color);
        if (top > 0) ctx.Graphics.DrawLine(new XPen(color, top), x, y + top / 2, x + width, y + top / 2);
        if (bottom > 0) ctx.Graphics.DrawLine(new XPen(color, bottom), x, y + height - bottom / 2, x + width, y + height - bottom / 2);
        if (left > 0) ctx.Graphics.DrawLine(new XPen(color, left), x + left / 2, y, x + left / 2, y + height);
        if (right > 0) ctx.Graphics.DrawLine(new XPen(color, right), x + width - right / 2, y, x + width - right / 2, y + height);
    }
}

internal sealed class BackgroundElement(string color) : Wrapper
{
    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        ctx.Graphics.DrawRectangle(ctx.Brush(color), x, y, width, height);
        base.Draw(ctx, x, y, width, height);
    }
}

/// <summary>A fixed height; the content is laid out within it and never split.</summary>
internal sealed class HeightElement(float value) : Wrapper
{
    public override Size Measure(LayoutContext ctx, float width, float height) =>
        new(Inner.Measure(ctx, width, value).Width, value);

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop) =>
        value <= height + Epsilon || atTop ? (this, null) : (null, this);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        Inner.Draw(ctx, x, y, width, value);
}

/// <summary>The content at its natural width, at the left or the right of the area.</summary>
internal sealed class AlignElement(bool right) : Wrapper
{
    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var natural = Math.Min(width, Inner.Measure(ctx, width, height).Width);
        Inner.Draw(ctx, right ? x + width - natural : x, y, natural, height);
    }
}

/// <summary>Kept on one page: moved whole to the next page unless it can't fit on any page.</summary>
internal sealed class ShowEntireElement : Wrapper
{
    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop)
    {
        if (Inner.Measure(ctx, width, height).Height <= height + Epsilon)
        {
            return (this, null);
        }
        return atTop ? base.Split(ctx, width, height, atTop) : (null, this);
    }
}
