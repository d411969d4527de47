using System.Globalization;
using System.Text;

using MibeTo.AppAnalysis.Graph;

namespace MibeTo.Reports;

/// <summary>
/// Pinta un <see cref="GraphLayout"/> como SVG autocontenido. Solo dibuja
/// nodos y aristas, en las posiciones que trae el diseño recibido.
/// </summary>
public static class GraphSvgRenderer
{
    /// <summary>Compone el SVG. <paramref name="title"/> rotula el diagrama dentro de la propia imagen.</summary>
    public static string Render(GraphLayout layout, string? title = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Invariant culture keeps '.' as the decimal separator, which SVG coordinates require.
        var cultura = CultureInfo.InvariantCulture;

        // La altura recoge también la banda del título y la nota de truncado.
        double altura = layout.Height + (string.IsNullOrEmpty(title) ? 12d : 36d);
        // This vertical shift clears the title line drawn at y=20; every node and edge point gets
        // the same shift.
        int desplazamiento = string.IsNullOrEmpty(title) ? 6 : 32;

        var svg = new StringBuilder();
        // The width adds 12 of margin on each side, matching the +12 applied to every x
        // coordinate.
        svg.Append(cultura, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{layout.Width + 24d:F0}\" height=\"{altura:F0}\"\n     viewBox=\"0 0 {layout.Width + 24d:F0} {altura:F0}\" font-family=\"sans-serif\">");

        // Un único marcador de punta de flecha reutilizado por todas las aristas.
        svg.Append(
"""
<defs>
  <marker id="p" viewBox="0 0 10 10" refX="9" refY="5"
          markerWidth="6" markerHeight="6" orient="auto-start-reverse">
    <path d="M 0 0 L 10 5 L 0 10 z" fill="context-stroke" />
  </marker>
</defs>
""");

        if (!string.IsNullOrEmpty(title))
        {
            svg.Append(cultura, $"<text x=\"12\" y=\"20\" font-size=\"15\" font-weight=\"bold\">{Escapar(title)}</text>");
        }

        // Aristas antes que los nodos, para que no los tapen.
        foreach (var edge in layout.Edges)
        {
            // A polyline needs at least two points to draw a segment.
            if (edge.Points.Count < 2)
            {
                continue;
            }

            // Points get the same offsets as the nodes, so edge ends land on the boxes.
            var puntos = string.Join(' ', edge.Points.Select(p => string.Create(
                cultura, $"{p.Item1 + 12d:F1},{p.Item2 + desplazamiento:F1}")));

            var color = ColorDeArista(edge.Kind);

            // Las aristas que no son hechos se dibujan de trazos.
            var trazos = edge.IsFact ? string.Empty : " stroke-dasharray=\"5,4\" ";

            // marker-end points to the "p" marker defined once in defs.
            svg.Append(cultura, $"<polyline points=\"{puntos}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"1.4\"\n          marker-end=\"url(#p)\"{trazos} />");
        }

        foreach (var node in layout.Nodes)
        {
            var color = ColorDeNodo(node.Kind);

            // The label is centred on the box; the extra 4 lowers the 12-size text so it sits
            // roughly in the vertical middle.
            svg.Append(cultura, $"<rect x=\"{node.X + 12d:F1}\" y=\"{node.Y + desplazamiento:F1}\"\n      width=\"{node.Width:F1}\" height=\"{node.Height:F1}\" rx=\"5\" ry=\"5\"\n      fill=\"{color}\" stroke=\"{color}\" />\n<text x=\"{node.X + 12d + node.Width / 2d:F1}\"\n      y=\"{node.Y + desplazamiento + node.Height / 2d + 4d:F1}\"\n      font-size=\"12\" fill=\"#FFFFFF\" text-anchor=\"middle\">{Escapar(node.Label)}</text>");
        }

        if (layout.IsTruncated)
        {
            // The note goes 4 above the bottom edge, inside the extra band added to the height.
            svg.Append(cultura, $"<text x=\"12\" y=\"{altura - 4d:F0}\" font-size=\"11\" fill=\"#B5593F\">\n  {layout.Omitted} nodos no se dibujaron por el límite.\n</text>");
        }

        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Unknown kinds fall back to grey instead of throwing.
    /// </summary>
    private static string ColorDeNodo(GraphNodeKind clase) => clase switch
    {
        GraphNodeKind.Program => "#2F6FB5",
        GraphNodeKind.PhysicalFile => "#4A9A8F",
        GraphNodeKind.View => "#45788C",
        GraphNodeKind.Routine => "#6E8C4A",
        GraphNodeKind.Trigger => "#C98A2B",
        GraphNodeKind.Impact => "#B5593F",
        GraphNodeKind.Risk => "#9B7A4E",
        _ => "#8A8A8A",
    };

    private static string ColorDeArista(GraphEdgeKind clase) => clase switch
    {
        GraphEdgeKind.Writes => "#B5593F",
        GraphEdgeKind.Calls => "#8E6CB5",
        GraphEdgeKind.DatabaseDependent => "#2F6FB5",
        GraphEdgeKind.Reads => "#C98A2B",
        GraphEdgeKind.Risk => "#8A8A8A",
        _ => "#666666",
    };

    /// <summary>Escapado mínimo para texto y atributos XML.</summary>
    private static string Escapar(string texto) => texto
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal);
}
