using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;

using ClosedXML.Excel;

using MibeTo.Core.Abstractions;

namespace MibeTo.Reports;

/// <summary>
/// Data exporter: CSV, Excel, JSON and XML from a single
/// <see cref="Db2QueryResult"/>, without binding to any UI technology.
///
/// Contract: every <c>Export*Async</c> method receives the ALREADY executed
/// result and writes it to the path supplied by the caller. Headers come from
/// <see cref="Db2QueryResult.Columns"/> and rows from
/// <see cref="Db2QueryResult.Rows"/>; therefore nothing is re-queried.
///
/// Text output is written as UTF-8 and, if the target folder does not exist,
/// it is created automatically before writing. SQL NULL values are NEVER
/// written literally: CSV emits an empty field, JSON emits <c>null</c> and
/// XML marks the element with a <c>nulo</c> attribute.
/// </summary>
public sealed class DataExporter
{
    /// <summary>Maximum data rows an .xlsx sheet can hold below its single header row.</summary>
    public const int ExcelMaxRows = 1_048_575;

    /// <summary>
    /// Writes the result as CSV (UTF-8 + BOM, RFC 4180 field quoting) with
    /// <paramref name="separator"/>-delimited fields; configurable so it
    /// opens correctly in both comma-decimal and dot-decimal spreadsheet
    /// locales.
    /// </summary>
    public static async Task ExportCsvAsync(
        Db2QueryResult result,
        string path,
        char separator = ';',
        bool includeHeaders = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        EnsureDirectory(path);

        // The BOM lets spreadsheet applications detect UTF-8 instead of guessing a legacy code
        // page. append: false overwrites any existing file.
        await using var writer = new StreamWriter(path, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        if (includeHeaders)
        {
            // Column names are escaped like data, so a separator inside a name cannot shift the
            // header out of line with the data.
            var headers = string.Join(separator, result.Columns.Select(c => EscapeCsv(c.Name, separator)));
            await writer.WriteLineAsync(headers).ConfigureAwait(false);
        }

        foreach (var row in result.Rows)
        {
            // Cancellation is checked once per row. Rows already written stay in the file when the
            // exception unwinds.
            cancellationToken.ThrowIfCancellationRequested();

            // Every value goes through FormatValue and then escaping. NULL becomes an empty field,
            // so "a;;c" has a null middle column.
            var fields = row.Values.Select(v => EscapeCsv(FormatValue(v), separator));
            await writer.WriteLineAsync(string.Join(separator, fields)).ConfigureAwait(false);
        }

        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the result as .xlsx with a frozen and filtered header row
    /// followed by the data. Only the first <see cref="ExcelMaxRows"/> data
    /// rows (1 048 575) are written; rows beyond Excel's ceiling are dropped.
    /// </summary>
    public static Task ExportExcelAsync(
        Db2QueryResult result,
        string path,
        string sheetName = "Datos",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        EnsureDirectory(path);

        // ClosedXML builds and saves synchronously, so the work runs on the thread pool. The token
        // passed here only stops a task that has not started yet. The loop below checks it once
        // per row.
        return Task.Run(() =>
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add(SanitizeSheetName(sheetName));

            // Headers.
            for (var c = 0; c < result.Columns.Count; c++)
            {
                // Excel rows and columns are 1-based, and row 1 holds the headers.
                worksheet.Cell(1, c + 1).Value = result.Columns[c].Name;
            }

            // A range needs at least one column. With zero columns this styles A1 alone.
            var headerRange = worksheet.Range(1, 1, 1, Math.Max(1, result.Columns.Count));
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1A2230");
            headerRange.Style.Font.FontColor = XLColor.FromHtml("#E6EDF5");

            // Data (bounded by the Excel ceiling).
            var maxRows = Math.Min(result.Rows.Count, ExcelMaxRows);
            for (var r = 0; r < maxRows; r++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var values = result.Rows[r].Values;
                for (var c = 0; c < values.Length; c++)
                {
                    // Data row r goes to sheet row r + 2, because row 1 is the header. Row 0 lands
                    // in row 2.
                    SetCellValue(worksheet.Cell(r + 2, c + 1), values[c]);
                }
            }

            // With no columns the sheet is left without a freeze or filter. AdjustToContents
            // measures rows 1–200 only and keeps widths between 8 and 60.
            if (result.Columns.Count > 0)
            {
                worksheet.SheetView.FreezeRows(1);
                // RangeUsed returns null when no cell has content.
                worksheet.RangeUsed()?.SetAutoFilter();
                worksheet.Columns().AdjustToContents(1, 200, 8, 60);
            }

            workbook.SaveAs(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the result as a JSON array of objects keyed by column name
    /// (values emitted as native JSON types when the CLR type is known,
    /// strings otherwise).
    /// </summary>
    public static async Task ExportJsonAsync(
        Db2QueryResult result,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        EnsureDirectory(path);

        var options = new JsonWriterOptions { Indented = true };

        // File.Create truncates an existing file. Utf8JsonWriter emits UTF-8 without a BOM.
        await using var stream = File.Create(path);
        await using var writer = new Utf8JsonWriter(stream, options);

        writer.WriteStartArray();

        foreach (var row in result.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            writer.WriteStartObject();

            // Only the positions present in both lists are written. 3 columns with 2 values yields
            // 2 properties.
            var count = Math.Min(result.Columns.Count, row.Values.Length);
            for (var c = 0; c < count; c++)
            {
                WriteJsonValue(writer, result.Columns[c].Name, row.Values[c]);
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one property inside an object already opened by the caller:
    /// CLR <c>bool</c> and numeric types stay native JSON (so consumers can
    /// operate on them), <see cref="DBNull"/> becomes JSON <c>null</c> and
    /// everything else goes through <see cref="FormatValue"/> as a string.
    /// </summary>
    private static void WriteJsonValue(Utf8JsonWriter writer, string name, object value)
    {
        switch (value)
        {
            case null or DBNull:
                writer.WriteNull(name);
                break;

            case bool b:
                writer.WriteBoolean(name, b);
                break;

            // Each of these types fits in a long. ulong is not listed, so it falls to the default
            // branch and is written as a string.
            case byte or sbyte or short or ushort or int or uint or long:
                writer.WriteNumber(name, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;

            case decimal d:
                writer.WriteNumber(name, d);
                break;

            // A float is widened to double first. 0.1f is written as 0.10000000149011612.
            case float or double:
                writer.WriteNumber(name, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;

            default:
                writer.WriteString(name, FormatValue(value));
                break;
        }
    }

    /// <summary>
    /// Writes the result as XML with an XML-safe element name per column
    /// (<see cref="XmlConvert.EncodeLocalName"/>), one <paramref name="rowName"/>
    /// element per row and UTF-8 output without BOM. SQL NULL values carry a
    /// <c>nulo="true"</c> attribute plus an empty element so a null value is
    /// never indistinguishable from an empty string.
    /// </summary>
    public static async Task ExportXmlAsync(
        Db2QueryResult result,
        string path,
        string rootName = "datos",
        string rowName = "registro",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);

        EnsureDirectory(path);

        // Async = true is required, or the *Async writer calls below throw
        // InvalidOperationException.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Async = true,
        };

        // EncodeLocalName escapes characters that are invalid in a name. "ORDER ID" becomes
        // "ORDER_x0020_ID". It returns null only for a null name, hence the fallback.
        var columnNames = result.Columns
            .Select(c => XmlConvert.EncodeLocalName(c.Name) ?? "columna")
            .ToArray();

        await using var writer = XmlWriter.Create(path, settings);

        await writer.WriteStartDocumentAsync().ConfigureAwait(false);
        await writer.WriteStartElementAsync(null, XmlConvert.EncodeLocalName(rootName), null).ConfigureAwait(false);

        foreach (var row in result.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await writer.WriteStartElementAsync(null, XmlConvert.EncodeLocalName(rowName), null).ConfigureAwait(false);

            var count = Math.Min(columnNames.Length, row.Values.Length);
            for (var c = 0; c < count; c++)
            {
                await writer.WriteStartElementAsync(null, columnNames[c], null).ConfigureAwait(false);

                // A null gets only the attribute, while an empty string gets no attribute. Both
                // produce an element with no content.
                if (row.Values[c] is null or DBNull)
                {
                    await writer.WriteAttributeStringAsync(null, "nulo", null, "true").ConfigureAwait(false);
                }
                else
                {
                    // WriteStringAsync escapes markup characters such as < and &.
                    await writer.WriteStringAsync(FormatValue(row.Values[c])).ConfigureAwait(false);
                }

                await writer.WriteEndElementAsync().ConfigureAwait(false);
            }

            await writer.WriteEndElementAsync().ConfigureAwait(false);
        }

        await writer.WriteEndElementAsync().ConfigureAwait(false);
        await writer.WriteEndDocumentAsync().ConfigureAwait(false);
        await writer.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one CLR cell value using its native Excel type (string,
    /// boolean, number or date) when it is known, falling back to the
    /// invariant string form otherwise. A null reference leaves the cell
    /// untouched.
    /// </summary>
    private static void SetCellValue(IXLCell cell, object value)
    {
        switch (value)
        {
            // A null reference leaves the cell blank. DBNull reaches the default branch, and
            // FormatValue turns it into an empty string.
            case null:
                break;

            case string s:
                cell.Value = s;
                break;

            case bool b:
                cell.Value = b;
                break;

            // Excel stores every number as a double. sbyte, ushort, uint and ulong are not listed
            // here, so they are written as text through FormatValue.
            case int or long or short or byte:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                break;

            case decimal d:
                cell.Value = d;
                break;

            case double or float:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                break;

            case DateTime dt:
                cell.Value = dt;
                // In Excel format codes, "mm" right after "hh" means minutes, while the first "mm"
                // means month.
                cell.Style.DateFormat.Format = "dd/mm/yyyy hh:mm:ss";
                break;

            case DateOnly dateOnly:
                // Midnight is used so Excel stores a true date serial rather than text.
                cell.Value = dateOnly.ToDateTime(TimeOnly.MinValue);
                cell.Style.DateFormat.Format = "dd/mm/yyyy";
                break;

            case TimeOnly timeOnly:
                // Written as text, so Excel will not treat it as a time value.
                cell.Value = timeOnly.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                break;

            case byte[] binary:
                // Only the length is shown here, while the CSV, JSON and XML outputs carry the hex
                // form.
                cell.Value = $"(binario, {binary.Length} byte(s))";
                break;

            default:
                cell.Value = FormatValue(value);
                break;
        }
    }

    /// <summary>
    /// Standard textual representation for export: bools as 1/0,
    /// <see cref="DateTime"/> as ISO-8601 with locale-free digits and no
    /// trailing zero fraction, numbers via the invariant culture and binary
    /// data as hexadecimal.
    /// </summary>
    public static string FormatValue(object value) => value switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.'),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        decimal m => m.ToString(CultureInfo.InvariantCulture),
        double or float => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
        byte[] bytes => Convert.ToHexString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>
    /// RFC 4180 escaping: fields containing the separator, a double quote or
    /// a line break are wrapped in double quotes with inner quotes doubled.
    /// </summary>
    private static string EscapeCsv(string value, char separator)
    {
        // A carriage return alone also forces quoting. With ';' as the separator, a"b becomes
        // "a""b".
        var needsQuoting = value.Contains(separator, StringComparison.Ordinal)
            || value.Contains('"', StringComparison.Ordinal)
            || value.Contains('\n', StringComparison.Ordinal)
            || value.Contains('\r', StringComparison.Ordinal);

        return needsQuoting
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }

    /// <summary>Excel rejects sheet names over 31 chars or containing : \ / ? * [ ].</summary>
    private static string SanitizeSheetName(string name)
    {
        char[] invalid = [':', '\\', '/', '?', '*', '[', ']'];
        // Characters are replaced before the length cut, so the result stays at most 31
        // characters. "Q1/Q2" becomes "Q1_Q2".
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());

        if (clean.Length > 31)
        {
            clean = clean[..31];
        }

        // Excel rejects a blank sheet name, so the default takes its place.
        return string.IsNullOrWhiteSpace(clean) ? "Datos" : clean;
    }

    private static void EnsureDirectory(string path)
    {
        // A bare file name has no directory part and is written to the current directory.
        // CreateDirectory also creates intermediate folders and does nothing if the folder exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
