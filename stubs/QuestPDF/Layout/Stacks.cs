// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// column (items one under another, split between pages), row (constant and relative
// widths side by side) and table (relative columns, header repeated on every page).
namespace QuestPDF.Layout;

internal sealed class ColumnElement(float spacing, List<Element> items) : Element
{
    public float Spacing { get; set; } = spacing;
    public List<Element> Items { get; } = items;

    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        float total = 0, widest = 0;
        var count = 0;
        foreach (var item in Items.Where(i => !PageBreakElement.Is(i)))
        {
            var size = item.Measure(ctx, width, Math.Max(0, height - total));
            total += size.Height + (count++ > 0 ? Spacing : 0);
            widest = Math.Max(widest, size.Width);
        }
        return new Size(widest, total);
    }

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop)
    {
        var placed = new List<Element>();
        float used = 0;

        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (PageBreakElement.Is(item))
            {
                if (placed.Count == 0 && atTop)
                {
                    continue;
                }
                return (Column(placed), i + 1 < Items.Count ? new ColumnElement(Spacing, Items[(i + 1)..]) : null);
            }

            var gap = placed.Count > 0 ? Spacing : 0;
            var room = Math.Max(0, height - used - gap);
            var (head, tail) = item.Split(ctx, width, room, atTop && placed.Count == 0);
            if (head is not null)
            {
                placed.Add(head);
                used += gap + Math.Min(room, head.Measure(ctx, width, room).Height);
            }
            if (tail is not null)
            {
                return (Column(placed), new ColumnElement(Spacing, [tail, .. Items[(i + 1)..]]));
            }
        }
        return (this, null);
    }

    private ColumnElement? Column(List<Element> placed) => placed.Count > 0 ? new ColumnElement(Spacing, placed) : null;

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        float used = 0;
        var count = 0;
        foreach (var item in Items.Where(i => !PageBreakElement.Is(i)))
        {
            if (count++ > 0)
            {
                used += Spacing;
            }
            var room = Math.Max(0, height - used);
            var h = Math.Min(room, item.Measure(ctx, width, room).Height);
            item.Draw(ctx, x, y + used, width, h);
            used += h;
        }
    }
}

/// <summary>Items side by side; each is drawn at the full height of the row.</summary>
internal sealed class RowElement : Element
{
    public float Spacing { get; set; }
    public List<(bool Constant, float Size, Container Slot)> Items { get; } = [];

    private float[] Widths(float width)
    {
        var gaps = Spacing * Math.Max(0, Items.Count - 1);
        var fixedWidth = Items.Where(i => i.Constant).Sum(i => i.Size);
        var weights = Items.Where(i => !i.Constant).Sum(i => i.Size);
        var free = Math.Max(0, width - gaps - fixedWidth);
        return [.. Items.Select(i => i.Constant ? i.Size : weights > 0 ? free * i.Size / weights : 0)];
    }

    /// <summary>
    /// RowElement keeps the base Split, so a row is never split. A row too tall for the space moves
    /// whole to the next page, or is placed whole at a page's top. QuestPDF can carry a row's items
    /// over pages.
    /// </summary>
    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        var widths = Widths(width);
        float tallest = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            tallest = Math.Max(tallest, Items[i].Slot.Measure(ctx, widths[i], height).Height);
        }
        return new Size(width, tallest);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        var rowHeight = Math.Min(height, Measure(ctx, width, height).Height);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(ctx, x, y, widths[i], rowHeight);
            x += widths[i] + Spacing;
        }
    }
}

/// <summary>Cells fill the columns left to right; a page ends between rows; the header repeats.</summary>
internal sealed class TableElement : Element
{
    public List<float> Columns { get; init; } = [];
    public List<Container> HeaderCells { get; init; } = [];
    public List<Container> Cells { get; init; } = [];

    private float[] Widths(float width)
    {
        var total = Columns.Sum();
        return [.. Columns.Select(c => total > 0 ? width * c / total : 0)];
    }

    /// <summary>
    /// Cells are chunked by the column count, with no column or row spans, unlike QuestPDF's
    /// ColumnSpan and RowSpan.
    /// </summary>
    private List<List<Container>> Rows(List<Container> cells) => Columns.Count == 0
        ? []
        : [.. cells.Chunk(Columns.Count).Select(r => r.ToList())];

    /// <summary>
    /// Rows are measured with unbounded height and are never split. A page ends only between rows,
    /// and QuestPDF can carry a cell's content onto the next page.
    /// </summary>
    private float RowHeight(LayoutContext ctx, List<Container> row, float[] widths)
    {
        float tallest = 0;
        for (var i = 0; i < row.Count; i++)
        {
            tallest = Math.Max(tallest, row[i].Measure(ctx, widths[i], 1e6f).Height);
        }
        return tallest;
    }

    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        var widths = Widths(width);
        var total = Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(ctx, r, widths));
        return new Size(width, total);
    }

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop)
    {
        var widths = Widths(width);
        var used = Rows(HeaderCells).Sum(r => RowHeight(ctx, r, widths));
        var rows = Rows(Cells);
        var fitting = 0;
        foreach (var row in rows)
        {
            used += RowHeight(ctx, row, widths);
            if (used > height + Epsilon)
            {
                break;
            }
            fitting++;
        }

        if (fitting == rows.Count)
        {
            return (this, null);
        }
        if (fitting == 0 && !atTop)
        {
            return (null, this);
        }
        fitting = Math.Max(1, fitting);
        return (Part(rows.Take(fitting)), Part(rows.Skip(fitting)));
    }

    private TableElement Part(IEnumerable<List<Container>> rows) => new()
    {
        Columns = Columns,
        HeaderCells = HeaderCells,
        Cells = [.. rows.SelectMany(r => r)],
    };

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(width);
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var rowHeight = RowHeight(ctx, row, widths);
            var cellX = x;
            for (var i = 0; i < row.Count; i++)
            {
                row[i].Draw(ctx, cellX, y, widths[i], rowHeight);
                cellX += widths[i];
            }
            y += rowHeight;
        }
    }
}
