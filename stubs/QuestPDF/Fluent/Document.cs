// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the document, its pages and how a page is described.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>A composed document, written as PDF by <see cref="GeneratePdf(string)"/>.</summary>
public sealed class Document
{
    private readonly DocumentContainer _container = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var document = new Document();
        handler(document._container);
        return document;
    }

    /// <summary>Lays the pages out and writes the PDF file.</summary>
    public void GeneratePdf(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        using var file = File.Create(filePath);
        Pages.Write(_container.PageSets, file);
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageSet> PageSets { get; } = [];
}

public static class DocumentContainerExtensions
{
    /// <summary>A page set: its content flows over as many pages as it takes.</summary>
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var set = new PageSet();
        handler(new PageDescriptor(set));
        ((DocumentContainer)document).PageSets.Add(set);
    }
}

public sealed class PageDescriptor
{
    private readonly PageSet _set;

    internal PageDescriptor(PageSet set) => _set = set;

    public void Size(PageSize pageSize) => _set.Size = pageSize;

    public void Margin(float value, Unit unit = Unit.Point) => _set.Margin = Units.ToPoints(value, unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _set.Style = handler(TextStyle.Default);

    /// <summary>Repeated at the top of every page.</summary>
    public IContainer Header() => _set.Header;

    public IContainer Content() => _set.Content;

    /// <summary>Repeated at the bottom of every page.</summary>
    public IContainer Footer() => _set.Footer;
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string value) => style.WithFamily(value);

    public static TextStyle FontSize(this TextStyle style, float value) => style.WithSize(value);

    public static TextStyle FontColor(this TextStyle style, string color) => style.WithColor(color);
}
