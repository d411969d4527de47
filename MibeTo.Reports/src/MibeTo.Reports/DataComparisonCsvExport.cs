using System.Globalization;
using System.Text;
using MibeTo.Compare.DataComparison;

namespace MibeTo.Reports;

/// <summary>
/// One difference per line in CSV, to open in Excel.
/// </summary>
/// <remarks>
/// Writes while going through the differences instead of holding the whole list in
/// memory: both members of a file can hold millions of rows.
///
/// Excel reads the separator from the system's regional settings. In the Spanish
/// locale that is the semicolon, so that is the one used here — with a comma each
/// line ends up in a single column.
/// </remarks>
public sealed class DataComparisonCsvExport
{
    private readonly char _separator;

    public DataComparisonCsvExport(char separator = ';')
    {
        _separator = separator;
    }

    /// <summary>
    /// Goes through <paramref name="rows"/> and writes one line per real difference.
    /// </summary>
    public async Task<long> SaveAsync(
        DataComparisonResult result,
        string path,
        IAsyncEnumerable<DataDifferenceRow> rows,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(rows);

        // Without a key declared there is nothing to name the column after.
        var keyFields = result.KeyFields.Count > 0 ? result.KeyFields : ["RRN"];

        // Encoding.UTF8 writes a BOM, which Excel uses to recognise UTF-8. Without it, accented
        // text is misread.
        await using var stream = new StreamWriter(path, append: false, Encoding.UTF8);

        // With keys CLI and NUM the header is "Tipo de diferencia;CLI;NUM;Campo;Valor en el
        // origen;Valor en el destino".
        await stream.WriteLineAsync(Linea(["Tipo de diferencia", .. keyFields, "Campo", "Valor en el origen", "Valor en el destino"]))
            .ConfigureAwait(false);

        long escritas = 0;

        await foreach (var difference in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Each changed field becomes a line of its own. A row with three differing fields
            // writes three lines, and the count returned is lines, not rows.
            foreach (var field in difference.Flatten())
            {
                var line = new List<string> { difference.KindText };

                foreach (var name in keyFields)
                {
                    // The key is matched by name without regard to case. A key field the row lacks
                    // writes an empty cell, so the columns stay aligned.
                    line.Add(difference.Key.FirstOrDefault(k => string.Equals(k.Field, name, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty);
                }

                line.Add(field.FieldName);
                line.Add(field.SourceText);
                line.Add(field.TargetText);

                await stream.WriteLineAsync(Linea(line)).ConfigureAwait(false);
                escritas++;
            }
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        return escritas;
    }

    /// <summary>
    /// Suggested file name: file, both libraries, and local date and time.
    /// </summary>
    public static string SuggestedName(DataComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Minute precision and the invariant culture keep the name free of culture-specific
        // characters. The name carries no extension.
        return $"DATOS_{result.Request.FileName}_{result.Request.SourceLibrary}_vs_{result.Request.TargetLibrary}_" +
               result.ComparedAt.ToLocalTime().ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
    }

    private string Linea(IReadOnlyList<string> valores)
        => string.Join(_separator, valores.Select(Escapar));

    private string Escapar(string valor)
    {
        // Null and empty both become an empty field, so the CSV cannot tell them apart.
        if (string.IsNullOrEmpty(valor))
        {
            return string.Empty;
        }

        // Quotes only when the value needs them.
        if (valor.Contains(_separator) || valor.Contains('"', StringComparison.Ordinal)
            || valor.Contains('\n', StringComparison.Ordinal) || valor.Contains('\r', StringComparison.Ordinal))
        {
            return "\"" + valor.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        return valor;
    }
}
