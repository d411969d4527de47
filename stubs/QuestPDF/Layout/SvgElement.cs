// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// an SVG picture drawn as vectors with PdfSharpCore, scaled to the width it is given (and
// shrunk to the page if taller). Only the SVG the project writes is understood: rect,
// line, polyline, polygon, circle, path (M/L/H/V/Z), text and g, with fill, stroke,
// stroke-width, stroke-dasharray, marker-end (an arrow head), font-size, font-weight and
// text-anchor; defs are not drawn.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed partial class SvgElement : Element
{
    /// <summary>
    /// Only these attributes are read and passed down to children; a style="..." attribute is
    /// ignored in this stub, unlike SVG, where its declarations style the element too.
    /// </summary>
    private static readonly string[] Inherited =
        ["fill", "stroke", "stroke-width", "stroke-dasharray", "font-size", "font-weight", "text-anchor"];

    private readonly XElement _root;
    private readonly float _minX, _minY, _width, _height;

    public SvgElement(string svg)
    {
        _root = XElement.Parse(svg);
        var box = Numbers((string?)_root.Attribute("viewBox"));
        _width = Length(_root, "width") ?? (box.Count == 4 ? box[2] : 300);
        _height = Length(_root, "height") ?? (box.Count == 4 ? box[3] : 150);
        if (box.Count == 4)
        {
            (_minX, _minY, _width, _height) = (box[0], box[1], box[2], box[3]);
        }
    }

    public override Size Measure(LayoutContext ctx, float width, float height) =>
        new(width, width * _height / Math.Max(1, _width));

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var scale = Math.Min(width / Math.Max(1, _width), height / Math.Max(1, _height));
        var g = ctx.Graphics;
        var state = g.Save();
        g.TranslateTransform(x, y);
        g.ScaleTransform(scale);
        g.TranslateTransform(-_minX, -_minY);
        DrawChildren(ctx, _root, new Dictionary<string, string> { ["fill"] = "#000000" });
        g.Restore(state);
    }

    private void DrawChildren(LayoutContext ctx, XElement parent, Dictionary<string, string> inherited)
    {
        foreach (var node in parent.Elements())
        {
            var style = new Dictionary<string, string>(inherited);
            foreach (var name in Inherited)
            {
                if ((string?)node.Attribute(name) is { } value)
                {
                    style[name] = value;
                }
            }
            DrawNode(ctx, node, style);
        }
    }

    private void DrawNode(LayoutContext ctx, XElement node, Dictionary<string, string> style)
    {
        var g = ctx.Graphics;
        var pen = Pen(style);
        var brush = Brush(style);
        float A(string name) => Length(node, name) ?? 0;

        switch (node.Name.LocalName)
        {
            case "g":
                var state = g.Save();
                // Only a translate in transform is applied; scale, rotate, matrix and skew are
                // ignored in this stub, unlike SVG, which applies them.
                var move = Numbers(TranslateOf((string?)node.Attribute("transform")));
                if (move.Count > 0)
                {
                    g.TranslateTransform(move[0], move.Count > 1 ? move[1] : 0);
                }
                DrawChildren(ctx, node, style);
                g.Restore(state);
                break;

            case "rect":
                var rx = Length(node, "rx") ?? Length(node, "ry") ?? 0;
                var ry = Length(node, "ry") ?? rx;
                if (rx > 0 || ry > 0)
                {
                    DrawIf(pen, brush, (p, b) => g.DrawRoundedRectangle(p, b, A("x"), A("y"), A("width"), A("height"), 2 * rx, 2 * ry));
                }
                else
                {
                    DrawIf(pen, brush, (p, b) => g.DrawRectangle(p, b, A("x"), A("y"), A("width"), A("height")));
                }
                break;

            case "circle":
                var r = A("r");
                DrawIf(pen, brush, (p, b) => g.DrawEllipse(p, b, A("cx") - r, A("cy") - r, 2 * r, 2 * r));
                break;

            case "line":
                Lines(ctx, node, style, pen, null, [new XPoint(A("x1"), A("y1")), new XPoint(A("x2"), A("y2"))], closed: false);
                break;

            case "polyline":
            case "polygon":
                var numbers = Numbers((string?)node.Attribute("points"));
                var points = Enumerable.Range(0, numbers.Count / 2).Select(i => new XPoint(numbers[2 * i], numbers[2 * i + 1])).ToArray();
                Lines(ctx, node, style, pen, brush, points, closed: node.Name.LocalName == "polygon");
                break;

            case "path":
                var path = PathOf((string?)node.Attribute("d"));
                DrawIf(pen, brush, (p, b) => g.DrawPath(p, b, path));
                break;

            case "text":
                DrawText(ctx, node, style);
                break;
        }
    }

    private static void DrawIf(XPen? pen, XBrush? brush, Action<XPen?, XBrush?> draw)
    {
        if (pen is not null || brush is not null)
        {
            draw(pen, brush);
        }
    }

    private static void Lines(LayoutContext ctx, XElement node, Dictionary<string, string> style, XPen? pen, XBrush? brush, XPoint[] points, bool closed)
    {
        if (points.Length < 2)
        {
            return;
        }
        var g = ctx.Graphics;
        if (closed)
        {
            DrawIf(pen, brush, (p, b) => g.DrawPolygon(p, b, points, XFillMode.Winding));
        }
        else if (pen is not null)
        {
            if (brush is not null)
            {
                g.DrawPolygon(brush, points, XFillMode.Winding);
            }
            g.DrawLines(pen, points);
        }

        if (pen is not null && (string?)node.Attribute("marker-end") is { Length: > 0 })
        {
            // The arrow head: a triangle along the last segment, sized by the stroke width.
            var (tip, from) = (points[^1], points[^2]);
            var length = Math.Sqrt(Math.Pow(tip.X - from.X, 2) + Math.Pow(tip.Y - from.Y, 2));
            if (length > 0)
            {
                var size = 6 * pen.Width;
                var (ux, uy) = ((tip.X - from.X) / length, (tip.Y - from.Y) / length);
                var baseX = tip.X - ux * size;
                var baseY = tip.Y - uy * size;
                g.DrawPolygon(new XSolidBrush(pen.Color),
                    [tip, new XPoint(baseX - uy * size / 2, baseY + ux * size / 2), new XPoint(baseX + uy * size / 2, baseY - ux * size / 2)],
                    XFillMode.Winding);
            }
        }
    }

    private static void DrawText(LayoutContext ctx, XElement node, Dictionary<string, string> style)
    {
        var text = WhiteSpace().Replace(node.Value, " ").Trim();
        if (text.Length == 0 || Brush(style) is not { } brush)
        {
            return;
        }
        var size = style.TryGetValue("font-size", out var s) ? Number(s) ?? 16 : 16;
        var bold = style.TryGetValue("font-weight", out var w) && (w == "bold" || (Number(w) ?? 400) >= 600);
        var font = ctx.Font((bold ? TextStyle.Default.WithSize(size).WithBold() : TextStyle.Default.WithSize(size)).Over(ctx.PageStyle));
        var x = Length(node, "x") ?? 0;
        var y = Length(node, "y") ?? 0;
        var anchor = style.GetValueOrDefault("text-anchor", "start");
        var width = (float)ctx.Graphics.MeasureString(text, font).Width;
        x -= anchor == "middle" ? width / 2 : anchor == "end" ? width : 0;
        ctx.Graphics.DrawString(text, font, brush, x, y, XStringFormats.BaseLineLeft);
    }

    private static XPen? Pen(Dictionary<string, string> style)
    {
        if (!style.TryGetValue("stroke", out var color) || Color(color) is not { } c)
        {
            return null;
        }
        var width = style.TryGetValue("stroke-width", out var w) ? Number(w) ?? 1 : 1;
        var pen = new XPen(c, width);
        if (style.TryGetValue("stroke-dasharray", out var dashes) && Numbers(dashes) is { Count: > 0 } pattern)
        {
            pen.DashPattern = [.. pattern.Select(d => (double)d / width)];
        }
        return pen;
    }

    private static XBrush? Brush(Dictionary<string, string> style) =>
        style.TryGetValue("fill", out var color) && Color(color) is { } c ? new XSolidBrush(c) : null;

    /// <summary>
    /// A colour not written with # gives null here, so a named colour such as red paints nothing in
    /// this stub, unlike SVG, which accepts named colours.
    /// </summary>
    private static XColor? Color(string value) =>
        value.StartsWith('#') ? Layout.Colors.Parse(value) : null;

    private static XGraphicsPath PathOf(string? data)
    {
        var path = new XGraphicsPath();
        var start = new XPoint();
        var current = new XPoint();
        var command = 'M';
        var tokens = PathTokens().Matches(data ?? string.Empty).Select(m => m.Value).ToList();
        var first = true;
        for (var i = 0; i < tokens.Count;)
        {
            if (char.IsLetter(tokens[i][0]))
            {
                command = tokens[i++][0];
                if (char.ToUpperInvariant(command) == 'Z')
                {
                    path.CloseFigure();
                    current = start;
                    first = true;
                    continue;
                }
            }
            var relative = char.IsLower(command);
            float Next() => i < tokens.Count ? Number(tokens[i++]) ?? 0 : 0;
            XPoint next;
            switch (char.ToUpperInvariant(command))
            {
                case 'H': next = new XPoint((relative ? current.X : 0) + Next(), current.Y); break;
                case 'V': next = new XPoint(current.X, (relative ? current.Y : 0) + Next()); break;
                // Any other command letter, such as C, Q or A, falls through to here and its
                // numbers are read two at a time as straight line end points, so curves and arcs
                // come out as straight segments in this stub, unlike SVG, which draws the curve.
                default:
                    var nx = Next();
                    var ny = Next();
                    next = relative ? new XPoint(current.X + nx, current.Y + ny) : new XPoint(nx, ny);
                    break;
            }
            if (char.ToUpperInvariant(command) == 'M')
            {
                path.StartFigure();
                start = next;
                first = true;
                command = relative ? 'l' : 'L'; // further pairs after M are lines
            }
            else if (!first || current != next)
            {
                path.AddLine(current, next);
                first = false;
            }
            current = next;
        }
        return path;
    }

    private static float? Length(XElement node, string name) =>
        (string?)node.Attribute(name) is { } value ? Number(value) : null;

    private static float? Number(string value) =>
        float.TryParse(NumberPart().Match(value).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    private static List<float> Numbers(string? value) =>
        [.. NumberPart().Matches(value ?? string.Empty).Select(m => float.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture))];

    private static string? TranslateOf(string? transform) =>
        transform is null ? null : Translate().Match(transform) is { Success: true } m ? m.Groups[1].Value : null;

    [GeneratedRegex(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")]
    private static partial Regex NumberPart();

    [GeneratedRegex(@"[A-Za-z]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?")]
    private static partial Regex PathTokens();

    [GeneratedRegex(@"translate\(([^)]*)\)")]
    private static partial Regex Translate();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpace();
}
