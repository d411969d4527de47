/*
 * Tests chart rendering and the PDF analysis report, using a hand-built VENTAS dashboard instead
 * of a real analysis. Tablero supplies one chart for each form, one finding and one annex list.
 * The renderer must turn every chart into PNG, produce SVG for the bar chart and return null when
 * there is nothing to draw. The report test writes a PDF with a snapshot comparison, reads its
 * text back, and checks the Spanish wording, the notes computed from the slices, the change list,
 * annex truncation and that progress ends at 1.0.
 */
using System.Globalization;
using MibeTo.AppAnalysis.Dashboard;
using MibeTo.AppAnalysis.Model;
using MibeTo.Core.Localization;
using MibeTo.Reports;

namespace MibeTo.Tests.Reports;

public sealed class AnalysisReportTests : IDisposable
{
    /// <summary>
    /// Spanish culture sets the number formatting, such as the decimal comma expected in the report
    /// text.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");
    /// <summary>
    /// Provides output paths and PDF reading helpers; it is disposed after each test.
    /// </summary>
    private readonly Informes _informes = new();

    public void Dispose() => _informes.Dispose();

    /// <summary>
    /// Builds a slice. A non-null key becomes a TextKey in LabelKey, and callers that pass a key
    /// leave the literal label empty.
    /// </summary>
    private static ChartSlice P(string label, double value, string? key = null, ChartTone tone = ChartTone.Neutral) =>
        new() { Label = label, Value = value, LabelKey = key is null ? null : new TextKey(key), Tone = tone };

    /// <summary>
    /// Every chart shares one title key and only id, form and slices change; callers add series or
    /// a matrix with a with-expression.
    /// </summary>
    private static ChartData Grafica(ChartId id, ChartForm form, params ChartSlice[] slices) =>
        new() { Id = id, TitleKey = "Tab.Grafica.ObjetosPorTipo", Form = form, Slices = slices };

    /// <summary>Un tablero de VENTAS con una gráfica de cada forma, un hallazgo y un anexo; sin analizar archivos ni fuentes.</summary>
    private static LibraryDashboard Tablero() => new()
    {
        Snapshot = new AnalysisSnapshot
        {
            Library = "VENTAS", AsOf = new DateTime(2024, 5, 6, 8, 30, 0), User = "ANALISTA", Release = "V7R5M0",
            RequestedScope = AnalysisScope.All, CompletedScope = AnalysisScope.Dashboard & ~AnalysisScope.Files,
        },
        Cards = [new DashboardCard { TitleKey = "Tab.Tarjeta.Objetos", Value = 412, FootnoteKey = "Tab.Pie.EnDisco", FootnoteArguments = [3d * 1024 * 1024 * 1024], FootnoteUnit = ChartUnit.Bytes }],
        Charts =
        [
            Grafica(ChartId.ObjectsByType, ChartForm.Bars, P("*PGM", 300), P("*FILE", 100), P("*DTAARA", 12)),
            Grafica(ChartId.FilesByJournal, ChartForm.Donut, P("", 70, "Tab.Diario.Con", ChartTone.Good), P("", 30, "Tab.Diario.Sin", ChartTone.Bad)),
            Grafica(ChartId.MembersByLines, ChartForm.Columns, P("", 40, "Tab.Rango.Menos", ChartTone.Good) with { LabelArguments = [100] }, P("", 7, "Tab.Rango.Mas") with { LabelArguments = [2000] }),
            Grafica(ChartId.ObjectsByYear, ChartForm.Timeline, P("2022", 5), P("2023", 9), P("2024", 4)),
            Grafica(ChartId.TopTablesLiveVsDeleted, ChartForm.GroupedColumns, P("CLIENTES", 0), P("PEDIDOS", 0)) with
            {
                Series = [new ChartSeries { LabelKey = new("Tab.Registro.Vivo"), Values = [900, 100] }, new ChartSeries { LabelKey = new("Tab.Registro.Borrado"), Accent = 1, Values = [100, 300] }],
            },
            Grafica(ChartId.DeadSpace, ChartForm.Heatmap) with
            {
                Matrix = new ChartMatrix
                {
                    RowLabels = [new("Tab.Muerto.Mas50"), new("Tab.Muerto.Menos5")],
                    ColumnLabels = [new("Tab.Tamano.Menos10Mb"), new("Tab.Tamano.Mas1Gb")],
                    Rows = [[new(2, ChartTone.Bad), new(3, ChartTone.Bad)], [new(10, ChartTone.Good), new(0, ChartTone.Good)]],
                },
            },
        ],
        Findings = [new DashboardFinding { Severity = FindingSeverity.Serious, MessageKey = "Tab.Hallazgo.SinDiario", Arguments = [30] }],
        Details = new Dictionary<DetailListId, DetailList>
        {
            [DetailListId.FilesWithoutJournal] = new()
            {
                TitleKey = "Tab.Lista.SinDiario",
                Columns = [new("Tab.Col.Archivo"), new("Tab.Col.Registros", DetailAlignment.Right), new("Tab.Col.Diario")],
                Rows = [["CLIENTES", 120L, false], ["PEDIDOS", 900L, false], ["LINEAS", 5L, false]],
            },
        },
    };

    [Fact]
    public void RenderPngYSvg_DibujanCadaFormaYNadaSinDatos()
    {
        foreach (ChartData grafica in Tablero().Charts)
        {
            byte[]? png = AnalysisChartRenderer.RenderPng(grafica, Idioma.Espanol, Es);
            // Each PNG must begin with the PNG signature: byte 0x89 followed by 'P', 'N', 'G'. The
            // null-forgiving operator relies on every chart in Tablero being drawable.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png![..4]);
        }

        // Charts[0] is the bar chart, so its SVG must include the *PGM label.
        string? svg = AnalysisChartRenderer.RenderSvg(Tablero().Charts[0], Idioma.Espanol, Es);
        Assert.Contains("<svg", svg);
        Assert.Contains("*PGM", svg);
        // A chart whose only slice has value zero returns null instead of an empty image.
        Assert.Null(AnalysisChartRenderer.RenderPng(Grafica(ChartId.ObjectsByType, ChartForm.Bars, P("*PGM", 0)), Idioma.Espanol, Es));
    }

    [Fact]
    public async Task WriteAsync_PortadaResumenGraficasCambiosYAnexos()
    {
        string ruta = _informes.Ruta("analisis.pdf");
        // The earlier snapshot only needs a library and a date; the comparison adds one rebuilt
        // object with its before and after values.
        var antes = new AnalysisSnapshot { Library = "VENTAS", AsOf = new DateTime(2024, 1, 15) };
        var cambios = new SnapshotComparison
        {
            Before = antes,
            Changes = [new SnapshotChange { Kind = ChangeKind.Rebuilt, Object = "FACTURAR", Before = "2023-11-02", After = "2024-05-01" }],
        };
        // AnnexRows 2 limits each annex to two rows, so of the three files in the list only
        // CLIENTES and PEDIDOS are printed.
        var opciones = new AnalysisReportOptions { AnnexRows = 2, UserName = "DBA" };
        var avances = new List<double>();

        // Each progress report is recorded in avances through the Progreso adapter.
        await new LibraryAnalysisPdfReport(Tablero(), opciones, cambios)
            .WriteAsync(ruta, new Progreso(avances));

        var (paginas, texto) = Informes.LeerPdf(ruta);
        // The report must run to at least three pages.
        Assert.True(paginas >= 3);
        // The last progress value reported must be exactly 1.0.
        Assert.Equal(1.0, avances[^1]);
        Assert.Contains("VENTAS", texto);
        // Las partes que faltan, con el texto en español de Textos y no con la clave.
        Assert.Contains("no recogió: archivos, fuentes, SQL embebido.", texto);
        Assert.DoesNotContain("Ana.Parte", texto);
        // La nota de cada gráfica sale de sus porciones: 412 objetos en 3 tipos, *PGM el mayor.
        Assert.Contains("tiene 412 objetos repartidos en 3 tipos. El más numeroso es *PGM con 300 objetos, un 72,8 %", texto);
        // 30 matches both the finding's argument and the unjournalled donut slice.
        Assert.Contains("30 archivos físicos no están journalizados.", texto);
        // PEDIDOS has 100 live and 300 deleted rows, so 300 / 400 = 75,0 %. CLIENTES has 100 /
        // 1000 = 10 %, which makes PEDIDOS the worse of the two.
        Assert.Contains("La peor de las dibujadas es PEDIDOS: 100 filas vivas y 300 borradas, un 75,0 %", texto);
        // The heatmap cells add up to 2 + 3 + 10 + 0 = 15 files. The over-50 % row holds 2 + 3 =
        // 5, and 3 of those sit in the over-1 GB column.
        Assert.Contains("15 archivos físicos repartidos por porcentaje borrado y tamaño. 5 tienen más de la mitad de sus filas borradas, y 3 de ellos", texto);
        Assert.Contains("Recompilado FACTURAR", texto);
        // El anexo se corta en AnnexRows y dice cuántas filas faltan.
        Assert.Contains("PEDIDOS 900 No", texto);
        Assert.DoesNotContain("LINEAS", texto);
        // The third row is cut and announced as one more row.
        Assert.Contains("… y 1 filas más", texto);
    }

    /// <summary>
    /// Implements IProgress directly instead of using Progress&lt;T&gt;, so each report is added on
    /// the calling thread and the list is complete when WriteAsync returns.
    /// </summary>
    private sealed class Progreso(List<double> avances) : IProgress<(double Fraction, string Message)>
    {
        public void Report((double Fraction, string Message) value) => avances.Add(value.Fraction);
    }
}
