/*
 * Writes the audit entries to an Excel workbook on a background task. WriteAsync checks its
 * arguments, then Anotaciones and Campos each add a sheet to one shared workbook, and the workbook
 * is saved to the path only after both sheets are filled. Anotaciones writes one row per entry.
 * Campos writes one row per field name found in an entry's before or after values, so an entry can
 * take several rows or none. Both sheets use the same header styling, frozen header row,
 * autofilter and bounded column widths, and both check the token once per entry.
 */
using ClosedXML.Excel;

using MibeTo.Audit;
using MibeTo.Core.Localization;

namespace MibeTo.Reports;

/// <summary>
/// The same tracking log as <see cref="AuditPdfReport"/>, but in an
/// Excel file that can be sorted and filtered. Two sheets:
/// Annotations (a row per operation) and Fields (one per touched field,
/// with the before/after value).
/// </summary>
public static class AuditExcelReport
{
    /// <returns>Completed task when the file is written.</returns>
    public static Task WriteAsync(
        IReadOnlyList<AuditEntry> entries, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // If the token is cancelled before the task starts, or inside either sheet loop, the task
        // ends with OperationCanceledException. SaveAs is then never reached, so this call writes
        // no file.
        return Task.Run(() =>
        {
            using var workbook = new XLWorkbook();
            Anotaciones(workbook, entries, cancellationToken);
            Campos(workbook, entries, cancellationToken);
            workbook.SaveAs(path);
        }, cancellationToken);
    }

    private static void Anotaciones(XLWorkbook libro, IReadOnlyList<AuditEntry> entradas, CancellationToken cancellationToken)
    {
        var hoja = libro.Worksheets.Add("Anotaciones");
        string[] cabeceras =
        [
            "#",
            Textos.T("Aud.Col.Fecha"),
            Textos.T("Aud.Col.Que"),
            Textos.T("Aud.Col.Archivo"),
            Textos.T("Aud.Col.Registro"),
            Textos.T("Aud.Col.Usuario"),
            "IBM i",
            "Sistema",
            "Producción",
            Textos.T("Aud.Col.Resultado"),
            "Hash",
        ];
        for (var c = 0; c < cabeceras.Length; c++)
        {
            hoja.Cell(1, c + 1).Value = cabeceras[c];
        }

        var cabecera = hoja.Range(1, 1, 1, cabeceras.Length);
        cabecera.Style.Font.Bold = true;
        cabecera.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A2230");
        cabecera.Style.Font.FontColor = XLColor.FromHtml("#E6EDF5");

        for (var i = 0; i < entradas.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var e = entradas[i];
            // Row 1 holds the headers, so entry i goes to row i + 2; entry 0 lands on row 2.
            var fila = i + 2;
            hoja.Cell(fila, 1).Value = e.Sequence;
            hoja.Cell(fila, 2).Value = e.Timestamp.LocalDateTime;
            hoja.Cell(fila, 2).Style.DateFormat.Format = "dd/mm/yyyy hh:mm:ss";
            hoja.Cell(fila, 3).Value = Textos.T("Aud.Clase." + e.Kind);
            hoja.Cell(fila, 4).Value = e.QualifiedName;
            hoja.Cell(fila, 5).Value = e.RecordKey ?? string.Empty;
            hoja.Cell(fila, 6).Value = e.LocalUser;
            hoja.Cell(fila, 7).Value = e.IbmiUser;
            hoja.Cell(fila, 8).Value = e.System;
            hoja.Cell(fila, 9).Value = e.IsProduction ? "SÍ" : "NO";
            // The result text is used when present; when it is null, the name of the outcome value
            // is written instead.
            hoja.Cell(fila, 10).Value = e.Result ?? e.Outcome.ToString();
            hoja.Cell(fila, 11).Value = e.Hash;
        }

        hoja.SheetView.FreezeRows(1);
        hoja.RangeUsed()?.SetAutoFilter();
        // Widths are measured over rows 1 to 200 only and kept between 8 and 60, so longer values
        // further down do not widen a column.
        hoja.Columns().AdjustToContents(1, 200, 8, 60);
    }

    private static void Campos(XLWorkbook libro, IReadOnlyList<AuditEntry> entradas, CancellationToken cancellationToken)
    {
        var hoja = libro.Worksheets.Add("Campos");
        string[] cabeceras =
        [
            "#",
            Textos.T("Aud.Col.Fecha"),
            Textos.T("Aud.Col.Archivo"),
            Textos.T("Aud.Col.Registro"),
            Textos.T("Aud.Detalle.Campo"),
            Textos.T("Aud.Detalle.Antes"),
            Textos.T("Aud.Detalle.Despues"),
            "Cambió",
        ];
        for (var c = 0; c < cabeceras.Length; c++)
        {
            hoja.Cell(1, c + 1).Value = cabeceras[c];
        }

        var cabecera = hoja.Range(1, 1, 1, cabeceras.Length);
        cabecera.Style.Font.Bold = true;
        cabecera.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A2230");
        cabecera.Style.Font.FontColor = XLColor.FromHtml("#E6EDF5");

        // One counter runs across all entries because each entry can add any number of rows.
        var fila = 2;
        foreach (var e in entradas)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Field names are the ordinal union of both dictionaries, sorted ordinally. An entry
            // whose dictionaries are both empty adds no row.
            foreach (var nombre in e.Before.Keys
                                      .Concat(e.After.Keys)
                                      .Distinct(StringComparer.Ordinal)
                                      .OrderBy(n => n, StringComparer.Ordinal))
            {
                e.Before.TryGetValue(nombre, out var antes);
                e.After.TryGetValue(nombre, out var despues);
                // A field is marked only when both dictionaries hold data and the two values
                // differ ordinally. With Before {A:"1"} and After {A:"2", B:"x"}, A and B are both
                // marked because B's before value is null; with an empty Before, nothing is
                // marked.
                var cambio = e.Before.Count > 0 && e.After.Count > 0
                             && !string.Equals(antes, despues, StringComparison.Ordinal);

                hoja.Cell(fila, 1).Value = e.Sequence;
                hoja.Cell(fila, 2).Value = e.Timestamp.LocalDateTime;
                hoja.Cell(fila, 2).Style.DateFormat.Format = "dd/mm/yyyy hh:mm:ss";
                hoja.Cell(fila, 3).Value = e.QualifiedName;
                hoja.Cell(fila, 4).Value = e.RecordKey ?? string.Empty;
                hoja.Cell(fila, 5).Value = nombre;
                // A name that is missing from one side, or maps to null there, is shown as «nulo».
                hoja.Cell(fila, 6).Value = antes ?? "«nulo»";
                hoja.Cell(fila, 7).Value = despues ?? "«nulo»";
                hoja.Cell(fila, 8).Value = cambio ? "SÍ" : string.Empty;
                if (cambio)
                {
                    hoja.Range(fila, 5, fila, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF7E6");
                }

                fila++;
            }
        }

        hoja.SheetView.FreezeRows(1);
        hoja.RangeUsed()?.SetAutoFilter();
        hoja.Columns().AdjustToContents(1, 200, 8, 60);
    }
}
