// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the page sizes they choose from.
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    internal float Width { get; }
    internal float Height { get; }
}

/// <summary>The page sizes the reports use.</summary>
public static class PageSizes
{
    /// <summary>A4: 210 x 297 mm.</summary>
    public static PageSize A4 { get; } = new(595.28f, 841.89f);

    /// <summary>Letter: 8.5 x 11 in.</summary>
    public static PageSize Letter { get; } = new(612f, 792f);
}
