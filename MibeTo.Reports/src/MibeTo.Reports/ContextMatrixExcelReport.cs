using ClosedXML.Excel;

namespace MibeTo.Reports;

/// <summary>
/// The usage matrix between programs and the files they work with, on Excel.
/// </summary>
public static class ContextMatrixExcelReport
{
    public static void Write(
        string path,
        string library,
        DateTime asOf,
        IReadOnlyList<string> programs,
        IReadOnlyList<(string File, IReadOnlyList<string> Letters)> rows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(programs);
        ArgumentNullException.ThrowIfNull(rows);

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Matriz");

        // The date goes in the sheet itself: the matrix is read outside the
        // application that produced it, and the situation is what dates it.
        sheet.Cell(1, 1).Value = $"{library} — datos al {asOf:g}";
        sheet.Cell(1, 1).Style.Font.Bold = true;

        sheet.Cell(2, 1).Value = "Archivo";
        sheet.Cell(2, 1).Style.Font.Bold = true;

        for (var p = 0; p < programs.Count; p++)
        {
            // Programs run along row 2 from column 2. The rotated text lets the 4.5-wide columns
            // hold long names.
            var title = sheet.Cell(2, p + 2);
            title.Value = programs[p];
            title.Style.Font.Bold = true;
            title.Style.Alignment.TextRotation = 90;
        }

        for (var r = 0; r < rows.Count; r++)
        {
            var (file, letters) = rows[r];

            sheet.Cell(r + 3, 1).Value = file;

            // Letters line up with programs by index. Missing trailing entries leave cells empty,
            // and entries beyond the program count are ignored.
            for (var p = 0; p < letters.Count && p < programs.Count; p++)
            {
                // An empty entry leaves the cell blank and unfilled.
                if (letters[p].Length == 0)
                {
                    continue;
                }

                var cell = sheet.Cell(r + 3, p + 2);
                cell.Value = letters[p];
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // S, A and B are the combinations that change data: colour makes
                // them stand out before reading the letters one by one.
                if (letters[p].Contains('S', StringComparison.Ordinal)
                    || letters[p].Contains('A', StringComparison.Ordinal)
                    || letters[p].Contains('B', StringComparison.Ordinal))
                {
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F4D9D2");
                }
            }
        }

        sheet.Column(1).Width = 18;
        for (var p = 0; p < programs.Count; p++)
        {
            sheet.Column(p + 2).Width = 4.5;
        }

        // Keeps the title, the header row and the file-name column visible while scrolling.
        sheet.SheetView.FreezeRows(2);
        sheet.SheetView.FreezeColumns(1);

        var key = workbook.Worksheets.Add("Leyenda");
        key.Cell(1, 1).Value = "Letra";
        key.Cell(1, 2).Value = "Significado";
        key.Range(1, 1, 1, 2).Style.Font.Bold = true;

        (string Letter, string Meaning)[] legend =
        [
            ("E", "Entrada: el programa lee el archivo"),
            ("S", "Salida: el programa escribe en el archivo"),
            ("A", "Actualización: el programa cambia registros"),
            ("B", "Borrado: el programa borra registros"),
        ];

        for (var i = 0; i < legend.Length; i++)
        {
            key.Cell(i + 2, 1).Value = legend[i].Letter;
            key.Cell(i + 2, 2).Value = legend[i].Meaning;
        }

        key.Column(2).Width = 48;

        workbook.SaveAs(path);
    }
}
