using MibeTo.Core.Localization;

namespace MibeTo.Reports;

/// <summary>
/// What to put in an analysis report and how. Each part that is rendered
/// can be switched on or off on its own.
/// </summary>
public sealed record AnalysisReportOptions
{
    /// <summary>Language of the document.</summary>
    public Idioma Language { get; init; }

    /// <summary>Paper size. A4 by default.</summary>
    public ReportPageSize PageSize { get; init; } = ReportPageSize.A4;

    /// <summary>Whether the summary is generated.</summary>
    public bool IncludeSummary { get; init; } = true;

    /// <summary>Whether the charts are drawn.</summary>
    public bool IncludeCharts { get; init; } = true;

    /// <summary>Whether the annexes are listed.</summary>
    public bool IncludeAnnexes { get; init; } = true;

    /// <summary>Whether the change section is included.</summary>
    public bool IncludeChanges { get; init; } = true;

    /// <summary>Limit of detail rows per annex.</summary>
    public int AnnexRows { get; init; } = 200;

    /// <summary>Logo (path to an image file).</summary>
    public string LogoPath { get; init; } = "";

    /// <summary>Name of the user that produced the analysis.</summary>
    public string UserName { get; init; } = "";

    /// <summary>Product version.</summary>
    public string ProductVersion { get; init; } = "";

    /// <summary>Title area: the analysed program/object.</summary>
    public string AreaName { get; init; } = "";

    /// <summary>Generation date.</summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;

    /// <summary>Culture for numbers and dates: en-US for English, es-ES otherwise.</summary>
    public System.Globalization.CultureInfo Culture =>
        Language == Idioma.Ingles
            ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
            : System.Globalization.CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Text of the UI in the reports' language.</summary>
    public string T(string key) => Textos.Obtener(Language, key);

    /// <summary>Text of the UI with arguments in the reports' language.</summary>
    public string T(string key, IReadOnlyList<object> arguments)
    {
        // The key is looked up in the report's own Language, which may differ from the language
        // the UI runs in.
        var pattern = Textos.Obtener(Language, key);
        // With no arguments the pattern comes back as is, so braces in the text are not read as
        // placeholders. Otherwise numbers and dates follow Culture, en-US or es-ES.
        return arguments.Count == 0
            ? pattern
            : string.Format(Culture, pattern, [.. arguments]);
    }
}
