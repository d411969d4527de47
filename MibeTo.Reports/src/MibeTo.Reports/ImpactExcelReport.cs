/*
 * Builds an .xlsx workbook from an impact analysis and an optional plan, with one worksheet per
 * area, and writes it to disk. Save creates the workbook and calls the sheet builders in a fixed
 * order, which is the order the tabs appear in: Resumen, Cambios, Programas, Dependientes,
 * Consultas, then Plan and Script. Cambios, Dependientes and Consultas are left out when their
 * collections are empty, and the last two sheets are added only when a plan is given. Each table
 * sheet gets its titles on row 1 from Header and its data from row 2. Freeze runs last so that
 * column sizing and the filter range cover the rows already written.
 */
using ClosedXML.Excel;
using MibeTo.Impact;
using MibeTo.Impact.Model;

namespace MibeTo.Reports;

/// <summary>
/// Exporta el análisis de impacto a Excel (.xlsx) con ClosedXML, un libro de varias hojas:
/// el resumen, los cambios, los programas, los objetos dependientes, las consultas y el plan
/// completo, con el script concatenado en la última hoja para poder pasárselo al DBA sin
/// arrastrar los informes.
/// </summary>
/// <remarks>
/// Cabeceras en gris muy oscuro con texto claro, primera fila congelada y filtros
/// automáticos en todas las tablas.
/// </remarks>
public sealed class ImpactExcelReport
{
    /// <summary>Genera el libro. El resultado se guarda en <paramref name="path"/>.</summary>
    public void Save(ImpactAnalysis analysis, ImpactPlan? plan, string path)
    {
        // Bad arguments throw here, before any workbook exists, so no partial file is ever
        // created.
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The using declaration disposes the workbook when Save ends, whether SaveAs succeeds or
        // throws.
        using var workbook = new XLWorkbook();

        Summary(workbook, analysis);
        Changes(workbook, analysis);
        Programs(workbook, analysis);
        Dependents(workbook, analysis);
        Queries(workbook, analysis);

        if (plan is not null)
            Plan(workbook, plan);

        // For a bare file name such as "impacto.xlsx" the directory is empty, so no folder is
        // created and the file goes to the current directory. CreateDirectory does nothing if the
        // folder already exists.
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            System.IO.Directory.CreateDirectory(directory);

        workbook.SaveAs(path);
    }

    private static void Summary(XLWorkbook book, ImpactAnalysis analysis)
    {
        var sheet = book.Worksheets.Add("Resumen");
        // The local Pair captures and advances this counter. The plain row++ and row += 2 steps
        // elsewhere leave blank separator rows between blocks.
        var row = 1;

        void Pair(string label, string value)
        {
            sheet.Cell(row, 1).Value = label;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).Value = value;
            row++;
        }

        sheet.Cell(row, 1).Value = "Análisis de impacto";
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 16;
        // The title takes row 1 and row 2 stays blank, so the first pair lands on row 3.
        row += 2;

        Pair("Tabla", analysis.Request.QualifiedTable);
        Pair("Sistema", analysis.SystemName);
        Pair("Usuario", analysis.UserName);
        Pair("Fecha", analysis.RunAt.ToString("dd/MM/yyyy HH:mm"));
        Pair("Bibliotecas analizadas", string.Join(", ", analysis.Request.Libraries));
        Pair("Programas revisados", analysis.ProgramsScanned.ToString("N0"));
        Pair("Tiempo", analysis.ElapsedText);
        row++;
        Pair("Veredicto", analysis.LevelText);
        Pair("Resumen", analysis.Summary);
        row++;

        // Format and NewLevelId may be null; an em dash is shown instead of an empty cell.
        Pair("Formato de registro", analysis.Format?.Format ?? "—");
        Pair("Huella actual", analysis.Format?.LevelId ?? "—");
        Pair("Huella nueva", analysis.NewLevelId ?? "—");
        Pair("¿Huella estimada?", analysis.LevelIdEstimated ? "Sí" : "No");
        row++;

        Pair("Lógicos, vistas e índices", analysis.DependentCount.ToString("N0"));
        Pair("Programas a recompilar", analysis.RecompileCount.ToString("N0"));
        Pair("Programas SQL a revisar", analysis.ReviewCount.ToString("N0"));
        Pair("Consultas guardadas", analysis.QueryCount.ToString("N0"));
        Pair("Ya rotos hoy", analysis.AlreadyBrokenCount.ToString("N0"));
        Pair("Sin fuente localizable", analysis.MissingSourceCount.ToString("N0"));

        // The Avisos block is written only when there are warnings. Each warning takes its own row
        // in column A, wrapped to that column's width.
        if (analysis.Warnings.Count > 0)
        {
            row++;
            sheet.Cell(row, 1).Value = "Avisos";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;
            foreach (var warning in analysis.Warnings)
            {
                sheet.Cell(row, 1).Value = warning;
                sheet.Cell(row, 1).Style.Alignment.WrapText = true;
                row++;
            }
        }

        // Widths are fixed here because this sheet is not passed to Freeze, so it has no frozen
        // row, filter or autofit.
        sheet.Column(1).Width = 30;
        sheet.Column(2).Width = 90;
    }

    private static void Changes(XLWorkbook book, ImpactAnalysis analysis)
    {
        // With no changes in the request, the Cambios sheet is not created at all.
        if (analysis.Request.Changes.Count == 0)
            return;

        var sheet = book.Worksheets.Add("Cambios");
        Header(sheet, "Gravedad", "Sentencia", "Qué significa");

        var row = 2;
        foreach (var change in analysis.Request.Changes)
        {
            sheet.Cell(row, 1).Value = change.SeverityText;
            sheet.Cell(row, 2).Value = change.Sql;
            sheet.Cell(row, 3).Value = change.Description;

            // Only destructive changes get the bold dark red severity cell; all other severities
            // stay plain.
            if (change.Severity == ImpactSeverity.Destructive)
            {
                sheet.Cell(row, 1).Style.Font.FontColor = XLColor.DarkRed;
                sheet.Cell(row, 1).Style.Font.Bold = true;
            }

            row++;
        }

        // The column count passed to Freeze must match the number of header titles, or the filter
        // and autofit will miss columns or take in extra ones.
        Freeze(sheet, 3);
    }

    private static void Programs(XLWorkbook book, ImpactAnalysis analysis)
    {
        var sheet = book.Worksheets.Add("Programas");
        Header(sheet, "Programa", "Biblioteca", "Tipo objeto", "Lenguaje", "Abre", "Uso", "Huella compilada",
                      "Compilado", "Fuente", "Ubicación del fuente", "Acción", "Por qué");

        var row = 2;
        foreach (var affected in analysis.Programs)
        {
            sheet.Cell(row, 1).Value = affected.Reference.Name;
            sheet.Cell(row, 2).Value = affected.Reference.Library;
            sheet.Cell(row, 3).Value = affected.Reference.ObjectType;
            sheet.Cell(row, 4).Value = affected.Reference.SourceType ?? string.Empty;
            sheet.Cell(row, 5).Value = affected.OpensText;
            sheet.Cell(row, 6).Value = affected.Reference.UsageText;
            sheet.Cell(row, 7).Value = affected.Reference.CompiledLevelId ?? string.Empty;
            sheet.Cell(row, 8).Value = affected.Reference.CompiledAt?.ToString("yyyy-MM-dd") ?? string.Empty;
            sheet.Cell(row, 9).Value = affected.Source.StateText;
            sheet.Cell(row, 10).Value = affected.Source.Display;
            sheet.Cell(row, 11).Value = affected.ActionText;
            sheet.Cell(row, 12).Value = affected.Explanation;

            // Only column 11 (Acción) is coloured: bold dark red for AlreadyBroken or
            // CannotRecompile, dark orange for Review, and default styling for any other action.
            if (affected.Action is ProgramAction.AlreadyBroken or ProgramAction.CannotRecompile)
            {
                sheet.Cell(row, 11).Style.Font.FontColor = XLColor.DarkRed;
                sheet.Cell(row, 11).Style.Font.Bold = true;
            }
            else if (affected.Action == ProgramAction.Review)
            {
                sheet.Cell(row, 11).Style.Font.FontColor = XLColor.DarkOrange;
            }

            row++;
        }

        Freeze(sheet, 12);
    }

    private static void Dependents(XLWorkbook book, ImpactAnalysis analysis)
    {
        if (analysis.Dependents.Count == 0)
            return;

        var sheet = book.Worksheets.Add("Dependientes");
        Header(sheet, "Objeto", "Biblioteca", "Clase", "Formato", "Huella", "Huella nueva", "Hereda el formato", "Registros");

        var row = 2;
        foreach (var dependent in analysis.Dependents)
        {
            sheet.Cell(row, 1).Value = dependent.Name;
            sheet.Cell(row, 2).Value = dependent.Library;
            sheet.Cell(row, 3).Value = dependent.KindText;
            sheet.Cell(row, 4).Value = dependent.Format ?? string.Empty;
            sheet.Cell(row, 5).Value = dependent.LevelId ?? string.Empty;
            sheet.Cell(row, 6).Value = dependent.NewLevelId ?? string.Empty;
            sheet.Cell(row, 7).Value = dependent.SharesFormat ? "Sí" : "No";
            sheet.Cell(row, 8).Value = dependent.RecordCount;
            row++;
        }

        // Eight columns, matching the eight titles passed to Header above.
        Freeze(sheet, 8);
    }

    private static void Queries(XLWorkbook book, ImpactAnalysis analysis)
    {
        if (analysis.Queries.Count == 0)
            return;

        var sheet = book.Worksheets.Add("Consultas");
        Header(sheet, "Consulta", "Biblioteca", "Descripción");

        var row = 2;
        foreach (var query in analysis.Queries)
        {
            sheet.Cell(row, 1).Value = query.Name;
            sheet.Cell(row, 2).Value = query.Library;
            sheet.Cell(row, 3).Value = query.Text ?? string.Empty;
            row++;
        }

        Freeze(sheet, 3);
    }

    private static void Plan(XLWorkbook book, ImpactPlan plan)
    {
        // The plan steps table uses the same layout as the other sheets: header on row 1, one step
        // per row from row 2.
        var sheet = book.Worksheets.Add("Plan");
        Header(sheet, "Paso", "Título", "Detalle");

        var row = 2;
        foreach (var step in plan.Steps)
        {
            sheet.Cell(row, 1).Value = step.NumberText;
            sheet.Cell(row, 2).Value = step.Title;
            sheet.Cell(row, 3).Value = step.Detail;
            row++;
        }

        Freeze(sheet, 3);

        // El script va en su propia hoja, completo, una sentencia por fila.
        var script = book.Worksheets.Add("Script");
        var line = 1;
        // Each text line of the script becomes one row, starting at row 1 with no header, so a
        // statement written over several lines fills several rows. Splitting on '\n' and trimming
        // '\r' handles both LF and CRLF output.
        foreach (var sql in plan.Script.ToScript().Split('\n'))
            script.Cell(line++, 1).Value = sql.TrimEnd('\r');

        script.Column(1).Width = 120;
        // The monospaced font is set on the whole sheet, so it also covers any cells added later.
        script.Style.Font.FontName = "Consolas";
    }

    private static void Header(IXLWorksheet sheet, params string[] titles)
    {
        // titles[i] goes to column i + 1 on row 1; three titles fill A1:C1.
        for (var i = 0; i < titles.Length; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            cell.Value = titles[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#16202E");
            cell.Style.Font.FontColor = XLColor.White;
        }
    }

    private static void Freeze(IXLWorksheet sheet, int columns)
    {
        // Only rows 1 to 200 are measured, and each width is kept between 12 and 70, so long SQL
        // or explanations cannot make a column grow without limit.
        sheet.Columns(1, columns).AdjustToContents(1, 200, 12, 70);
        sheet.SheetView.FreezeRows(1);
        // The autofilter runs from A1 to the last used row across the given columns. For example,
        // five programs fill rows 2 to 6, giving A1:L6. The null fallback and Math.Max keep the
        // range at least at row 1.
        sheet.Range(1, 1, Math.Max(1, sheet.LastRowUsed()?.RowNumber() ?? 1), columns).SetAutoFilter();
    }
}
