/*
 * Tests exporters and reports that write files: query results to CSV, Excel, JSON and XML; the
 * impact analysis and plan to HTML and Excel; the context matrix to Excel; and audit entries to
 * Excel and PDF. Fixtures are built inline or taken from the shared impact models. Each output is
 * opened again with ClosedXML, System.Text.Json, LINQ to XML or the PDF reader to check values one
 * by one. The query fixture has one column per value type and a row containing nulls, so each
 * format's handling of dates, decimals, booleans, binary data and null is fixed.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using MibeTo.Audit;
using MibeTo.Core.Abstractions;
using MibeTo.Impact;
using MibeTo.Impact.Model;
using MibeTo.Reports;
using MibeTo.Tests.Impact;

namespace MibeTo.Tests.Reports;

public sealed class ExportReportTests : IDisposable
{
    private readonly Informes _informes = new();

    public void Dispose() => _informes.Dispose();

    private static Db2QueryResult Consulta()
    {
        // One column for each CLR type the exporters must handle, from int through byte[].
        Db2ColumnMetadata[] columnas =
        [
            new("CODIGO", "INTEGER", typeof(int), 10, 0, false), new("NOMBRE", "VARCHAR", typeof(string), 40, 0, true),
            new("ALTA", "TIMESTAMP", typeof(DateTime), 26, 6, true), new("ACTIVO", "BOOLEAN", typeof(bool), 1, 0, true),
            new("SALDO", "DECIMAL", typeof(decimal), 11, 2, true), new("FIRMA", "BINARY", typeof(byte[]), 2, 0, true),
        ];
        // The second row has nulls, a negative decimal and a timestamp with 120 milliseconds.
        return new Db2QueryResult(columnas,
        [
            new Db2Row(columnas, [7, "Pérez; \"Juan\"", new DateTime(2024, 5, 6, 8, 30, 10), true, 1234.50m, new byte[] { 0xC1, 0x0F }]),
            new Db2Row(columnas, [8, null, new DateTime(2024, 5, 6, 8, 30, 15, 120), false, -2m, null]),
        ], TimeSpan.FromMilliseconds(5));
    }

    [Fact]
    public async Task DataExporter_CsvExcelJsonYXmlConLosTiposDeCadaValor()
    {
        string csv = _informes.Ruta("q.csv"), xlsx = _informes.Ruta("q.xlsx"), json = _informes.Ruta("q.json"), xml = _informes.Ruta("q.xml");

        await DataExporter.ExportCsvAsync(Consulta(), csv);
        await DataExporter.ExportExcelAsync(Consulta(), xlsx, "Clientes");
        await DataExporter.ExportJsonAsync(Consulta(), json);
        await DataExporter.ExportXmlAsync(Consulta(), xml, "clientes", "cliente");

        // The CSV must begin with the UTF-8 byte order mark EF BB BF.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(csv)[..3]);
        // Fields are separated by semicolons. Booleans become 1 and 0, decimals use a dot, bytes
        // become hex, and nulls stay empty. The timestamp fraction drops trailing zeros, so 120 ms
        // prints as .12 and 0 ms prints no fraction at all.
        Assert.Equal(
        [
            "CODIGO;NOMBRE;ALTA;ACTIVO;SALDO;FIRMA",
            "7;\"Pérez; \"\"Juan\"\"\";2024-05-06 08:30:10;1;1234.50;C10F",
            "8;;2024-05-06 08:30:15.12;0;-2;",
        ], File.ReadAllLines(csv, Encoding.UTF8));

        using (var libro = new XLWorkbook(xlsx))
        {
            IXLWorksheet hoja = libro.Worksheet("Clientes");
            // Headers are in row 1. Decimal, boolean and date values stay typed cells, while
            // binary data becomes a text description of its size.
            Assert.Equal(("NOMBRE", 1234.5, true, "(binario, 2 byte(s))"),
                (hoja.Cell(1, 2).GetString(), hoja.Cell(2, 5).GetDouble(), hoja.Cell(2, 4).GetBoolean(), hoja.Cell(2, 6).GetString()));
            Assert.Equal(new DateTime(2024, 5, 6, 8, 30, 10), hoja.Cell(2, 3).GetDateTime());
            // The exported sheet must have an AutoFilter.
            Assert.True(hoja.AutoFilter.IsEnabled);
        }

        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(json)))
        {
            // Index 1 is the second row: its null NOMBRE is a JSON null, and SALDO reads back as
            // -2.
            JsonElement segunda = doc.RootElement[1];
            Assert.Equal((8, JsonValueKind.Null, false, -2m), (segunda.GetProperty("CODIGO").GetInt32(), segunda.GetProperty("NOMBRE").ValueKind,
                segunda.GetProperty("ACTIVO").GetBoolean(), segunda.GetProperty("SALDO").GetDecimal()));
        }

        // The last cliente element is the second row. Its null NOMBRE is kept as an element with a
        // nulo attribute set to true.
        XElement registro = XDocument.Load(xml).Root!.Elements("cliente").Last();
        Assert.Equal("true", registro.Element("NOMBRE")!.Attribute("nulo")!.Value);
        // The timestamp uses the same text format as in the CSV.
        Assert.Equal("2024-05-06 08:30:15.12", registro.Element("ALTA")!.Value);
    }

    [Fact]
    public void Impacto_EnHtmlYEnExcel()
    {
        // The plan is built with a backup date, and both reports receive the analysis and the
        // plan.
        ImpactAnalysis analisis = ImpactModelos.Analisis();
        ImpactPlan plan = ImpactPlanBuilder.Build(analisis, new ImpactPlanOptions { BackupDate = new DateOnly(2024, 5, 2) });
        string html = _informes.Ruta("i.html"), xlsx = _informes.Ruta("i.xlsx");

        new ImpactHtmlReport().Save(analisis, plan, html);
        new ImpactExcelReport().Save(analisis, plan, xlsx);

        string texto = File.ReadAllText(html);
        Assert.Contains("<h1>Análisis de impacto · VENTAS/CLIENTES</h1>", texto);
        Assert.Contains("<h2>Plan propuesto</h2>", texto);
        using var libro = new XLWorkbook(xlsx);
        // Consultas is filtered out before the comparison; the other six sheets must appear in
        // this order.
        Assert.Equal(["Resumen", "Cambios", "Programas", "Dependientes", "Plan", "Script"], libro.Worksheets.Select(h => h.Name).Where(n => n != "Consultas"));
        Assert.Equal("PGMC", libro.Worksheet("Programas").Cell(2, 1).GetString());
    }

    [Fact]
    public void Impacto_LoQueNoSeArreglaRecompilandoAparteYSinLosProgramasNoAfectados()
    {
        ImpactAnalysis analisis = ImpactModelos.Analisis();
        // Build takes only the analysis, and the Excel report is given a null plan.
        string html = new ImpactHtmlReport().Build(analisis);
        string xlsx = _informes.Ruta("i.xlsx");
        new ImpactExcelReport().Save(analisis, null, xlsx);

        // Cuts the HTML between the two headings so the next checks see only the blocking section.
        string bloqueantes = html[html.IndexOf("<h2>Lo que no se arregla recompilando</h2>", StringComparison.Ordinal)..html.IndexOf("<h2>Programas afectados</h2>", StringComparison.Ordinal)];
        Assert.Contains("<h3>Sin fuente localizable</h3>", bloqueantes);
        Assert.Contains("<code>VENTAS/PGMB</code>", bloqueantes);
        Assert.Contains("<code>VENTAS/PGMC</code> — compilado con <code>Z9</code>", bloqueantes);
        Assert.Contains("hay cambios que pierden datos", html);
        Assert.Contains("<code>VENTAS/PGMD</code>", html);
        // PGMD appears in the HTML, but PGME must not appear anywhere.
        Assert.DoesNotContain("VENTAS/PGME", html);

        using var libro = new XLWorkbook(xlsx);
        IXLWorksheet programas = libro.Worksheet("Programas");
        // Scans rows 2 to 7 of Programas and keeps only the rows whose column 11 font is dark red
        // or dark orange. The result must be PGMC and PGMB in red, then PGMD in orange, in that
        // order.
        Assert.Equal(
            [("PGMC", XLColor.DarkRed), ("PGMB", XLColor.DarkRed), ("PGMD", XLColor.DarkOrange)],
            Enumerable.Range(2, 6).Select(f => (programas.Cell(f, 1).GetString(), programas.Cell(f, 11).Style.Font.FontColor))
                .Where(c => c.Item2 == XLColor.DarkRed || c.Item2 == XLColor.DarkOrange));
        // The first row of Cambios uses a dark red font.
        Assert.Equal(XLColor.DarkRed, libro.Worksheet("Cambios").Cell(2, 1).Style.Font.FontColor);
    }

    [Fact]
    public void Matriz_LetrasPorProgramaYArchivoConLasQueCambianDatosSombreadas()
    {
        string ruta = _informes.Ruta("m.xlsx");

        // Programs become columns and files become rows. Each file lists one letter string per
        // program, and an empty string means no letters.
        ContextMatrixExcelReport.Write(ruta, "VENTAS", new DateTime(2024, 5, 6), ["FACTURAR", "LISTAR"],
            [("CLIENTES", ["A", "E"]), ("PEDIDOS", ["ES", ""])]);

        using var libro = new XLWorkbook(ruta);
        IXLWorksheet hoja = libro.Worksheet("Matriz");
        // Program names start at row 2, column 2; files are in column 1 from row 3, with their
        // letters under each program.
        Assert.Equal(("FACTURAR", "CLIENTES", "A", "E", "ES"),
            (hoja.Cell(2, 2).GetString(), hoja.Cell(3, 1).GetString(), hoja.Cell(3, 2).GetString(), hoja.Cell(3, 3).GetString(), hoja.Cell(4, 2).GetString()));
        // The empty string leaves its cell empty.
        Assert.True(hoja.Cell(4, 3).IsEmpty());
        // The cells with A and ES are shaded with the fill colour, and the cell with E is not.
        Assert.Equal([true, false, true], new[] { (3, 2), (3, 3), (4, 2) }.Select(c => hoja.Cell(c.Item1, c.Item2).Style.Fill.BackgroundColor == XLColor.FromHtml("#F4D9D2")));
        Assert.Equal("B", libro.Worksheet("Leyenda").Cell(5, 1).GetString());
    }

    /// <summary>
    /// Two entries: a production update where NOMBRE changes and SALDO stays the same, and a failed
    /// insert with a null NOMBRE and no before image.
    /// </summary>
    private static AuditEntry[] Bitacora() =>
    [
        new()
        {
            Sequence = 41, Timestamp = new DateTimeOffset(2024, 5, 6, 9, 0, 0, TimeSpan.Zero), Kind = AuditEntryKind.Update,
            Library = "VENTAS", File = "CLIENTES", RecordKey = "CODIGO=7", LocalUser = "ana", IbmiUser = "ANA", System = "PUB400",
            IsProduction = true, Outcome = AuditOutcome.Success, Hash = "ab12",
            Before = new Dictionary<string, string?> { ["SALDO"] = "10.00", ["NOMBRE"] = "Pérez" },
            After = new Dictionary<string, string?> { ["SALDO"] = "10.00", ["NOMBRE"] = "Dvořák s.r.o." },
        },
        new()
        {
            Sequence = 42, Timestamp = new DateTimeOffset(2024, 5, 6, 9, 1, 0, TimeSpan.Zero), Kind = AuditEntryKind.Insert,
            Library = "VENTAS", File = "CLIENTES", RecordKey = "CODIGO=8", Outcome = AuditOutcome.Failure, Result = "SQL0803",
            After = new Dictionary<string, string?> { ["NOMBRE"] = null },
        },
    ];

    [Fact]
    public async Task Auditoria_EnExcelYEnPdf()
    {
        string xlsx = _informes.Ruta("a.xlsx"), pdf = _informes.Ruta("a.pdf");

        // Both writers receive the same array; entry 41 lands in sheet row 2 and entry 42 in row
        // 3.
        await AuditExcelReport.WriteAsync(Bitacora(), xlsx);
        await AuditPdfReport.WriteAsync(Bitacora(), pdf);

        using (var libro = new XLWorkbook(xlsx))
        {
            IXLWorksheet anotaciones = libro.Worksheet("Anotaciones");
            // Library and file are joined with a slash, IsProduction prints as SÍ, the outcome
            // prints its enum name, and the failed insert keeps its result code.
            Assert.Equal(("VENTAS/CLIENTES", "SÍ", "Success", "SQL0803"),
                (anotaciones.Cell(2, 4).GetString(), anotaciones.Cell(2, 9).GetString(), anotaciones.Cell(2, 10).GetString(), anotaciones.Cell(3, 10).GetString()));
        }

        var (_, texto) = Informes.LeerPdf(pdf);
        Assert.Contains("#41", texto);
        // The PDF line for entry 41 joins the record key, the local user, the remote user with the
        // system, and a production mark.
        Assert.Contains("VENTAS/CLIENTES · CODIGO=7 · ana / ANA@PUB400 · PRODUCCIÓN", texto);
        // Characters outside basic Latin must survive PDF text extraction.
        Assert.Contains("Dvořák s.r.o.", texto);
        Informes.CuerpoBajoLaCabecera(pdf);
    }

    [Fact]
    public async Task Auditoria_CadaCampoTocadoEnOrdenYSoloCambiaSiHayDosImagenesDistintas()
    {
        string xlsx = _informes.Ruta("a.xlsx");

        await AuditExcelReport.WriteAsync(Bitacora(), xlsx);

        using var libro = new XLWorkbook(xlsx);
        IXLWorksheet campos = libro.Worksheet("Campos");
        // NOMBRE comes before SALDO even though both dictionaries list SALDO first. The change
        // mark is SÍ only where the before and after values differ, so the unchanged SALDO and the
        // insert's field stay blank; a missing or null value prints as «nulo».
        Assert.Equal(
        [
            ("NOMBRE", "Pérez", "Dvořák s.r.o.", "SÍ"),
            ("SALDO", "10.00", "10.00", ""),
            ("NOMBRE", "«nulo»", "«nulo»", ""),
        ], Enumerable.Range(2, 3).Select(f => (campos.Cell(f, 5).GetString(), campos.Cell(f, 6).GetString(), campos.Cell(f, 7).GetString(), campos.Cell(f, 8).GetString())));
    }
}
