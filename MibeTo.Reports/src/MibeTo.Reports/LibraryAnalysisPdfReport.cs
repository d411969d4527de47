using MibeTo.AppAnalysis.Dashboard;
using MibeTo.AppAnalysis.Model;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MibeTo.Reports;

/// <summary>
/// Informe PDF del análisis de biblioteca: las mismas filas y las mismas
/// gráficas que se ven en pantalla.
/// <para>
/// Como con Excel, el trabajo se divide: <see cref="AnalysisChartRenderer"/>
/// dibuja cada gráfica una sola vez y lo que llega aquí es solo la
/// composición del documento.
/// </para>
/// </summary>
public sealed partial class LibraryAnalysisPdfReport
{
    /// <summary>Tipografía de todo el documento.</summary>
    private const string Tipografia = "Lato";

    private readonly LibraryDashboard _tablero;
    private readonly AnalysisReportOptions _opciones;
    private readonly SnapshotComparison? _cambios;
    private readonly System.Globalization.CultureInfo _cultura;

    public LibraryAnalysisPdfReport(
        LibraryDashboard dashboard,
        AnalysisReportOptions? options = null,
        SnapshotComparison? changes = null)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        _tablero = dashboard;
        // A null options argument falls back to defaults, so later reads of _opciones never need a
        // null check.
        _opciones = options ?? new AnalysisReportOptions();
        _cambios = changes;
        _cultura = _opciones.Culture;
    }

    /// <summary>
    /// Genera el PDF. Dos fases: el dibujo de las gráficas va por su cuenta
    /// y después se compone el documento.
    /// </summary>
    public async Task WriteAsync(string path,
        IProgress<(double Fraction, string Message)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        QuestPdfSetup.Register();
        DravonixFontResolver.Register();

        var imagenes = await Task.Run(
            () => DibujarGraficas(progress, cancellationToken), cancellationToken).ConfigureAwait(false);
        // Task.Run only checks the token before its delegate starts, and the chart loop checks it
        // only before each chart. This catches a cancel that arrives after the last chart, before
        // the PDF is written.
        cancellationToken.ThrowIfCancellationRequested();

        // Drawing ends at 0.85, so the bar jumps to 0.90 here. Composition reports nothing until
        // it finishes at 1.0.
        progress?.Report((0.90, _opciones.T("Tab.Generando")));
        await Task.Run(() => Componer(imagenes).GeneratePdf(path), cancellationToken).ConfigureAwait(false);
        progress?.Report((1.0, _opciones.T("Tab.Generando")));
    }

    /// <summary>Las gráficas, ya en PNG, listas para incrustar.</summary>
    private Dictionary<ChartId, byte[]> DibujarGraficas(
        IProgress<(double Fraction, string Message)>? progress, CancellationToken cancellationToken)
    {
        var imagenes = new Dictionary<ChartId, byte[]>();
        // With charts turned off, this returns an empty dictionary rather than null.
        if (!_opciones.IncludeCharts)
        {
            return imagenes;
        }

        // Math.Max keeps the divisor at least 1. An empty chart list cannot divide by zero, and
        // the loop below then never runs.
        var total = Math.Max(1, _tablero.Charts.Count);
        var hechas = 0;

        foreach (var grafica in _tablero.Charts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var png = AnalysisChartRenderer.RenderPng(grafica, _opciones.Language, _cultura);
            // A chart that renders to null gets no entry, so the dictionary can hold fewer images
            // than there are charts.
            if (png is not null)
            {
                imagenes[grafica.Id] = png;
            }

            hechas++;
            // Drawing covers 0 to 0.85 of the bar. With 4 charts it reports 0.2125, 0.425, 0.6375
            // and 0.85. The count also moves for charts that rendered to null, so the bar still
            // reaches 0.85.
            progress?.Report((hechas * 0.85 / total, _opciones.T(grafica.TitleKey)));
        }

        return imagenes;
    }
}
