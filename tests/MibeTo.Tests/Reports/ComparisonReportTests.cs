/*
 * Tests the comparison reports: DESA against PROD libraries as HTML and PDF, a physical-file
 * comparison and a data comparison as PDF, and data differences as CSV. Library results come from
 * running LibraryComparer on the shared test libraries; the file and data inputs are built inline.
 * Each PDF is read back as text and passed to CuerpoBajoLaCabecera, and the HTML and CSV checks
 * cover escaping, ordering, quoting and encoding.
 */
using System.Text;
using MibeTo.Compare;
using MibeTo.Compare.DataComparison;
using MibeTo.Core.Model;
using MibeTo.Reports;
using MibeTo.Tests.Compare;

namespace MibeTo.Tests.Reports;

public sealed class ComparisonReportTests : IDisposable
{
    private readonly Informes _informes = new();

    public void Dispose() => _informes.Dispose();

    /// <summary>
    /// Runs the comparer on each call, so every test gets its own result.
    /// </summary>
    private static LibraryComparisonResult DesaContraProd() => new LibraryComparer().Compare(Bibliotecas.Desa(), Bibliotecas.Prod());

    [Fact]
    public async Task ComparacionDeBibliotecas_EnHtmlYEnPdf()
    {
        LibraryComparisonResult r = DesaContraProd();
        string html = _informes.Ruta("c.html"), pdf = _informes.Ruta("c.pdf");

        // The third argument is a script; its >= must come out HTML-escaped inside a pre block.
        await new ComparisonHtmlReport().SaveAsync(r, html, "ALTER TABLE PROD.PEDIDOS ADD CHECK (IMPORTE >= 0);");
        new LibraryComparisonPdfReport().Save(r, pdf, "PUB400", "QPGMR");

        byte[] bytes = File.ReadAllBytes(html);
        Assert.Equal((byte)'<', bytes[0]); // UTF-8 sin BOM
        string texto = Encoding.UTF8.GetString(bytes);
        Assert.Contains("<td><code>LINEAS</code></td>", texto);
        Assert.Contains("<pre>ALTER TABLE PROD.PEDIDOS ADD CHECK (IMPORTE &gt;= 0);</pre>", texto);

        var (paginas, contenido) = Informes.LeerPdf(pdf);
        Assert.True(paginas >= 1);
        Assert.Contains("DESA", contenido);
        Assert.Contains("HISTORICO", contenido);
        Assert.Contains("IMPORTE >= 0", contenido);
        // The header line names the direction, from the source library to the target library.
        Assert.Contains("ORIGEN DESA → DESTINO PROD", contenido);
        // Does its checks inside the helper; no result comes back.
        Informes.CuerpoBajoLaCabecera(pdf);
        Assert.StartsWith("COMPARA_DESA_vs_PROD_", LibraryComparisonPdfReport.SuggestedName(r));
    }

    [Fact]
    public void Build_TablasAntesQueVistasYEnCadaTipoDiferentesSoloOrigenSoloDestino()
    {
        string html = new ComparisonHtmlReport().Build(DesaContraProd());

        // Finds the table cell for each object by ordinal search, in the order the report is
        // expected to list them.
        int[] posiciones = new[] { "CLIENTES", "PEDIDOS", "LINEAS", "HISTORICO", "V_CLIENTES" }
            .Select(n => html.IndexOf($"<td><code>{n}</code></td>", StringComparison.Ordinal)).ToArray();
        // No name may be missing (-1), and sorting the positions must leave them unchanged, so the
        // tables appear in this order before the V_CLIENTES view.
        Assert.DoesNotContain(-1, posiciones);
        Assert.Equal(posiciones.Order(), posiciones);
        // Build with no script must leave out the synchronisation section.
        Assert.DoesNotContain("Script de sincronización", html);
    }

    [Fact]
    public void ComparacionDeArchivosFisicos_EnPdf()
    {
        // Both versions share the file name, record format, record length and unique key on
        // CLICOD; only the format level id and the second field depend on the library.
        static PhysicalFileMetadata Archivo(string lib, params PhysicalFieldMetadata[] campos) => new()
        {
            Library = lib, Name = "CLIENTES", RecordFormat = "CLIENTESR", FormatLevelId = lib == "DESA" ? "3A1B2C4D5E6F7" : "99AA88BB77CC6",
            RecordLength = 47, Fields = [.. campos],
            AccessPath = new AccessPathMetadata { IsUnique = true, KeyFields = [new KeyFieldMetadata("CLICOD", 1)] },
        };
        PhysicalFieldMetadata codigo = new() { Name = "CLICOD", Ordinal = 1, DataType = "P", Length = 7 };
        // CLINOM exists only in DESA and CLIMAIL only in PROD, both at ordinal 2, and CLICOD is
        // the same in both.
        var r = new PhysicalFileComparer().Compare(
            Archivo("DESA", codigo, new() { Name = "CLINOM", Ordinal = 2, DataType = "A", Length = 40 }),
            Archivo("PROD", codigo, new() { Name = "CLIMAIL", Ordinal = 2, DataType = "A", Length = 60 }),
            "PUB400", "QPGMR");
        string ruta = _informes.Ruta("pf.pdf");

        new PhysicalFileComparisonPdfReport().Save(r, ruta);

        var (_, texto) = Informes.LeerPdf(ruta);
        Assert.Contains("CLIENTES", texto);
        Assert.Contains("CLINOM", texto);
        Assert.Contains("CLIMAIL", texto);
        // The two format level ids are printed side by side, joined by ≠.
        Assert.Contains("3A1B2C4D5E6F7 ≠ 99AA88BB77CC6", texto);
        Assert.Contains("ORIGEN DESA/CLIENTES ↔ DESTINO PROD/CLIENTES", texto);
        Informes.CuerpoBajoLaCabecera(ruta);
    }

    /// <summary>
    /// Three records on each side: one equal, one different, one only in the source and one only in
    /// the target.
    /// </summary>
    private static DataComparisonResult Datos() => new()
    {
        SystemName = "PUB400",
        UserName = "QPGMR",
        Request = new DataComparisonRequest { SourceLibrary = "DESA", TargetLibrary = "PROD", FileName = "CLIENTES" },
        SourceRecords = 3, TargetRecords = 3, EqualCount = 1, DifferentCount = 1, OnlyInSourceCount = 1, OnlyInTargetCount = 1,
        KeyFields = ["CLICOD"],
        ComparedFields = ["CLICOD", "CLINOM", "CLISAL"],
    };

    /// <summary>
    /// One row for each difference kind. The differing row has one value containing a semicolon,
    /// another containing quotes, and one null target value.
    /// </summary>
    private static List<DataDifferenceRow> Filas() =>
    [
        new()
        {
            Kind = DataDifferenceKind.Different, Key = [new("CLICOD", "7")],
            Fields = [new() { Field = "CLINOM", SourceValue = "Pérez; Juan", TargetValue = "PEREZ \"J\"" }, new() { Field = "CLISAL", SourceValue = "10.00", TargetValue = null }],
        },
        new() { Kind = DataDifferenceKind.OnlyInSource, Key = [new("CLICOD", "8")] },
        new() { Kind = DataDifferenceKind.OnlyInTarget, Key = [new("CLICOD", "9")] },
    ];

    [Fact]
    public void ComparacionDeDatos_EnPdf()
    {
        string ruta = _informes.Ruta("datos.pdf");

        new DataComparisonPdfReport().Save(Datos(), ruta, Filas());

        var (_, texto) = Informes.LeerPdf(ruta);
        Assert.Contains("CLIENTES", texto);
        Assert.Contains("CLINOM", texto);
        Assert.Contains("Pérez; Juan", texto);
        Assert.Contains("ORIGEN DESA/CLIENTES → DESTINO PROD/CLIENTES", texto);
        Informes.CuerpoBajoLaCabecera(ruta);
        Assert.StartsWith("DATOS_CLIENTES_DESA_vs_PROD_", DataComparisonPdfReport.SuggestedName(Datos()));
    }

    [Fact]
    public async Task ComparacionDeDatos_EnCsvUnaLineaPorCampoConComillasSoloDondeHacenFalta()
    {
        string ruta = _informes.Ruta("datos.csv");

        // Returns the number of data lines written; the header is not counted.
        long lineas = await new DataComparisonCsvExport().SaveAsync(Datos(), ruta, Filas().ToAsyncEnumerable());

        // 4 = two lines for the two fields of key 7, plus one line each for the source-only key 8
        // and the target-only key 9.
        Assert.Equal(4, lineas);
        // Only values containing a semicolon or a quote are quoted, with inner quotes doubled.
        // Null prints as (nulo), and rows with no fields fill the field columns with dashes.
        Assert.Equal(
        [
            "Tipo de diferencia;CLICOD;Campo;Valor en el origen;Valor en el destino",
            "Diferente;7;CLINOM;\"Pérez; Juan\";\"PEREZ \"\"J\"\"\"",
            "Diferente;7;CLISAL;10.00;(nulo)",
            "Solo en origen;8;—;—;—",
            "Solo en destino;9;—;—;—",
        ], File.ReadAllLines(ruta, Encoding.UTF8));
    }
}
