using System.Globalization;
using MibeTo.AppAnalysis.Dashboard;

namespace MibeTo.Reports;

/// <summary>
/// Colores y formato de cifras del análisis: cada tono, gravedad y serie se pinta igual en todas
/// las gráficas y en el informe, y cada unidad se escribe igual.
/// </summary>
public static class AnalysisPalette
{
    /// <summary>Colores de las series de una gráfica agrupada, por índice de acento.</summary>
    private static readonly string[] Acentos = ["#2F6FB5", "#C98A2B", "#4A9A8F", "#8E6CB5", "#B5593F", "#6E8C4A"];

    /// <summary>
    /// Order matters: each index is one more division by 1024 than the one before.
    /// </summary>
    private static readonly string[] UnidadesDeBytes = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>Color de una porción: el de su tono.</summary>
    public static string ColorOf(ChartSlice slice)
    {
        // Checked here because the tone overload cannot receive null: ChartTone is an enum.
        ArgumentNullException.ThrowIfNull(slice);
        return ColorOf(slice.Tone);
    }

    /// <summary>Color de un tono, en "#RRGGBB".</summary>
    public static string ColorOf(ChartTone tone) => tone switch
    {
        ChartTone.Good => "#1E9E57",
        ChartTone.Warning => "#C98A2B",
        ChartTone.Bad => "#B5593F",
        ChartTone.Unknown => "#8A8A8A",
        _ => "#45788C",
    };

    /// <summary>Color de la gravedad de un hallazgo.</summary>
    public static string ColorOf(FindingSeverity severity) => severity switch
    {
        FindingSeverity.Serious => "#B5593F",
        FindingSeverity.Warning => "#C98A2B",
        _ => "#45788C",
    };

    /// <summary>Color de la serie con el acento dado; los acentos se repiten en círculo.</summary>
    public static string Accent(int accent) => Acentos[((accent % Acentos.Length) + Acentos.Length) % Acentos.Length];

    /// <summary>
    /// La cifra con su unidad: cuentas, filas y líneas sin decimales; bytes en la unidad que
    /// corresponda (base 1024); una proporción (0 a 1) como porcentaje.
    /// </summary>
    public static string Format(double value, ChartUnit unit, CultureInfo culture) => unit switch
    {
        ChartUnit.Bytes => Bytes(value, culture, "N1"),
        ChartUnit.Ratio => value.ToString("P1", culture),
        _ => value.ToString("N0", culture),
    };

    /// <summary>La cifra abreviada para las marcas de un eje: 1,2 k, 3,4 M, 12 GB, 40 %.</summary>
    public static string FormatCompact(double value, ChartUnit unit, CultureInfo culture)
    {
        // Only bytes use base 1024. Every other unit is abbreviated in steps of 1000 below.
        switch (unit)
        {
            case ChartUnit.Bytes:
                return Bytes(value, culture, "0.#");
            case ChartUnit.Ratio:
                return value.ToString("P0", culture);
        }

        // The absolute value picks the suffix, so negatives are abbreviated too: -1500 gives "-1.5
        // k".
        var absoluto = Math.Abs(value);
        return absoluto switch
        {
            >= 1_000_000_000 => (value / 1_000_000_000).ToString("0.#", culture) + " G",
            >= 1_000_000 => (value / 1_000_000).ToString("0.#", culture) + " M",
            >= 1_000 => (value / 1_000).ToString("0.#", culture) + " k",
            _ => value.ToString("0.#", culture),
        };
    }

    private static string Bytes(double value, CultureInfo culture, string formato)
    {
        var indice = 0;
        // The loop stops at the last unit, so anything past TB stays in TB: 5 × 1024⁴ TB prints as
        // "5,120.0 TB" with "N1".
        while (Math.Abs(value) >= 1024 && indice < UnidadesDeBytes.Length - 1)
        {
            value /= 1024;
            indice++;
        }

        // Values under 1024 stay in bytes and always print without decimals, whatever the format:
        // 512 gives "512 B". Larger ones use the given format: 1536 with "N1" gives "1.5 KB".
        return (indice == 0 ? value.ToString("N0", culture) : value.ToString(formato, culture)) + " " + UnidadesDeBytes[indice];
    }
}
