/*
 * Tests the graph SVG renderer and the data dictionary writers. Diagrama supplies a two-node
 * layout with one foreign-key edge and one inferred edge. The renderer is checked for XML escaping
 * of labels and title, a dashed stroke on the inferred edge only, and the note about omitted
 * nodes. The writer tests build a dictionary from the shared analysed library, write it as HTML,
 * PDF, Excel and Word, and open each file again to check headings, relation rows, sheet names and
 * how inferred relations are flagged.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using MibeTo.AppAnalysis.Documentation;
using MibeTo.AppAnalysis.Graph;
using MibeTo.AppAnalysis.Model;
using MibeTo.Reports;
using MibeTo.Tests.AppAnalysis;

namespace MibeTo.Tests.Reports;

public sealed class DictionaryReportTests : IDisposable
{
    private readonly Informes _informes = new();

    public void Dispose() => _informes.Dispose();

    /// <summary>CLIENTES y PEDIDOS unidos por una llave foránea y por una línea deducida.</summary>
    private static GraphLayout Diagrama(int omitidos = 0) => new()
    {
        Width = 400,
        Height = 120,
        Omitted = omitidos,
        Nodes =
        [
            new GraphNode { Label = "CLIENTES", Kind = GraphNodeKind.PhysicalFile, X = 10, Y = 10, Width = 120, Height = 30 },
            new GraphNode { Label = "PEDIDOS <A&B>", Kind = GraphNodeKind.Program, X = 250, Y = 60, Width = 120, Height = 30 },
        ],
        Edges =
        [
            new GraphEdge { Kind = GraphEdgeKind.ForeignKey, Points = [(250, 75), (130, 25)] },
            new GraphEdge { Kind = GraphEdgeKind.Inferred, IsFact = false, Points = [(250, 70), (130, 30)] },
        ],
    };

    [Fact]
    public void Render_NodosYAristasConTrazosSoloEnLoDeducidoYNombresEscapados()
    {
        // The label with <, & and > and the title with & must both come out entity-escaped.
        string svg = GraphSvgRenderer.Render(Diagrama(omitidos: 4), "Ventas & pedidos");

        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\"", svg);
        Assert.Contains(">CLIENTES</text>", svg);
        Assert.Contains(">PEDIDOS &lt;A&amp;B&gt;</text>", svg);
        Assert.Contains(">Ventas &amp; pedidos</text>", svg);
        // Two edges give exactly two polylines; splitting on the tag yields one piece more than
        // the number of matches.
        Assert.Equal(2, svg.Split("<polyline").Length - 1);
        // Only the inferred edge, which has IsFact false, gets a dash pattern.
        Assert.Equal(1, svg.Split("stroke-dasharray").Length - 1);
        // An Omitted value of 4 produces the note; with the default of 0 the note is absent.
        Assert.Contains("4 nodos no se dibujaron por el límite.", svg);
        Assert.DoesNotContain("no se dibujaron", GraphSvgRenderer.Render(Diagrama()));
    }

    [Fact]
    public async Task Write_ElDiccionarioEnHtmlPdfExcelYWord()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        // The shared fixture supplies a repository and a snapshot and is disposed at the end of
        // the test.
        DataDictionary d = await new DataDictionaryBuilder(b.Repositorio).BuildAsync(b.Instantanea);
        string diagrama = GraphSvgRenderer.Render(Diagrama());

        // Only the HTML and PDF calls receive the diagram SVG; the Excel and Word calls pass none.
        DataDictionaryReports.Write(d, _informes.Ruta("d.html"), DictionaryFormat.Html, diagrama);
        DataDictionaryReports.Write(d, _informes.Ruta("d.pdf"), DictionaryFormat.Pdf, diagrama);
        DataDictionaryReports.Write(d, _informes.Ruta("d.xlsx"), DictionaryFormat.Excel);
        DataDictionaryReports.Write(d, _informes.Ruta("d.docx"), DictionaryFormat.Word);

        string html = File.ReadAllText(_informes.Ruta("d.html"));
        Assert.Contains("<h1>Diccionario de datos — VENTAS</h1>", html);
        Assert.Contains("<h2>CLIENTES</h2>", html);
        Assert.Contains("<polyline", html);
        Assert.Contains("<td><code>PEDIDOS_FK</code></td>", html);

        var (paginas, texto) = Informes.LeerPdf(_informes.Ruta("d.pdf"));
        Assert.True(paginas >= 2);
        Assert.Contains("Diccionario de datos — VENTAS", texto);
        // Checks a whole foreign-key row as one run of extracted text.
        Assert.Contains("PEDIDOS_FK Llave foránea CODIGO · → VENTAS/CLIENTES · ON DELETE RESTRICT No", texto);
        Assert.Contains("PEDIDOS_TR AFTER INSERT VENTAS/AUDITAR", texto);

        using (var libro = new XLWorkbook(_informes.Ruta("d.xlsx")))
        {
            // The sheets must appear in exactly this order.
            Assert.Equal(["Archivos", "Campos", "Relaciones", "Índices", "Restricciones", "Disparadores"], libro.Worksheets.Select(h => h.Name));
            // Index keys are listed comma-separated, with descending order spelled out as DESC.
            Assert.Equal("CODIGO, PEDNUM DESC", libro.Worksheet("Índices").Cell(2, 4).GetString());
        }

        using WordprocessingDocument word = WordprocessingDocument.Open(_informes.Ruta("d.docx"), false);
        Assert.Contains("PEDIDOS_FK", word.MainDocumentPart!.Document!.Body!.InnerText);
    }

    [Fact]
    public async Task Write_LasRelacionesDeducidasSeAvisanYNoCuentanComoHechos()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        DataDictionary d = await new DataDictionaryBuilder(b.Repositorio).BuildAsync(b.Instantanea);
        // Adds an inferred relation at the front of the list; the with-expression keeps the rest
        // of the dictionary as built.
        var deducida = new ObjectRelation { FromLibrary = "VENTAS", FromObject = "PEDIDOS", ToLibrary = "VENTAS", ToObject = "CLIENTES", Kind = RelationKind.Inferred };
        d = d with { Relations = [deducida, .. d.Relations] };

        DataDictionaryReports.Write(d, _informes.Ruta("d.html"), DictionaryFormat.Html, GraphSvgRenderer.Render(Diagrama()));
        DataDictionaryReports.Write(d, _informes.Ruta("d.xlsx"), DictionaryFormat.Excel);

        // Line endings are normalised so the count note matches on any platform.
        Assert.Contains($"({d.InferredRelations} de\n{d.Relations.Count})", File.ReadAllText(_informes.Ruta("d.html")).ReplaceLineEndings("\n"));
        using var libro = new XLWorkbook(_informes.Ruta("d.xlsx"));
        IXLWorksheet relaciones = libro.Worksheet("Relaciones");
        // Column 4 must read false on data row 2 and true on row 3, which tells the added inferred
        // relation apart from the builder's own.
        Assert.Equal([false, true], new[] { 2, 3 }.Select(f => relaciones.Cell(f, 4).GetBoolean()));
    }
}
