/*
 * Builds the audit log as a MigraDoc document and renders it to PDF on a background task.
 * WriteAsync checks its arguments and hands Build's document to the renderer. Build sets the
 * Normal style and one A4 section, adds the running header (Encabezado) and page footer (Pie),
 * then a title and an entry count. It then calls Anotacion once per entry in list order. Anotacion
 * writes a bold heading, a small summary paragraph and, when the entry has any fields, a
 * three-column before/after table. The static colours at the end are shared by all these steps.
 */
using System.Globalization;

using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

using MibeTo.Audit;
using MibeTo.Core.Localization;

namespace MibeTo.Reports;

/// <summary>
/// PDF of the tracking log: one block per annotation with its
/// who, what, where from and on which data. The recorded fields are
/// written down with their before/after values, not just the key.
/// </summary>
public static class AuditPdfReport
{
    /// <returns>Completed task when the file is written.</returns>
    public static Task WriteAsync(
        IReadOnlyList<AuditEntry> entries, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        return Task.Run(() =>
        {
            // Build runs inside the task, so building and rendering share one background thread. A
            // cancellation during building stops the task before rendering starts.
            var renderer = new PdfDocumentRenderer(unicode: true) { Document = Build(entries, cancellationToken) };
            renderer.RenderDocument();
            // The file is saved only after the whole document has rendered, so a cancelled or
            // failing build leaves no file from this call.
            renderer.PdfDocument.Save(path);
        }, cancellationToken);
    }

    private static Document Build(IReadOnlyList<AuditEntry> entradas, CancellationToken cancellationToken)
    {
        // The resolver is registered at the start of every build, before the Normal style names
        // its font.
        DravonixFontResolver.Register();

        var documento = new Document
        {
            Info = { Title = Textos.T("Aud.Titulo"), Author = "MibeTo", Subject = Textos.T("Aud.Titulo") },
        };
        var normal = documento.Styles["Normal"];
        normal.Font.Name = "Arial";
        normal.Font.Size = 9;
        normal.Font.Color = Tinta;

        var seccion = documento.AddSection();
        seccion.PageSetup.PageFormat = MigraDocCore.DocumentObjectModel.PageFormat.A4;
        seccion.PageSetup.TopMargin = Unit.FromCentimeter(2.5);
        seccion.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);
        seccion.PageSetup.LeftMargin = Unit.FromCentimeter(1.7);
        seccion.PageSetup.RightMargin = Unit.FromCentimeter(1.7);
        // The header and footer belong to the section, so they repeat on every page the section
        // spans.
        Encabezado(seccion);
        Pie(seccion);

        var titulo = seccion.AddParagraph(Textos.T("Aud.Titulo"));
        titulo.Format.Font.Size = 16;
        titulo.Format.Font.Bold = true;
        titulo.Format.SpaceAfter = Unit.FromMillimeter(2);

        // The entry count is passed as the single argument for the localized pattern.
        var cuenta = seccion.AddParagraph(Textos.T("Aud.Encontradas", [entradas.Count]));
        cuenta.Format.Font.Color = Tenue;
        cuenta.Format.SpaceAfter = Unit.FromMillimeter(5);

        foreach (var e in entradas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Anotacion(seccion, e);
        }

        return documento;
    }

    private static void Encabezado(Section seccion)
    {
        var tabla = seccion.Headers.Primary.AddTable();
        // 11 + 6.6 = 17.6 cm, which is the A4 width of 21 cm minus the two 1.7 cm margins, so the
        // header fills the text width.
        tabla.AddColumn(Unit.FromCentimeter(11));
        tabla.AddColumn(Unit.FromCentimeter(6.6));
        var fila = tabla.AddRow();
        fila.VerticalAlignment = VerticalAlignment.Center;
        var marca = fila.Cells[0].AddParagraph();
        marca.AddFormattedText("MIBETO", new MigraDocCore.DocumentObjectModel.Font { Size = 11, Bold = true, Color = Tinta });
        marca.AddLineBreak();
        marca.AddFormattedText(Textos.T("Aud.Titulo"), new MigraDocCore.DocumentObjectModel.Font { Size = 8, Color = Tenue });
        var derecha = fila.Cells[1].AddParagraph();
        derecha.Format.Alignment = ParagraphAlignment.Right;
        // This stamp is the moment the document is built, not the time of any entry.
        derecha.AddFormattedText(DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
            new MigraDocCore.DocumentObjectModel.Font { Size = 8, Color = Tenue });
    }

    private static void Pie(Section seccion)
    {
        var pie = seccion.Footers.Primary.AddParagraph();
        pie.Format.Alignment = ParagraphAlignment.Right;
        pie.Format.Font.Size = 8;
        pie.Format.Font.Color = Tenue;
        pie.AddText("Página ");
        // The renderer fills in the page and total-page fields, giving for example Página 3 de 12.
        pie.AddPageField();
        pie.AddText(" de ");
        pie.AddNumPagesField();
    }

    private static void Anotacion(Section seccion, AuditEntry e)
    {
        var encabezado = seccion.AddParagraph();
        encabezado.Format.SpaceBefore = Unit.FromMillimeter(4);
        encabezado.Format.SpaceAfter = Unit.FromMillimeter(1);
        // The heading is the sequence number (formatted with the invariant culture), the local
        // timestamp in current-culture format and the localized kind, separated by two spaces.
        encabezado.AddFormattedText(
            $"#{e.Sequence.ToString(CultureInfo.InvariantCulture)}  "
            + $"{e.Timestamp.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.CurrentCulture)}  "
            + Textos.T("Aud.Clase." + e.Kind),
            new MigraDocCore.DocumentObjectModel.Font { Size = 10, Bold = true, Color = Tinta });

        var cuerpo = seccion.AddParagraph();
        cuerpo.Format.Font.Size = 8;
        cuerpo.Format.Font.Color = Tenue;
        cuerpo.Format.SpaceAfter = Unit.FromMillimeter(2);
        cuerpo.AddText($"{e.QualifiedName}   ·   {e.RecordKey ?? string.Empty}   ·   "
                       + $"{e.LocalUser} / {e.IbmiUser}@{e.System}"
                       + (e.IsProduction ? "   ·   PRODUCCIÓN" : string.Empty));
        // Result goes on a line of its own, and only when it has visible text.
        if (!string.IsNullOrWhiteSpace(e.Result))
        {
            cuerpo.AddLineBreak();
            cuerpo.AddText(e.Result);
        }

        // The same ordinal union and sort as the Excel Fields sheet, so both outputs list fields
        // in the same order.
        var nombres = e.Before.Keys.Concat(e.After.Keys)
                       .Distinct(StringComparer.Ordinal)
                       .OrderBy(n => n, StringComparer.Ordinal)
                       .ToList();
        // An entry with no recorded fields ends after its summary, with no table.
        if (nombres.Count == 0)
        {
            return;
        }

        var tabla = seccion.AddTable();
        tabla.Borders.Width = 0.25;
        tabla.Borders.Color = new MigraDocCore.DocumentObjectModel.Color(213, 221, 231);
        // The columns take 4 + 6.5 + 6.5 = 17 cm, which fits inside the 17.6 cm text width.
        tabla.AddColumn(Unit.FromCentimeter(4));
        tabla.AddColumn(Unit.FromCentimeter(6.5));
        tabla.AddColumn(Unit.FromCentimeter(6.5));
        var cabecera = tabla.AddRow();
        cabecera.Shading.Color = FondoSuave;
        cabecera.Format.Font.Bold = true;
        cabecera.Format.Font.Size = 8;
        cabecera.Cells[0].AddParagraph(Textos.T("Aud.Detalle.Campo"));
        cabecera.Cells[1].AddParagraph(Textos.T("Aud.Detalle.Antes"));
        cabecera.Cells[2].AddParagraph(Textos.T("Aud.Detalle.Despues"));

        foreach (var nombre in nombres)
        {
            e.Before.TryGetValue(nombre, out var antes);
            e.After.TryGetValue(nombre, out var despues);
            // A row is highlighted only when both dictionaries hold data and the values differ. If
            // Before is empty, no row is highlighted, even though every value differs from null.
            var cambio = e.Before.Count > 0 && e.After.Count > 0
                         && !string.Equals(antes, despues, StringComparison.Ordinal);

            var fila = tabla.AddRow();
            fila.Format.Font.Size = 8;
            if (cambio)
            {
                fila.Shading.Color = FondoCambio;
                fila.Format.Font.Color = Cambio;
            }

            fila.Cells[0].AddParagraph(nombre);
            // A name that is missing from one side, or maps to null there, prints as «nulo».
            fila.Cells[1].AddParagraph(antes ?? "«nulo»");
            fila.Cells[2].AddParagraph(despues ?? "«nulo»");
        }
    }

    private static readonly MigraDocCore.DocumentObjectModel.Color Tinta = new(22, 32, 46);
    private static readonly MigraDocCore.DocumentObjectModel.Color Tenue = new(83, 98, 122);
    private static readonly MigraDocCore.DocumentObjectModel.Color Cambio = new(138, 90, 0);
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoCambio = new(255, 251, 240);
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoSuave = new(242, 245, 249);
}
