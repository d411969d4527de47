// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// what a container can take. Decorations return the slot inside them, so calls chain.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    private static Container Slot(IContainer container) => (Container)container;

    private static IContainer Wrap(IContainer container, Wrapper wrapper) => Slot(container).Set(wrapper).Inner;

    // Content ---------------------------------------------------------------

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Slot(container).Set(column.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Slot(container).Set(row.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Slot(container).Set(table.Table);
    }

    /// <summary>Hands the container to a method that fills it.</summary>
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var span = new Span(SpanKind.Text, text ?? string.Empty);
        Slot(container).Set(new TextElement()).Spans.Add(span);
        return new TextBlockDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Slot(container).Set(text.Text);
    }

    public static ImageDescriptor Image(this IContainer container, string filePath) =>
        new(Slot(container).Set(new ImageElement(() => XImage.FromFile(filePath))));

    public static ImageDescriptor Image(this IContainer container, byte[] imageData) =>
        new(Slot(container).Set(new ImageElement(() => XImage.FromStream(() => new MemoryStream(imageData)))));

    public static void Svg(this IContainer container, string svg) => Slot(container).Set(new SvgElement(svg));

    /// <summary>What follows in the column starts on a new page.</summary>
    public static void PageBreak(this IContainer container) => Slot(container).Set(new PageBreakElement());

    // Decorations -----------------------------------------------------------

    /// <summary>Kept on one page when it fits on one.</summary>
    public static IContainer ShowEntire(this IContainer container) => Wrap(container, new ShowEntireElement());

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new HeightElement(Units.ToPoints(value, unit)));

    /// <summary>
    /// Padding, PaddingBottom, PaddingLeft and PaddingVertical take points only here, as do the
    /// Border methods below. QuestPDF gives each of them an optional unit, as PaddingTop has here.
    /// </summary>
    public static IContainer Padding(this IContainer container, float value) =>
        Wrap(container, new PaddingElement(value, value, value, value));

    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Wrap(container, new PaddingElement(0, Units.ToPoints(value, unit), 0, 0));

    public static IContainer PaddingBottom(this IContainer container, float value) =>
        Wrap(container, new PaddingElement(0, 0, 0, value));

    public static IContainer PaddingLeft(this IContainer container, float value) =>
        Wrap(container, new PaddingElement(value, 0, 0, 0));

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Wrap(container, new PaddingElement(0, value, 0, value));

    public static IContainer Border(this IContainer container, float value) =>
        Wrap(container, new BorderElement(value, value, value, value));

    public static IContainer BorderTop(this IContainer container, float value) =>
        Wrap(container, new BorderElement(0, value, 0, 0));

    public static IContainer BorderBottom(this IContainer container, float value) =>
        Wrap(container, new BorderElement(0, 0, 0, value));

    /// <summary>The colour of the border just set on this chain.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (Slot(container).Owner is BorderElement border)
        {
            border.Color = color;
            return container;
        }
        return Wrap(container, new BorderElement(0, 0, 0, 0) { Color = color });
    }

    public static IContainer Background(this IContainer container, string color) =>
        Wrap(container, new BackgroundElement(color));

    public static IContainer AlignLeft(this IContainer container) => Wrap(container, new AlignElement(right: false));

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new AlignElement(right: true));
}
