/*
 * Turns a DataDictionary into a report file in one of four formats. Write checks its arguments and
 * then picks a writer from the DictionaryFormat value. HTML is built as one string, with every
 * text value passed through E, and written as UTF-8. PDF is laid out with QuestPDF, Excel with
 * ClosedXML, and Word is handed to WordDocument. Each format walks the tables in dictionary order:
 * a field grid comes first, then index, constraint and trigger sections, which appear only when
 * that table has entries. Celda and Encabezado are internal, so other PDF code in the assembly can
 * call them.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using MibeTo.AppAnalysis.Documentation;
using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Relations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MibeTo.Reports;

/// <summary>
/// Escribe el diccionario de datos en cuatro formatos: HTML para leerlo en
/// el navegador, PDF para entregarlo impreso o en un correo, Excel para
/// seguir filtrando y Word para retocarlo en una propuesta.
/// </summary>
public static class DataDictionaryReports
{
    /// <summary>
    /// diagramSvg is read only by the HTML and PDF writers; Excel and Word ignore it. A null or
    /// empty SVG leaves the diagram section out entirely.
    /// </summary>
    public static void Write(DataDictionary dictionary, string path, DictionaryFormat format, string? diagramSvg = null)
    {
        // Both checks run before a format is chosen. A null dictionary or a blank path throws, and
        // no file is touched.
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        switch (format)
        {
            case DictionaryFormat.Html:
                // UTF8Encoding(false) writes no byte-order mark. The page declares charset utf-8
                // in its meta tag, so accented text such as Índices matches the bytes on disk. Any
                // existing file at path is overwritten.
                File.WriteAllText(path, Html(dictionary, diagramSvg), new UTF8Encoding(false));
                break;
            case DictionaryFormat.Pdf:
                Pdf(dictionary, path, diagramSvg);
                break;
            case DictionaryFormat.Excel:
                Excel(dictionary, path);
                break;
            case DictionaryFormat.Word:
                WordDocument.Write(dictionary, path);
                break;
            default:
                // Anything outside the four named values, such as an integer cast to the enum,
                // throws here instead of producing an empty file.
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Builds the whole page in memory and returns it; Write does the file I/O. The order is fixed:
    /// head and style, title block, the optional diagram with its notice, then one section per
    /// table. Each section holds the field grid, the rule tables from Reglas and the programs that
    /// use the file.
    /// </summary>
    private static string Html(DataDictionary diccionario, string? diagrama)
    {
        // The current culture formats the AsOf date (pattern f) and the N0 row counts. The same
        // dictionary can therefore print 1234567 as 1,234,567 or 1.234.567, depending on the
        // machine.
        CultureInfo cultura = CultureInfo.CurrentCulture;

        StringBuilder html = new();
        // The Append overload that takes a culture formats the interpolation holes with it. The
        // library name goes through E in both the title and the h1.
        html.Append(cultura, $"""
<!DOCTYPE html>
<html lang="es"><head><meta charset="utf-8">
<title>Diccionario de datos — {E(diccionario.Snapshot.Library)}</title>
""");
        // CSS propio, no el del explorador: el diccionario es un documento
        // para imprimir y para mandar por correo.
        html.Append("""
<style>
  body { font-family: system-ui, sans-serif; margin: 2rem; color: #222; }
  h1 { color: #1B3A5C; }
  h2 { color: #1B3A5C; border-bottom: 1px solid #1B3A5C; padding-bottom: .2rem;
       margin-top: 2.2rem; }
  h3 { color: #45788C; font-size: 1rem; margin: 1.2rem 0 .2rem; }
  table { border-collapse: collapse; width: 100%; margin: .6rem 0 1.4rem; }
  th { background: #F0F3F7; color: #1B3A5C; text-align: left; font-size: .85rem; }
  th, td { border-bottom: 1px solid #eee; padding: .35rem .5rem; font-size: .85rem; }
  .num { text-align: right; }
  .meta { color: #666; font-size: .85rem; }
  .aviso { background: #FFF4E0; color: #8A5A00; padding: .8rem; border-radius: 4px; }
  code { font-family: Consolas, monospace; }
</style></head><body>
""");
        html.Append(cultura, $"""
<h1>Diccionario de datos — {E(diccionario.Snapshot.Library)}</h1>
<p class="meta">Datos al {diccionario.Snapshot.AsOf:f} ·
   {diccionario.Tables.Count} archivos · IBM i {E(diccionario.Snapshot.Release)}</p>
""");

        // Null and empty SVG are treated alike: no heading, no notice and no diagram.
        if (diagrama is not null && diagrama.Length > 0)
        {
            html.Append("<h2>Entidades y relaciones</h2>");
            if (diccionario.InferredRelations > 0)
            {
                // La aclaración importa casi tanto como el diagrama. Una
                // línea que parte de un campo llamado NUM hacia otro NUM no
                // es una relación que alguien declaró, y dibujarla igual que
                // una llave foránea real hizo que el diagrama mintiera. En
                // IBM i, donde las relaciones viven dentro de los programas
                // en RPG o COBOL, esta deducción es la única señal visible
                // de qué archivos se tocan juntos.
                html.Append(cultura, $"""
<p class="aviso">Las líneas punteadas son relaciones <b>deducidas</b> por
coincidencia de nombre y tipo de campo ({diccionario.InferredRelations} de
{diccionario.Relations.Count}). No son llaves foráneas declaradas: en una base
creada con DDS no las hay, y la relación solo existía en la cabeza de quien
escribió los programas.</p>
""");
            }
            // The SVG is appended as it is, without E, because it is markup. It must be a complete
            // fragment, or it will break the HTML around it.
            html.Append(diagrama);
        }

        foreach (DictionaryTable tabla in diccionario.Tables)
        {
            // KeyText is an empty string when the file has no key. In that case the whole Llave
            // segment is dropped instead of printing an empty label. A null Text or Attribute
            // prints as empty because E maps null to an empty string.
            html.Append(cultura, $"""
<h2>{E(tabla.File.Name)}</h2>
<p class="meta">{E(tabla.File.Text)} · {E(tabla.File.Attribute)} ·
   {tabla.File.Rows:N0} registros · {tabla.File.Origin}
   {(tabla.KeyText.Length > 0 ? " · Llave: " + E(tabla.KeyText) : string.Empty)}</p>
<table><thead><tr>
  <th>Campo</th><th>Tipo</th><th class="num">Long.</th><th class="num">Dec.</th>
  <th>Nulos</th><th>Encabezado</th><th>Texto</th><th class="num">Programas</th>
</tr></thead><tbody>
""");
            // One row per field, in the order of tabla.Fields. A null Scale interpolates as an
            // empty Dec. cell.
            foreach (FieldUsageSummary usuario in tabla.Fields)
            {
                // The eight td cells must stay in the same order as the eight th headings above.
                // Key fields get a key emoji after the name.
                html.Append(cultura, $"""
<tr>
  <td><code>{E(usuario.Field.Name)}</code>{(usuario.IsKey ? " 🔑" : string.Empty)}</td>
  <td>{E(usuario.Field.DataType)}</td>
  <td class="num">{usuario.Field.Length}</td>
  <td class="num">{usuario.Field.Scale}</td>
  <td>{(usuario.Field.Nullable ? "Sí" : "No")}</td>
  <td>{E(usuario.Field.Heading)}</td>
  <td>{E(usuario.Field.Text)}</td>
  <td class="num">{usuario.Members}</td>
</tr>
""");
            }
            html.Append("</tbody></table>");

            // Rule sections go after the field table and before the program list. A table with no
            // indexes, constraints or triggers gets nothing from Reglas.
            Reglas(html, cultura, tabla);

            if (tabla.Programs.Count > 0)
            {
                // En IBM i las relaciones viven dentro de los programas
                // (RPG/COBOL), no en declaraciones DDS; esta lista es lo
                // único que muestra qué archivos se tocan juntos.
                html.Append("<p class=\"meta\">Lo usan: ");
                // Each entry reads as the escaped program name followed by its escaped access text
                // in parentheses, e.g. NAME (ACCESS). Entries are joined with a comma and a space.
                html.Append(string.Join(", ", tabla.Programs.Select(p => E(p.Program) + " (" + E(p.AccessText) + ")")));
                html.Append("</p>");
            }
        }

        // The footer line also closes body and html, so it must stay the last append.
        html.Append("<hr><p class=\"meta\">Generado por MibeTo — Dravonix Software Consulting.</p>\n" +
            "</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Las reglas salen como secciones aparte, no colgadas del encabezado del
    /// campo ni como huecos en la tabla de campos.
    /// </summary>
    private static void Reglas(StringBuilder html, CultureInfo cultura, DictionaryTable tabla)
    {
        // The three blocks are independent, and each appears only when its list is non-empty. A
        // table with only triggers shows just the Disparadores heading and its table.
        if (tabla.Indexes.Count > 0)
        {
            html.Append("""
<h3>Índices</h3>
<table><thead><tr>
  <th>Índice</th><th>Nombre de sistema</th><th>Columnas</th>
  <th>Unicidad</th><th>Texto</th>
</tr></thead><tbody>
""");
            foreach (IndexInfo indice in tabla.Indexes)
            {
                html.Append(cultura, $"""
<tr>
  <td><code>{E(indice.Name)}</code></td>
  <td><code>{E(indice.SystemName)}</code></td>
  <td>{E(indice.Columns)}</td>
  <td>{E(indice.Uniqueness)}</td>
  <td>{E(indice.Text)}</td>
</tr>
""");
            }
            html.Append("</tbody></table>");
        }

        if (tabla.Constraints.Count > 0)
        {
            html.Append("""
<h3>Restricciones</h3>
<table><thead><tr>
  <th>Restricción</th><th>Clase</th><th>Qué impone</th><th>Activa</th>
</tr></thead><tbody>
""");
            foreach (ConstraintInfo restriccion in tabla.Constraints)
            {
                // The warning markup is fixed text built here, so it is inserted without E. Only
                // the disabled case is styled.
                string activa = restriccion.Enabled ? "Sí" : "<b style=\"color:#B5593F\">No</b>";
                html.Append(cultura, $"""
<tr>
  <td><code>{E(restriccion.Name)}</code></td>
  <td>{E(DictionaryRuleText.Clase(restriccion.Kind))}</td>
  <td>{E(DictionaryRuleText.Detalle(restriccion))}</td>
  <td>{activa}</td>
</tr>
""");
            }
            html.Append("</tbody></table>");
        }

        if (tabla.Triggers.Count > 0)
        {
            html.Append("""
<h3>Disparadores</h3>
<table><thead><tr>
  <th>Disparador</th><th>Cuándo</th><th>Programa</th><th>Activo</th><th>Texto</th>
</tr></thead><tbody>
""");
            foreach (TriggerInfo disparador in tabla.Triggers)
            {
                // Same treatment as constraints: disabled triggers get the reddish bold No,
                // enabled ones a plain Sí.
                string activo = disparador.Enabled ? "Sí" : "<b style=\"color:#B5593F\">No</b>";
                html.Append(cultura, $"""
<tr>
  <td><code>{E(disparador.Name)}</code></td>
  <td>{E(DictionaryRuleText.Cuando(disparador))}</td>
  <td><code>{E(disparador.Program)}</code></td>
  <td>{activo}</td>
  <td>{E(disparador.Text)}</td>
</tr>
""");
            }
            html.Append("</tbody></table>");
        }
    }

    /// <summary>
    /// Maps null to empty and escapes the three characters that would open tags or entities. The
    /// ampersand has to be replaced first. For A&lt;B this gives A&amp;lt;B, while replacing it
    /// last would turn the new &amp;lt; into &amp;amp;lt;. Ordinal comparison keeps the result
    /// independent of culture.
    /// </summary>
    private static string E(string? texto) =>
        (texto ?? string.Empty)
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Lays out the same content as Html on Letter pages with 1.8 cm margins. The field grid keeps
    /// six columns, without Nulos or Programas, and the list of using programs is left out.
    /// </summary>
    private static void Pdf(DataDictionary diccionario, string ruta, string? diagrama)
    {
        // Both registration calls run on every PDF write, before Document.Create builds anything.
        QuestPdfSetup.Register();
        DravonixFontResolver.Register();
        CultureInfo cultura = CultureInfo.CurrentCulture;

        Document.Create(documento =>
        {
            documento.Page(pagina =>
            {
                pagina.Size(PageSizes.Letter);
                pagina.Margin(1.8f, Unit.Centimetre);
                // 8-point Lato is the page default; headings and cells override size and colour
                // one by one.
                pagina.DefaultTextStyle(t => t.FontFamily("Lato").FontSize(8f).FontColor("#222222"));

                // The header carries the library, the date and the file count, but not the IBM i
                // release that the HTML title block shows.
                pagina.Header().Column(c =>
                {
                    c.Item().Text("Diccionario de datos — " + diccionario.Snapshot.Library)
                        .FontSize(16).Bold().FontColor("#1B3A5C");
                    // An interpolated string with no provider formats AsOf with the current thread
                    // culture, the same culture the HTML uses.
                    c.Item().Text($"Datos al {diccionario.Snapshot.AsOf:f} · {diccionario.Tables.Count} archivos")
                        .FontSize(8).FontColor("#666666");
                });

                pagina.Content().PaddingVertical(10).Column(columna =>
                {
                    columna.Spacing(12);

                    // Same rule as the HTML: a null or empty SVG skips the heading, the image and
                    // the notice.
                    if (diagrama is not null && diagrama.Length > 0)
                    {
                        columna.Item().Text("Entidades y relaciones")
                            .FontSize(12).SemiBold().FontColor("#1B3A5C");
                        // Here the inferred-relations notice follows the diagram, whereas the HTML
                        // places it above.
                        columna.Item().Svg(diagrama);
                        if (diccionario.InferredRelations > 0)
                        {
                            columna.Item().Text(
                                    $"Las líneas punteadas son relaciones deducidas por coincidencia " +
                                    $"de nombre y tipo ({diccionario.InferredRelations} de {diccionario.Relations.Count}), no llaves foráneas declaradas.")
                                .FontSize(7).Italic().FontColor("#8A5A00");
                        }
                        // Starts the first table on a fresh page after the diagram. Without a
                        // diagram, no break is inserted.
                        columna.Item().PageBreak();
                    }

                    foreach (DictionaryTable tabla in diccionario.Tables)
                    {
                        // Each file becomes a nested column with 4-point spacing, so its name,
                        // meta line, grid and rules stay grouped.
                        columna.Item().Column(seccion =>
                        {
                            seccion.Spacing(4);
                            seccion.Item().Text(tabla.File.Name).FontSize(12).SemiBold()
                                .FontColor("#1B3A5C");
                            // Rows is formatted N0 with the culture explicitly here, because it is
                            // not inside the interpolation hole's default formatting. The key part
                            // is appended only when KeyText is non-empty.
                            seccion.Item().Text(string.Concat(
                                $"{tabla.File.Text} · {tabla.File.Attribute} · {tabla.File.Rows.ToString("N0", cultura)} registros",
                                tabla.KeyText.Length > 0 ? " · Llave: " + tabla.KeyText : string.Empty))
                                .FontSize(7).FontColor("#666666");

                            seccion.Item().Table(tablaPdf =>
                            {
                                // Six relative widths add up to 11 units, so Campo gets 2/11 of
                                // the usable width and Texto 3/11. Each field must add exactly six
                                // cells. Cells fill left to right and wrap to the next row, so one
                                // missing Celda would shift every later cell.
                                tablaPdf.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2); // Campo
                                    c.RelativeColumn(2); // Tipo
                                    c.RelativeColumn(1); // Longitud
                                    c.RelativeColumn(1); // Decimales
                                    c.RelativeColumn(2); // Encabezado
                                    c.RelativeColumn(3); // Texto
                                });

                                // These six titles must match the six widths above, one header
                                // cell per column.
                                tablaPdf.Header(h =>
                                {
                                    foreach (string titulo in new[] { "Campo", "Tipo", "Long.", "Dec.", "Encabezado", "Texto" })
                                    {
                                        h.Cell().Background("#F0F3F7").Padding(3)
                                            .Text(titulo).FontSize(7).SemiBold().FontColor("#1B3A5C");
                                    }
                                });

                                foreach (FieldUsageSummary usuario in tabla.Fields)
                                {
                                    // The PDF marks key fields with a trailing asterisk rather
                                    // than the emoji used in HTML.
                                    Celda(tablaPdf, usuario.Field.Name + (usuario.IsKey ? " *" : string.Empty));
                                    Celda(tablaPdf, usuario.Field.DataType);
                                    Celda(tablaPdf, usuario.Field.Length.ToString(cultura));
                                    // A null Scale gives a null string, which Celda prints as an
                                    // empty cell.
                                    Celda(tablaPdf, usuario.Field.Scale?.ToString(cultura));
                                    Celda(tablaPdf, usuario.Field.Heading);
                                    Celda(tablaPdf, usuario.Field.Text);
                                }
                            });

                            ReglasPdf(seccion, tabla);
                        });
                    }
                });

                // Prints the page counter at the bottom right, for example 3 / 12.
                pagina.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7).FontColor("#888888"));
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf(ruta);
    }

    /// <summary>
    /// Writes the PDF version of Reglas into the table's section column. The index table drops the
    /// system name and text, and the trigger table drops the text.
    /// </summary>
    private static void ReglasPdf(ColumnDescriptor seccion, DictionaryTable tabla)
    {
        // Shared styling for the three sub-headings, with the same colour as the HTML h3.
        void Subtitulo(ColumnDescriptor columna, string texto)
        {
            columna.Item().PaddingTop(4).Text(texto)
                .FontSize(8).SemiBold().FontColor("#45788C");
        }

        if (tabla.Indexes.Count > 0)
        {
            Subtitulo(seccion, "Índices");
            seccion.Item().Table(t =>
            {
                // Three widths, three headings and three cells per index must stay in step.
                t.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(4); c.RelativeColumn(2); });
                Encabezado(t, "Índice", "Columnas", "Unicidad");
                foreach (IndexInfo indice in tabla.Indexes)
                {
                    // The two-argument calls bind to the Celda overload without the optional
                    // parameter, because C# prefers a candidate that needs no default arguments.
                    Celda(t, indice.Name);
                    Celda(t, indice.Columns);
                    Celda(t, indice.Uniqueness);
                }
            });
        }

        if (tabla.Constraints.Count > 0)
        {
            Subtitulo(seccion, "Restricciones");
            seccion.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2); c.RelativeColumn(2); c.RelativeColumn(4); c.RelativeColumn(1);
                });
                Encabezado(t, "Restricción", "Clase", "Qué impone", "Activa");
                foreach (ConstraintInfo restriccion in tabla.Constraints)
                {
                    Celda(t, restriccion.Name);
                    Celda(t, DictionaryRuleText.Clase(restriccion.Kind));
                    Celda(t, DictionaryRuleText.Detalle(restriccion));
                    // aviso is true only for disabled constraints, so only those get the warning
                    // colour. The label itself comes from SiNo.
                    Celda(t, DictionaryRuleText.SiNo(restriccion.Enabled), aviso: !restriccion.Enabled);
                }
            });
        }

        if (tabla.Triggers.Count > 0)
        {
            Subtitulo(seccion, "Disparadores");
            seccion.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2); c.RelativeColumn(3); c.RelativeColumn(3); c.RelativeColumn(1);
                });
                Encabezado(t, "Disparador", "Cuándo", "Programa", "Activo");
                foreach (TriggerInfo disparador in tabla.Triggers)
                {
                    Celda(t, disparador.Name);
                    Celda(t, DictionaryRuleText.Cuando(disparador));
                    Celda(t, disparador.Program);
                    // Same pattern as constraints: only a disabled trigger is highlighted.
                    Celda(t, DictionaryRuleText.SiNo(disparador.Enabled), aviso: !disparador.Enabled);
                }
            });
        }
    }

    /// <summary>
    /// Builds the workbook in memory with the fixed sheets Archivos, Campos and Relaciones, then
    /// the optional rule sheets, and saves once at the end. The using statement disposes the
    /// workbook even if SaveAs throws.
    /// </summary>
    private static void Excel(DataDictionary diccionario, string ruta)
    {
        using XLWorkbook libro = new();

        IXLWorksheet archivos = libro.Worksheets.Add("Archivos");
        // The order of these headings must match the column numbers 1 to 10 written below.
        string[] encabezados = ["Archivo", "Atributo", "Texto", "Formatos", "Registros", "Borrados", "Tamaño", "Diario", "Origen", "Llave"];
        for (int i = 0; i < encabezados.Length; i++)
        {
            archivos.Cell(1, i + 1).Value = encabezados[i];
            archivos.Cell(1, i + 1).Style.Font.Bold = true;
        }
        // Row 1 holds the headings, so data starts at row 2.
        int fila = 2;
        foreach (DictionaryTable tabla in diccionario.Tables)
        {
            archivos.Cell(fila, 1).Value = tabla.File.Name;
            archivos.Cell(fila, 2).Value = tabla.File.Attribute;
            archivos.Cell(fila, 3).Value = tabla.File.Text;
            archivos.Cell(fila, 4).Value = tabla.File.FormatCount;
            // Rows is stored as a cell value, not as N0 text as in HTML and PDF, so the sheet can
            // sort and add it.
            archivos.Cell(fila, 5).Value = tabla.File.Rows;
            archivos.Cell(fila, 6).Value = tabla.File.DeletedRows;
            archivos.Cell(fila, 7).Value = tabla.File.DataSize;
            // A null Journaled leaves an empty string; otherwise its ToString text is written.
            archivos.Cell(fila, 8).Value = tabla.File.Journaled?.ToString() ?? string.Empty;
            archivos.Cell(fila, 9).Value = tabla.File.Origin.ToString();
            archivos.Cell(fila, 10).Value = tabla.KeyText;
            fila++;
        }
        // Freezing row 1 keeps the headings visible. Widths are adjusted after all rows are
        // written, so they fit the data and not just the headings.
        archivos.SheetView.FreezeRows(1);
        archivos.Columns().AdjustToContents();

        IXLWorksheet campos = libro.Worksheets.Add("Campos");
        string[] encabezadosCampos = ["Archivo", "Campo", "Tipo", "Longitud", "Decimales", "Nulos", "Encabezado",
            "Texto", "Llave", "Miembros", "Se escribe"];
        for (int i = 0; i < encabezadosCampos.Length; i++)
        {
            campos.Cell(1, i + 1).Value = encabezadosCampos[i];
            campos.Cell(1, i + 1).Style.Font.Bold = true;
        }
        // The counter is reset for each sheet, since every sheet has its own heading row.
        fila = 2;
        foreach (DictionaryTable tabla in diccionario.Tables)
        {
            foreach (FieldUsageSummary usuario in tabla.Fields)
            {
                // The file name is repeated on every field row, so the sheet can be filtered by
                // file.
                campos.Cell(fila, 1).Value = tabla.File.Name;
                campos.Cell(fila, 2).Value = usuario.Field.Name;
                campos.Cell(fila, 3).Value = usuario.Field.DataType;
                campos.Cell(fila, 4).Value = usuario.Field.Length;
                campos.Cell(fila, 5).Value = usuario.Field.Scale;
                // Nullable and IsKey are written as boolean values, not as Sí/No text.
                campos.Cell(fila, 6).Value = usuario.Field.Nullable;
                campos.Cell(fila, 7).Value = usuario.Field.Heading;
                campos.Cell(fila, 8).Value = usuario.Field.Text;
                campos.Cell(fila, 9).Value = usuario.IsKey;
                campos.Cell(fila, 10).Value = usuario.Members;
                // Written appears only in this sheet; neither HTML nor PDF shows it.
                campos.Cell(fila, 11).Value = usuario.Written;
                fila++;
            }
        }
        campos.SheetView.FreezeRows(1);
        campos.Columns().AdjustToContents();

        IXLWorksheet relaciones = libro.Worksheets.Add("Relaciones");
        string[] encabezadosRel = ["Desde", "Hasta", "Clase", "¿Es un hecho?", "Detalle"];
        for (int i = 0; i < encabezadosRel.Length; i++)
        {
            relaciones.Cell(1, i + 1).Value = encabezadosRel[i];
            relaciones.Cell(1, i + 1).Style.Font.Bold = true;
        }
        fila = 2;
        foreach (ObjectRelation relacion in diccionario.Relations)
        {
            relaciones.Cell(fila, 1).Value = relacion.FromObject;
            relaciones.Cell(fila, 2).Value = relacion.ToObject;
            relaciones.Cell(fila, 3).Value = relacion.Kind.ToString();
            // True for every relation kind except Inferred, so deduced links can be filtered out.
            relaciones.Cell(fila, 4).Value = relacion.Kind != RelationKind.Inferred;
            relaciones.Cell(fila, 5).Value = relacion.Detail;
            fila++;
        }
        relaciones.SheetView.FreezeRows(1);
        relaciones.Columns().AdjustToContents();

        // The rule sheets are added after the three fixed sheets, which sets the tab order.
        Reglas(libro, diccionario);

        libro.SaveAs(ruta);
    }

    /// <summary>
    /// Cada clase de regla va en su propia hoja. Sólo se crea la hoja
    /// si la biblioteca tiene de qué llenarla.
    /// </summary>
    private static void Reglas(XLWorkbook libro, DataDictionary diccionario)
    {
        // Writes bold headings into row 1, one per title, starting at column 1.
        static void Cabecera(IXLWorksheet hoja, string[] titulos)
        {
            for (int i = 0; i < titulos.Length; i++)
            {
                hoja.Cell(1, i + 1).Value = titulos[i];
                hoja.Cell(1, i + 1).Style.Font.Bold = true;
            }
        }

        // Freeze and resize must run after the rows are filled, as with the fixed sheets.
        static void Ajustar(IXLWorksheet hoja)
        {
            hoja.SheetView.FreezeRows(1);
            hoja.Columns().AdjustToContents();
        }

        // The sheet exists only if some table has an index. Rows still come from walking Tables,
        // so they are grouped by file in dictionary order.
        if (diccionario.AllIndexes.Any())
        {
            IXLWorksheet hoja = libro.Worksheets.Add("Índices");
            Cabecera(hoja, ["Archivo", "Índice", "Nombre de sistema", "Columnas", "Unicidad", "Texto"]);
            int fila = 2;
            foreach (DictionaryTable tabla in diccionario.Tables)
            {
                foreach (IndexInfo indice in tabla.Indexes)
                {
                    hoja.Cell(fila, 1).Value = tabla.File.Name;
                    hoja.Cell(fila, 2).Value = indice.Name;
                    hoja.Cell(fila, 3).Value = indice.SystemName;
                    hoja.Cell(fila, 4).Value = indice.Columns;
                    hoja.Cell(fila, 5).Value = indice.Uniqueness;
                    hoja.Cell(fila, 6).Value = indice.Text;
                    fila++;
                }
            }
            Ajustar(hoja);
        }

        if (diccionario.AllConstraints.Any())
        {
            IXLWorksheet hoja = libro.Worksheets.Add("Restricciones");
            // Unlike HTML and PDF, which show one combined Detalle text, this sheet splits
            // columns, referenced table, delete and update rules and the check clause into
            // separate columns.
            Cabecera(hoja,
            [
                "Archivo", "Restricción", "Clase", "Columnas", "Tabla referenciada",
                "Al borrar", "Al cambiar", "Condición", "Activa"
            ]);
            int fila = 2;
            foreach (DictionaryTable tabla in diccionario.Tables)
            {
                foreach (ConstraintInfo restriccion in tabla.Constraints)
                {
                    hoja.Cell(fila, 1).Value = tabla.File.Name;
                    hoja.Cell(fila, 2).Value = restriccion.Name;
                    hoja.Cell(fila, 3).Value = DictionaryRuleText.Clase(restriccion.Kind);
                    hoja.Cell(fila, 4).Value = restriccion.Columns;
                    hoja.Cell(fila, 5).Value = restriccion.ReferencedTable;
                    hoja.Cell(fila, 6).Value = restriccion.DeleteRule;
                    hoja.Cell(fila, 7).Value = restriccion.UpdateRule;
                    hoja.Cell(fila, 8).Value = restriccion.CheckClause;
                    hoja.Cell(fila, 9).Value = restriccion.Enabled;
                    fila++;
                }
            }
            Ajustar(hoja);
        }

        if (diccionario.AllTriggers.Any())
        {
            IXLWorksheet hoja = libro.Worksheets.Add("Disparadores");
            Cabecera(hoja,
                ["Archivo", "Disparador", "Momento", "Evento", "Granularidad", "Programa", "Activo", "Texto"]);
            int fila = 2;
            foreach (DictionaryTable tabla in diccionario.Tables)
            {
                foreach (TriggerInfo disparador in tabla.Triggers)
                {
                    hoja.Cell(fila, 1).Value = tabla.File.Name;
                    hoja.Cell(fila, 2).Value = disparador.Name;
                    hoja.Cell(fila, 3).Value = disparador.Timing;
                    hoja.Cell(fila, 4).Value = disparador.Event;
                    hoja.Cell(fila, 5).Value = disparador.Granularity;
                    hoja.Cell(fila, 6).Value = disparador.Program;
                    hoja.Cell(fila, 7).Value = disparador.Enabled;
                    hoja.Cell(fila, 8).Value = disparador.Text;
                    fila++;
                }
            }
            Ajustar(hoja);
        }
    }

    /// <summary>
    /// Plain PDF cell: a 1-point light grey bottom rule, 2-point padding and 7-point text. Null
    /// becomes empty text, so missing values leave a blank cell.
    /// </summary>
    internal static void Celda(TableDescriptor tabla, string? texto) =>
        tabla.Cell().BorderBottom(1).BorderColor("#EEEEEE").Padding(2)
            .Text(texto ?? string.Empty).FontSize(7);

    /// <summary>
    /// Declares the table header with one shaded cell per title. The number of titles must equal
    /// the defined columns, so the header fills exactly one row.
    /// </summary>
    internal static void Encabezado(TableDescriptor tabla, params string[] titulos)
    {
        tabla.Header(h =>
        {
            foreach (string titulo in titulos)
            {
                h.Cell().Background("#F0F3F7").Padding(3)
                    .Text(titulo).FontSize(7).SemiBold().FontColor("#1B3A5C");
            }
        });
    }

    /// <summary>
    /// Igual que <see cref="Celda(TableDescriptor, string?)"/>, pero con
    /// <paramref name="aviso"/> el texto sale resaltado como advertencia.
    /// </summary>
    internal static void Celda(TableDescriptor tabla, string? texto, bool aviso = false)
    {
        // Same styling as the plain overload. The text descriptor is kept so the warning style can
        // be added to it.
        TextBlockDescriptor bloque = tabla.Cell().BorderBottom(1).BorderColor("#EEEEEE").Padding(2)
            .Text(texto ?? string.Empty).FontSize(7);
        if (aviso)
        {
            // The warning uses the same reddish colour as the HTML's disabled No.
            bloque.FontColor("#B5593F").SemiBold();
        }
    }
}
