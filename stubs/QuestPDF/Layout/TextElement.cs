// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// text made of spans (plain text, current page number, total pages), each with its own
// style, measured with XGraphics.MeasureString, wrapped at word boundaries and split
// between pages at line boundaries.
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal enum SpanKind
{
    Text,
    PageNumber,
    TotalPages,
}

internal sealed class Span(SpanKind kind, string text)
{
    public SpanKind Kind { get; } = kind;
    public string Text { get; } = text;
    public TextStyle Style { get; set; } = TextStyle.Default;
}

internal sealed partial class TextElement : Element
{
    private sealed record Piece(string Text, XFont Font, XBrush Brush, float Width);

    private sealed record Line(List<Piece> Pieces, float Width, float Height);

    private readonly List<Line>? _fixedLines;
    private (float Width, List<Line> Lines)? _cache;

    public TextElement()
    {
    }

    private TextElement(List<Line> lines) => _fixedLines = lines;

    public List<Span> Spans { get; } = [];

    /// <summary>The default style the text itself sets, over the page's.</summary>
    public TextStyle Style { get; set; } = TextStyle.Default;

    [GeneratedRegex(@"\n|[^\s]+\s*|\s+")]
    private static partial Regex Tokens();

    private List<Line> Lines(LayoutContext ctx, float width)
    {
        if (_fixedLines is not null)
        {
            return _fixedLines;
        }
        var dynamic = Spans.Any(s => s.Kind != SpanKind.Text);
        if (!dynamic && _cache is { } cache && Math.Abs(cache.Width - width) < Epsilon)
        {
            return cache.Lines;
        }

        var lines = new List<Line>();
        var pieces = new List<Piece>();
        float lineWidth = 0, lineHeight = 0;
        var baseStyle = Style.Over(ctx.PageStyle);

        void EndLine()
        {
            if (pieces.Count > 0)
            {
                var last = pieces[^1];
                var trimmed = last.Text.TrimEnd();
                var trimmedWidth = Measure(ctx, trimmed, last.Font);
                lineWidth -= last.Width - trimmedWidth;
                pieces[^1] = last with { Text = trimmed, Width = trimmedWidth };
            }
            lines.Add(new Line(pieces, lineWidth, lineHeight));
            pieces = [];
            lineWidth = 0;
            lineHeight = 0;
        }

        XFont? lastFont = null;
        foreach (var span in Spans)
        {
            var style = span.Style.Over(baseStyle);
            var font = ctx.Font(style);
            var brush = ctx.Brush(style.Color);
            lastFont = font;
            var text = span.Kind switch
            {
                SpanKind.PageNumber => ctx.PageNumber.ToString(CultureInfo.InvariantCulture),
                SpanKind.TotalPages => ctx.TotalPages.ToString(CultureInfo.InvariantCulture),
                _ => span.Text.Replace("\r\n", "\n", StringComparison.Ordinal),
            };

            foreach (Match token in Tokens().Matches(text))
            {
                if (token.Value == "\n")
                {
                    lineHeight = Math.Max(lineHeight, (float)font.GetHeight());
                    EndLine();
                    continue;
                }

                var word = token.Value.TrimEnd();
                var wordWidth = Measure(ctx, word, font);
                if (pieces.Count > 0 && lineWidth + wordWidth > width + Epsilon)
                {
                    EndLine();
                }
                if (pieces.Count == 0 && word.Length == 0)
                {
                    continue; // spaces at the start of a wrapped line
                }

                var rest = token.Value;
                // A word wider than the line is cut where it reaches the edge.
                while (Measure(ctx, rest.TrimEnd(), font) > width - lineWidth + Epsilon && rest.TrimEnd().Length > 1)
                {
                    var cut = 1;
                    while (cut < rest.Length && Measure(ctx, rest[..(cut + 1)], font) <= width - lineWidth + Epsilon)
                    {
                        cut++;
                    }
                    Add(rest[..cut]);
                    EndLine();
                    rest = rest[cut..];
                }
                Add(rest);

                void Add(string part)
                {
                    var partWidth = Measure(ctx, part, font);
                    pieces.Add(new Piece(part, font, brush, partWidth));
                    lineWidth += partWidth;
                    lineHeight = Math.Max(lineHeight, (float)font.GetHeight());
                }
            }
        }

        if (pieces.Count > 0 || lines.Count == 0)
        {
            lineHeight = Math.Max(lineHeight, (float)(lastFont ?? ctx.Font(baseStyle)).GetHeight());
            EndLine();
        }

        if (!dynamic)
        {
            _cache = (width, lines);
        }
        return lines;
    }

    private static float Measure(LayoutContext ctx, string text, XFont font) =>
        text.Length == 0 ? 0 : (float)ctx.Graphics.MeasureString(text, font).Width;

    public override Size Measure(LayoutContext ctx, float width, float height)
    {
        var lines = Lines(ctx, width);
        return new Size(lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    public override (Element? Head, Element? Tail) Split(LayoutContext ctx, float width, float height, bool atTop)
    {
        var lines = Lines(ctx, width);
        float used = 0;
        var fitting = 0;
        while (fitting < lines.Count && used + lines[fitting].Height <= height + Epsilon)
        {
            used += lines[fitting++].Height;
        }

        if (fitting == lines.Count)
        {
            return (this, null);
        }
        if (fitting == 0 && !atTop)
        {
            return (null, this);
        }
        fitting = Math.Max(1, fitting);
        return (new TextElement(lines[..fitting]), new TextElement(lines[fitting..]));
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        foreach (var line in Lines(ctx, width))
        {
            var pieceX = x;
            foreach (var piece in line.Pieces)
            {
                if (piece.Text.Length > 0)
                {
                    // Each piece is placed by its top edge, so spans of different font sizes on
                    // one line share a top rather than a baseline in this stub, unlike QuestPDF,
                    // which sets a line's runs on one baseline.
                    ctx.Graphics.DrawString(piece.Text, piece.Font, piece.Brush, pieceX, y, XStringFormats.TopLeft);
                }
                pieceX += piece.Width;
            }
            y += line.Height;
        }
    }
}
