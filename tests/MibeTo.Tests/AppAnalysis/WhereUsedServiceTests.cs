/*
 * Tests WhereUsedService against the BibliotecaAnalizada snapshot. Field searches also try the
 * name with the file's declared prefix, and object searches find declarations and embedded SQL
 * accesses. Results can be limited to one member and are filtered by the kind of symbol. Guessed
 * usages appear only when requested, and a blank name is rejected.
 */
using MibeTo.AppAnalysis.WhereUsed;
using MibeTo.SourceAnalysis;

namespace MibeTo.Tests.AppAnalysis;

public class WhereUsedServiceTests
{
    [Fact]
    public async Task FindAsync_UnCampoSeEncuentraTambienConElPrefijoDeSuArchivo()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        // The requested name has surrounding spaces and is lower case; SearchedNames shows it
        // trimmed and upper-cased. Because CLIENTES is given as the file, C_NOMBRE is searched as
        // well, taken from FACTURAR's prefix(C_).
        WhereUsedResult r = await new WhereUsedService(b.Repositorio).FindAsync(b.Instantanea,
            new WhereUsedRequest { Name = " nombre ", Kind = WhereUsedKind.Field, File = "CLIENTES" });

        Assert.Equal(["C_NOMBRE", "NOMBRE"], r.SearchedNames);
        Assert.Equal(
            [("FACTURAR", 5, "C_NOMBRE", UsageKind.Write), ("LISTAR", 4, "NOMBRE", UsageKind.Read)],
            r.Hits.Select(h => (h.Member.Name, h.Line, h.MatchedName, h.Usage)));
        // The prefixed hit carries a note key with the prefix and the file as arguments; the plain
        // hit carries no note.
        Assert.Equal("Don.Motivo.Prefijo", r.Hits[0].NoteKey);
        Assert.Equal(["C_", "CLIENTES"], r.Hits[0].NoteArguments);
        Assert.Null(r.Hits[1].NoteKey);
        // MemberCount counts the two members that have hits; only the C_NOMBRE assignment counts
        // as a write.
        Assert.Equal((2, 1), (r.MemberCount, r.Writes.Count()));
        // ROTO's parse failed, so it is listed as not analysed rather than searched.
        Assert.Equal("ROTO", Assert.Single(r.NotAnalysed).Name);
    }

    /// <summary>
    /// With CLIENTES the C_ prefix applies and FACTURAR is found. With PEDIDOS it does not, so only
    /// LISTAR's plain NOMBRE remains. With no file but guesses allowed, VIEJO's guessed read is
    /// added.
    /// </summary>
    [Theory]
    [InlineData("CLIENTES", false, "FACTURAR,LISTAR")]
    [InlineData("PEDIDOS", false, "LISTAR")]
    [InlineData(null, true, "FACTURAR,LISTAR,VIEJO")]
    public async Task FindAsync_ElPrefijoValeSoloParaSuArchivoYLasSuposicionesSoloSiSePiden(
        string? archivo, bool suposiciones, string miembros)
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        WhereUsedResult r = await new WhereUsedService(b.Repositorio).FindAsync(b.Instantanea,
            new WhereUsedRequest { Name = "NOMBRE", Kind = WhereUsedKind.Field, File = archivo, IncludeGuesses = suposiciones });

        Assert.Equal(miembros, string.Join(',', r.Hits.Select(h => h.Member.Name)));
    }

    [Fact]
    public async Task FindAsync_UnObjetoCuentaSusDeclaracionesYAccesosYSePuedeLimitarAUnMiembro()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        WhereUsedService servicio = new(b.Repositorio);

        WhereUsedResult todos = await servicio.FindAsync(b.Instantanea, new WhereUsedRequest { Name = "CLIENTES", Kind = WhereUsedKind.Object });
        // The member filter is given in lower case and still selects LISTAR.
        WhereUsedResult listar = await servicio.FindAsync(b.Instantanea, new WhereUsedRequest { Name = "CLIENTES", Kind = WhereUsedKind.Object, Member = "listar" });

        Assert.Equal(
            [("FACTURAR", 2, UsageKind.Declaration), ("FACTURAR", 4, UsageKind.Read), ("LISTAR", 4, UsageKind.Read), ("LISTAR", 5, UsageKind.ReadWrite)],
            todos.Hits.Select(h => (h.Member.Name, h.Line, h.Usage)));
        Assert.Equal(["CLIENTES"], todos.SearchedNames);
        Assert.Equal(("LISTAR", 5), todos.Writes.Select(h => (h.Member.Name, h.Line)).Single());
        Assert.Equal([UsageOrigin.EmbeddedSql, UsageOrigin.EmbeddedSql], listar.Hits.Select(h => h.Origin));
    }

    /// <summary>
    /// For calculo, a procedure search finds only VIEJO's call, while a variable search also
    /// returns ROTO's assignment.
    /// </summary>
    [Theory]
    [InlineData(WhereUsedKind.Procedure, "VIEJO")]
    [InlineData(WhereUsedKind.Variable, "ROTO,VIEJO")]
    public async Task FindAsync_UnProcedimientoSoloCuentaLlamadasYDeclaraciones(WhereUsedKind clase, string miembros)
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        WhereUsedResult r = await new WhereUsedService(b.Repositorio).FindAsync(b.Instantanea,
            new WhereUsedRequest { Name = "calculo", Kind = clase });

        Assert.Equal(miembros, string.Join(',', r.Hits.Select(h => h.Member.Name)));
    }

    [Fact]
    public async Task FindAsync_SinNombreFalla()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();

        // A name made only of whitespace throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new WhereUsedService(b.Repositorio)
            .FindAsync(b.Instantanea, new WhereUsedRequest { Name = " ", Kind = WhereUsedKind.Field }));
    }
}
