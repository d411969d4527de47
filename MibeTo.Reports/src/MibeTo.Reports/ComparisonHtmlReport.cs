/*
 * Turns a library comparison result into one HTML page. Build writes the document start with a
 * title and subtitle, a row of summary cards with counts, then one section per object type with a
 * table of items and their differences, and optionally the synchronization script, before closing
 * the document. Every section appends to the same StringBuilder, so the order of the calls is the
 * order on the page. SaveAsync wraps Build with directory creation and a file write.
 */
using System.Globalization;
using System.Text;
using MibeTo.Compare;
using MibeTo.Core.Model;

namespace MibeTo.Reports;

/// <summary>
/// Report of a library comparison in HTML.
/// </summary>
public sealed class ComparisonHtmlReport
{
    /// <summary>
    /// Builds the HTML document on a string.
    /// </summary>
    /// <remarks>
    /// When a synchronization script is provided, its contents are appended to the
    /// document as well, once, separated from the comparison results. That way a
    /// single file carries both the diagnosis and the action to be taken afterwards.
    /// </remarks>
    public string Build(LibraryComparisonResult comparison, string? syncScript = null)
    {
        // Checked before anything is written, so a null comparison never yields a partial
        // document.
        ArgumentNullException.ThrowIfNull(comparison);

        // 64 KB is only the starting capacity to limit regrowth on large comparisons; the builder
        // still grows as needed.
        var sb = new StringBuilder(64 * 1024);

        HtmlWriter.WriteDocumentStart(
            sb,
            "Comparación " + comparison.Source.Name + " vs " + comparison.Target.Name,
            "Comparación de bibliotecas",
            BuildSubtitle(comparison));

        WriteSummary(sb, comparison);
        WriteResultsByType(sb, comparison);

        // A whitespace-only script counts as none, so no empty script section is emitted.
        if (!string.IsNullOrWhiteSpace(syncScript))
        {
            WriteScript(sb, syncScript);
        }

        HtmlWriter.WriteDocumentEnd(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Builds the document and saves it in the file indicated, in UTF-8 without BOM.
    /// </summary>
    public async Task SaveAsync(
        LibraryComparisonResult comparison,
        string path,
        string? syncScript = null,
        CancellationToken cancellationToken = default)
    {
        var html = Build(comparison, syncScript);

        // GetDirectoryName gives an empty string for a bare name such as "report.html", which is
        // written to the current directory. CreateDirectory does nothing when the folder already
        // exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // UTF8Encoding(false) is what leaves out the byte order mark.
        await File.WriteAllTextAsync(path, html, new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
    }

    private static string BuildSubtitle(LibraryComparisonResult comparison)
    {
        // A "library" is identified within a system: the same name may exist on several
        // of them and hold completely different definitions.
        var source = comparison.Source.SystemName is { Length: > 0 } sourceSystem
            ? comparison.Source.Name + " en " + sourceSystem
            : comparison.Source.Name;
        // Same rule as the source: Name "LIBA" with SystemName "SYS1" gives "LIBA en SYS1"; a null
        // or empty SystemName gives just "LIBA".
        var target = comparison.Target.SystemName is { Length: > 0 } targetSystem
            ? comparison.Target.Name + " en " + targetSystem
            : comparison.Target.Name;

        // Converted to local time and printed as day/month/year with a 24-hour clock under the
        // es-ES culture.
        var date = comparison.ComparedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-ES"));
        // The subtitle carries markup of its own, so only the names are escaped, not the whole
        // string.
        return $"Origen: <strong>{Escape(source)}</strong> &nbsp;&rarr;&nbsp; " +
               $"Destino: <strong>{Escape(target)}</strong> &nbsp;&middot;&nbsp; {date}";
    }

    private static void WriteSummary(StringBuilder sb, LibraryComparisonResult comparison)
    {
        // N0 under the invariant culture groups thousands with commas: 12345 prints as "12,345".
        static void Card(StringBuilder b, string cssClass, int value, string label)
        {
            b.Append("<div class=\"tarjeta ").Append(cssClass).Append("\">")
             .Append("<div class=\"cifra\">").Append(value.ToString("N0", CultureInfo.InvariantCulture)).Append("</div>")
             .Append("<div class=\"etiqueta\">").Append(Escape(label)).Append("</div>")
             .Append("</div>");
        }

        sb.Append("<div class=\"resumen\">");
        Card(sb, "ok", comparison.EqualCount, "Iguales");
        Card(sb, "dif", comparison.DifferentCount, "Diferentes");
        Card(sb, "falta", comparison.OnlyInSourceCount, "Solo en origen");
        Card(sb, "sobra", comparison.OnlyInTargetCount, "Solo en destino");
        // The empty class leaves the card with only the base "tarjeta" style.
        Card(sb, string.Empty, comparison.Items.Count, "Total comparado");
        sb.Append("</div>");

        // The notice is added after the cards, so the counts are still shown when nothing differs.
        if (comparison.AreIdentical)
        {
            sb.Append("<div class=\"aviso\">Las dos bibliotecas son equivalentes: ")
              .Append("no se encontró ninguna diferencia con las opciones de comparación usadas.</div>");
        }
    }

    /// <summary>
    /// GroupBy keeps the order in which types first appear and OrderBy is stable, so types sharing
    /// TypeOrder 7 stay in that order.
    /// </summary>
    private static void WriteResultsByType(StringBuilder sb, LibraryComparisonResult comparison)
    {
        // Grouped by type; within each group, by status and then by name.
        var byType = comparison.Items
            .GroupBy(i => i.ObjectType)
            .OrderBy(g => TypeOrder(g.Key));

        foreach (var group in byType)
        {
            // Different items come first, then only-in-source, then only-in-target, with Equal and
            // any other status last; names tie-break ignoring case.
            var items = group
                .OrderBy(i => StatusOrder(i.Status))
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The heading takes its text from the first item; a group always has at least one, so
            // First cannot throw.
            sb.Append("<section>")
              .Append("<h2>").Append(Escape(group.First().ObjectTypeText))
              .Append(" <span class=\"mono\" style=\"font-weight:400;color:var(--texto-tenue)\">(")
              .Append(items.Count).Append(")</span></h2>");

            sb.Append("<div class=\"tabla-envoltura\"><table><thead><tr>")
              .Append("<th style=\"width:26%\">Nombre</th>")
              .Append("<th style=\"width:14%\">Estado</th>")
              .Append("<th>Diferencias</th>")
              .Append("</tr></thead><tbody>");

            foreach (var item in items)
            {
                sb.Append("<tr>")
                  .Append("<td><code>").Append(Escape(item.Name)).Append("</code></td>")
                  .Append("<td><span class=\"estado ").Append(StatusCss(item.Status)).Append("\">")
                  .Append(Escape(item.StatusText)).Append("</span></td>")
                  .Append("<td>");

                // Without differences the cell explains the status instead: create it in the
                // target, it is surplus in the target, or no differences.
                if (item.Differences.Count == 0)
                {
                    sb.Append(item.Status switch
                    {
                        ComparisonStatus.OnlyInSource => "<span class=\"nulo\">Hay que crearlo en el destino.</span>",
                        ComparisonStatus.OnlyInTarget => "<span class=\"nulo\">Sobra en el destino.</span>",
                        _ => "<span class=\"nulo\">Sin diferencias.</span>",
                    });
                }
                else
                {
                    sb.Append("<ul class=\"dif-lista\">");
                    // At most 50 differences per item are listed; with 73, 50 appear followed by
                    // "… y 23 diferencia(s) más".
                    foreach (var d in item.Differences.Take(50))
                    {
                        sb.Append("<li>");
                        // The scope prefix is written only when it has text; null and empty both
                        // skip it.
                        if (d.Scope is { Length: > 0 } scope)
                        {
                            sb.Append("<code>").Append(Escape(scope)).Append("</code> &middot; ");
                        }

                        sb.Append(Escape(d.Property)).Append(": ")
                          .Append("<span class=\"valor-origen\">").Append(FormatValue(d.SourceValue)).Append("</span>")
                          .Append(" &rarr; ")
                          .Append("<span class=\"valor-destino\">").Append(FormatValue(d.TargetValue)).Append("</span>")
                          .Append("</li>");
                    }

                    if (item.Differences.Count > 50)
                    {
                        sb.Append("<li><em>… y ").Append(item.Differences.Count - 50).Append(" diferencia(s) más.</em></li>");
                    }

                    sb.Append("</ul>");
                }

                sb.Append("</td></tr>");
            }

            sb.Append("</tbody></table></div></section>");
        }
    }

    /// <summary>
    /// The script is escaped inside pre, so it shows as literal text with its line breaks and
    /// spacing kept.
    /// </summary>
    private static void WriteScript(StringBuilder sb, string script)
    {
        sb.Append("<section>")
          .Append("<h2>Script de sincronización</h2>")
          .Append("<div class=\"aviso\">Revise el script antes de ejecutarlo. ")
          .Append("Las sentencias DROP y las que reducen longitudes pueden destruir datos.</div>")
          .Append("<pre>").Append(Escape(script)).Append("</pre>")
          .Append("</section>");
    }

    private static string FormatValue(string? value)
    {
        // Null is told apart from an empty string: null shows "(nada)", while an empty value
        // leaves the span blank.
        return value is null ? "<span class=\"nulo\">(nada)</span>" : Escape(value);
    }

    private static string Escape(string text)
    {
        return HtmlWriter.Escape(text);
    }

    /// <summary>
    /// Equal falls into the default branch and sorts last.
    /// </summary>
    private static int StatusOrder(ComparisonStatus status) => status switch
    {
        ComparisonStatus.Different => 0,
        ComparisonStatus.OnlyInSource => 1,
        ComparisonStatus.OnlyInTarget => 2,
        _ => 3,
    };

    /// <summary>
    /// Any status other than the three named ones gets the "destino" class.
    /// </summary>
    private static string StatusCss(ComparisonStatus status) => status switch
    {
        ComparisonStatus.Equal => "igual",
        ComparisonStatus.Different => "diferente",
        ComparisonStatus.OnlyInSource => "origen",
        _ => "destino",
    };

    /// <summary>
    /// Types not listed share 7 and go after messages.
    /// </summary>
    private static int TypeOrder(Db2ObjectType type) => type switch
    {
        Db2ObjectType.PhysicalFile => 0,
        Db2ObjectType.LogicalView => 1,
        Db2ObjectType.ProgramPf => 2,
        Db2ObjectType.ProgramLf => 3,
        Db2ObjectType.Command => 4,
        Db2ObjectType.Package => 5,
        Db2ObjectType.Message => 6,
        _ => 7,
    };
}
