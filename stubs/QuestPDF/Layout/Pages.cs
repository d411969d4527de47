// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// pagination and output. The content of each page set flows over as many pages as it needs;
// header and footer are laid out again on every page, once the page count is known, so
// page numbers and the total can be written; PdfSharpCore writes the file.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <summary>One <c>Page(...)</c> of the document: size, margin, style and the three slots.</summary>
internal sealed class PageSet
{
    public PageSize Size { get; set; } = PageSizes.A4;
    public float Margin { get; set; }
    public TextStyle Style { get; set; } = TextStyle.Default;
    public Container Header { get; } = new();
    public Container Content { get; } = new();
    public Container Footer { get; } = new();
}

internal static class Pages
{
    public static void Write(IReadOnlyList<PageSet> sets, Stream output)
    {
        using var document = new PdfDocument();
        var measuring = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var ctx = new LayoutContext(measuring);

        // 1. Flow the content of each page set into pages.
        var pages = new List<(PageSet Set, Element? Content, float HeaderHeight, float FooterHeight)>();
        foreach (var set in sets)
        {
            ctx.PageStyle = set.Style;
            var (width, height) = Area(set);
            var headerHeight = set.Header.Measure(ctx, width, height).Height;
            var footerHeight = set.Footer.Measure(ctx, width, height).Height;
            var room = Math.Max(1, height - headerHeight - footerHeight);

            Element? rest = set.Content;
            do
            {
                var (head, tail) = rest.Split(ctx, width, room, atTop: true);
                pages.Add((set, head, headerHeight, footerHeight));
                // Content that no empty page can hold is dropped here, where QuestPDF throws a
                // layout exception instead.
                rest = head is null && ReferenceEquals(tail, rest) ? null : tail;
            }
            while (rest is not null);
        }

        // 2. Draw every page, now that the total is known.
        ctx.TotalPages = pages.Count;
        for (var i = 0; i < pages.Count; i++)
        {
            var (set, content, headerHeight, footerHeight) = pages[i];
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(set.Size.Width);
            page.Height = XUnit.FromPoint(set.Size.Height);
            using var graphics = XGraphics.FromPdfPage(page);
            ctx.Graphics = graphics;
            ctx.PageStyle = set.Style;
            ctx.PageNumber = i + 1;

            var (width, height) = Area(set);
            var x = set.Margin;
            var top = set.Margin;
            set.Header.Draw(ctx, x, top, width, headerHeight);
            content?.Draw(ctx, x, top + headerHeight, width, height - headerHeight - footerHeight);
            set.Footer.Draw(ctx, x, top + height - footerHeight, width, footerHeight);
        }

        document.Save(output, closeStream: false);
    }

    private static (float Width, float Height) Area(PageSet set) =>
        (set.Size.Width - 2 * set.Margin, set.Size.Height - 2 * set.Margin);
}
