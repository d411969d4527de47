/*
 * Tests that DataDictionaryBuilder turns the BibliotecaAnalizada snapshot into a dictionary with
 * one entry per file. Each table holds its formats, fields, key text, constraints, indexes,
 * triggers, dependents and the programs that use it. The tests also cover progress reporting when
 * usage is skipped, and failure for a snapshot id that does not exist.
 */
using MibeTo.AppAnalysis.Documentation;
using MibeTo.AppAnalysis.Model;

namespace MibeTo.Tests.AppAnalysis;

public class DataDictionaryBuilderTests
{
    /// <summary>
    /// Keeps every progress report in arrival order, so the test can compare the exact sequence.
    /// </summary>
    private sealed class Anotador : IProgress<(int Done, int Total)>
    {
        public List<(int, int)> Avisos { get; } = [];

        public void Report((int Done, int Total) value) => Avisos.Add(value);
    }

    [Fact]
    public async Task BuildAsync_ReuneCadaArchivoConSusCamposReglasProgramasYRelaciones()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        DataDictionary d = await new DataDictionaryBuilder(b.Repositorio).BuildAsync(b.Instantanea);

        // Three relations were saved and none is inferred; tables come back sorted by file name,
        // with CLIENTEL1 first.
        Assert.Equal(("VENTAS", "VENTAS", 3, 0), (d.Snapshot.Library, d.Library.Name, d.Relations.Count, d.InferredRelations));
        Assert.Equal(["CLIENTEL1", "CLIENTES", "PEDIDOS"], d.Tables.Select(t => t.File.Name));
        Assert.Equal((1, 2, 1), (d.AllIndexes.Count(), d.AllConstraints.Count(), d.AllTriggers.Count()));

        DictionaryTable clientes = d.Tables[1];
        Assert.Equal("CODIGO", clientes.KeyText);
        Assert.Equal("CLIREC", Assert.Single(clientes.Formats).Name);
        // IsKey marks the only key field, CODIGO. Members is the number of source members that use
        // the field, and Written says whether any of them writes it. NOMBRE is written through
        // C_NOMBRE, SALDO through LISTAR's SQL update, and CODIGO is used by no member.
        Assert.Equal(
            [("CODIGO", true, 0, false), ("NOMBRE", false, 3, true), ("SALDO", false, 1, true)],
            clientes.Fields.Select(f => (f.Field.Name, f.IsKey, f.Members, f.Written)));
        Assert.Equal([RelationKind.DatabaseDependent, RelationKind.SharedFormat], clientes.Dependents.Select(r => r.Kind));
        Assert.Equal(ConstraintKind.PrimaryKey, Assert.Single(clientes.Constraints).Kind);
        Assert.Equal(("FACTURAR", "A"), (Assert.Single(clientes.Programs).Program, clientes.Programs[0].AccessText));

        DictionaryTable pedidos = d.Tables[2];
        Assert.Equal("CODIGO, PEDNUM DESC", pedidos.KeyText);
        Assert.Equal(("FACTURAR", "ES"), (Assert.Single(pedidos.Programs).Program, pedidos.Programs[0].AccessText));
        ConstraintInfo foranea = Assert.Single(pedidos.Constraints);
        Assert.Equal((ConstraintKind.ForeignKey, "VENTAS/CLIENTES", false), (foranea.Kind, foranea.ReferencedTable, foranea.Enabled));
        Assert.Equal("PEDIDOS_IX1", Assert.Single(pedidos.Indexes).Name);
        Assert.Equal("PEDIDOS_TR", Assert.Single(pedidos.Triggers).Name);
        Assert.Equal("CLIENTES", Assert.Single(pedidos.Dependents).ToObject);
        // CLIENTEL1 has no program references, so its Programs list is empty.
        Assert.Empty(d.Tables[0].Programs);
    }

    [Fact]
    public async Task BuildAsync_SinUsoTomaLosCamposEnSuOrdenYAvisaDelProgreso()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        Anotador progreso = new();

        // With includeUsage false, progress is reported once per table as a running count over the
        // total of three.
        DataDictionary d = await new DataDictionaryBuilder(b.Repositorio).BuildAsync(b.Instantanea, includeUsage: false, progreso);

        Assert.Equal([(1, 3), (2, 3), (3, 3)], progreso.Avisos);
        Assert.Equal(["CODIGO", "NOMBRE", "SALDO"], d.Tables[1].Fields.Select(f => f.Field.Name));
        // Without usage, fields stay in ordinal order and neither key flags nor member counts are
        // filled.
        Assert.All(d.Tables[1].Fields, f => Assert.Equal((false, 0), (f.IsKey, f.Members)));
    }

    [Fact]
    public async Task BuildAsync_DeUnaInstantaneaQueNoExisteFalla()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        // No snapshot exists at an id seven past the saved one; the exception message has to
        // contain that number.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new DataDictionaryBuilder(b.Repositorio).BuildAsync(b.Instantanea + 7));
        Assert.Contains((b.Instantanea + 7).ToString(), ex.Message, StringComparison.Ordinal);
    }
}
