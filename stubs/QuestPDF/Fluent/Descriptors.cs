// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the descriptors handed to the callers' lambdas (column, row, table, text, image).
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new(0, []);

    public void Spacing(float value) => Column.Spacing = value;

    /// <summary>The next item, under the previous one.</summary>
    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    public void Spacing(float value) => Row.Spacing = value;

    /// <summary>An item sharing the width left by the constant items.</summary>
    public IContainer RelativeItem()
    {
        var item = new Container();
        // Always weight 1: this stub takes no size, unlike QuestPDF's RelativeItem, whose size
        // defaults to 1.
        Row.Items.Add((false, 1, item));
        return item;
    }

    /// <summary>An item of a fixed width.</summary>
    public IContainer ConstantItem(float size, Unit unit = Unit.Point)
    {
        var item = new Container();
        Row.Items.Add((true, Units.ToPoints(size, unit), item));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table));

    /// <summary>Header cells: repeated at the top of the table on every page.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    /// <summary>The next cell, filling the columns left to right.</summary>
    public IContainer Cell() => TableCellDescriptor.Add(Table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float size) => _table.Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;

    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell() => Add(_cells);

    internal static Container Add(List<Container> cells)
    {
        var cell = new Container();
        cells.Add(cell);
        return cell;
    }
}

/// <summary>A text of one span: its style, changed in place.</summary>
public sealed class TextBlockDescriptor
{
    private readonly Span _span;

    internal TextBlockDescriptor(Span span) => _span = span;

    public TextBlockDescriptor FontSize(float value) => With(_span.Style.WithSize(value));

    public TextBlockDescriptor FontColor(string color) => With(_span.Style.WithColor(color));

    public TextBlockDescriptor Bold() => With(_span.Style.WithBold());

    /// <summary>PdfSharpCore has one bold weight: semibold is drawn bold.</summary>
    public TextBlockDescriptor SemiBold() => With(_span.Style.WithBold());

    public TextBlockDescriptor Italic() => With(_span.Style.WithItalic());

    private TextBlockDescriptor With(TextStyle style)
    {
        _span.Style = style;
        return this;
    }
}

/// <summary>A text made of spans, page numbers among them.</summary>
public sealed class TextDescriptor
{
    internal TextElement Text { get; } = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Text.Style = handler(TextStyle.Default);

    /// <summary>
    /// Returns nothing, so a span can't be styled on its own, unlike QuestPDF, which returns a span
    /// descriptor.
    /// </summary>
    public void Span(string text) => Text.Spans.Add(new Span(SpanKind.Text, text));

    public void CurrentPageNumber() => Text.Spans.Add(new Span(SpanKind.PageNumber, string.Empty));

    public void TotalPages() => Text.Spans.Add(new Span(SpanKind.TotalPages, string.Empty));
}

public sealed class ImageDescriptor
{
    private readonly ImageElement _image;

    internal ImageDescriptor(ImageElement image) => _image = image;

    /// <summary>As wide as the space, height by the image's proportions (the default).</summary>
    public void FitWidth() => _image.FitWidth = true;

    /// <summary>As tall as the space, width by the image's proportions.</summary>
    public void FitHeight() => _image.FitWidth = false;
}
