using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.SourceAnalysis;
using Microsoft.Data.Sqlite;

namespace MibeTo.Tests.AppAnalysis;

public class AnalysisRepositoryTests
{
    [Fact]
    public async Task Instantanea_SeGuardaYSeLeeComoLaCierraLaRecogida()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        AnalysisRepository r = b.Repositorio;
        // This snapshot is dated a day after Inicio and never closed, so it stays in progress; the
        // list below expects it ahead of the fixture's completed one and not usable.
        long enCurso = await r.BeginSnapshotAsync("VENTAS", AnalysisScope.All, null, null, BibliotecaAnalizada.Inicio.AddDays(1));

        AnalysisSnapshot? cerrada = await r.GetSnapshotAsync(b.Instantanea);
        IReadOnlyList<AnalysisSnapshot> lista = await r.ListSnapshotsAsync("VENTAS", limit: 10);

        Assert.NotNull(cerrada);
        Assert.Equal(("VENTAS", BibliotecaAnalizada.Inicio, "V7R5M0", "ANALISTA"), (cerrada.Library, cerrada.AsOf, cerrada.Release, cerrada.User));
        Assert.Equal(SnapshotState.Completed, cerrada.State);
        // Compared as the exact flag set, so this fails if the fixture's collection records any
        // other part, or all of them.
        Assert.Equal(AnalysisScope.Dashboard | AnalysisScope.Source, cerrada.CompletedScope);
        Assert.True(cerrada.IsUsable);
        Assert.Equal([enCurso, b.Instantanea], lista.Select(s => s.Id));
        Assert.False(lista[0].IsUsable);
        // One past the newest id is expected not to exist, and the lookup must give null rather
        // than throw.
        Assert.Null(await r.GetSnapshotAsync(enCurso + 1));
        LibraryFacts biblioteca = await r.GetLibraryAsync(b.Instantanea);
        Assert.Equal(("VENTAS", 5, true), (biblioteca.Name, biblioteca.ObjectCount, biblioteca.Journaled));
        // Sin los datos de la biblioteca solo se sabe su nombre, el de la instantánea.
        Assert.Equal("VENTAS", (await r.GetLibraryAsync(enCurso)).Name);
    }

    [Fact]
    public async Task Fuentes_HuellasContenidoYCopiasSeReaprovechanEntreInstantaneas()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        AnalysisRepository r = b.Repositorio;
        string hash = SourceContent.From(BibliotecaAnalizada.Facturar).Hash;

        IReadOnlyDictionary<string, MemberFingerprint> huellas = await r.GetMemberFingerprintsAsync(b.Instantanea);
        IReadOnlyList<SourceMemberInfo> fuentes = await r.GetMembersAsync(b.Instantanea, true);
        IReadOnlyList<AnalysedMember> analizados = await r.GetAnalysedMembersAsync(b.Instantanea);

        // The key is the lower-case "file/member" path. The expected date comes from Miembro("X",
        // ...), so this relies on Miembro giving the same ChangedAt whatever name it is passed.
        Assert.Equal(new MemberFingerprint(BibliotecaAnalizada.Miembro("X", "RPGLE").ChangedAt, hash), huellas["qrpglesrc/facturar"]);
        Assert.Equal(4, huellas.Count);
        Assert.Equal(["FACTURAR", "LISTAR", "ROTO", "VIEJO"], fuentes.Select(m => m.Name));
        // Five members in all but four fingerprints and four with source, so passing true leaves
        // out one member.
        Assert.Equal(5, (await r.GetMembersAsync(b.Instantanea)).Count);
        // A stored hash gives (true, true) and an unknown one gives (false, false).
        Assert.Equal((true, true), await r.GetContentStateAsync(hash));
        Assert.Equal((false, false), await r.GetContentStateAsync("00"));
        Assert.Equal(BibliotecaAnalizada.Facturar, await r.GetContentAsync(hash));
        AnalysedMember viejo = Assert.Single(analizados, m => m.Name == "VIEJO");
        Assert.Equal((SourceLanguage.RpgIii, ParseStatus.Partial, "RPG"), (viejo.Language, viejo.Status, viejo.MemberType));
        // COPY directives are looked up by the content hash, not by the member.
        Assert.Equal([new CopyDirective(3, "", "QRPGLESRC", "LISTAR")], await r.GetCopiesAsync(viejo.Hash));

        // Una segunda instantánea con el mismo texto apunta al mismo contenido, ya analizado.
        long otra = await r.BeginSnapshotAsync("VENTAS", AnalysisScope.Source, null, null, DateTime.Now);
        await r.SaveMembersAsync(otra, [BibliotecaAnalizada.Miembro("FACTURAR", "RPGLE")]);
        // FuenteAsync is handed an empty ParseResult; the test still expects FACTURAR's stored
        // hash back and the status Parsed.
        Assert.Equal(hash, await b.FuenteAsync(otra, "FACTURAR", BibliotecaAnalizada.Facturar, new ParseResult()));
        Assert.Equal(ParseStatus.Parsed, Assert.Single(await r.GetAnalysedMembersAsync(otra)).Status);
    }

    [Fact]
    public async Task SaveParseResult_SustituyeElAnalisisAnteriorDelMismoContenido()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        string hash = SourceContent.From(BibliotecaAnalizada.Listar).Hash;
        int antes = (await b.Repositorio.FindUsagesAsync(["clientes", "SALDO"])).Count;

        await b.Repositorio.SaveParseResultAsync(hash, SourceParsers.Parse(BibliotecaAnalizada.Listar, "SQLRPGLE"), DateTime.Now);

        // Different casing on purpose: the count must match before and after, so names are matched
        // without regard to case, and saving again replaces the old rows (5 before, 5 after)
        // instead of adding to them.
        Assert.Equal(antes, (await b.Repositorio.FindUsagesAsync(["CLIENTES", "saldo"])).Count);
        // FACTURAR declara y lee CLIENTES; LISTAR lo usa en dos sentencias SQL, una de ellas con SALDO.
        Assert.Equal(5, antes);
    }

    [Fact]
    public async Task Esquema_SeMigraPorPasosDesdeUnaVersionAnterior()
    {
        using BibliotecaAnalizada b = await BibliotecaAnalizada.CrearAsync();
        await using (SqliteConnection c = new($"Data Source={b.Ruta}"))
        {
            c.Open();
            using SqliteCommand atras = c.CreateCommand();
            // Rolls the file back: three tables gone and user_version 2, so the repository must
            // rebuild them on opening.
            atras.CommandText = "DROP TABLE indice; DROP TABLE restriccion; DROP TABLE disparador; PRAGMA user_version = 2;";
            atras.ExecuteNonQuery();
        }

        AnalysisRepository abierto = new(b.Ruta);
        await abierto.SaveIndexesAsync(b.Instantanea, [new IndexInfo { Library = "VENTAS", Name = "IX", File = "CLIENTES" }]);

        Assert.Equal("IX", Assert.Single(await abierto.GetIndexesAsync(b.Instantanea)).Name);
        // Version 3 shows the upgrade ran, and the five fields still there show that the earlier
        // data was kept.
        Assert.Equal(3L, Version(b.Ruta));
        Assert.Equal(5, (await abierto.GetFieldsAsync(b.Instantanea)).Count);
    }

    [Fact]
    public async Task Esquema_PosteriorAlQueConoceElProgramaNoSeToca()
    {
        // A Guid in "N" format keeps the file name unique per run.
        string ruta = Path.Combine(Path.GetTempPath(), $"mibeto-analisis-{Guid.NewGuid():N}.db");
        try
        {
            await using (SqliteConnection c = new($"Data Source={ruta}"))
            {
                c.Open();
                using SqliteCommand futuro = c.CreateCommand();
                futuro.CommandText = "PRAGMA user_version = 9;";
                futuro.ExecuteNonQuery();
            }

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new AnalysisRepository(ruta).BeginSnapshotAsync("VENTAS", AnalysisScope.All, null, null, DateTime.Now));
            Assert.Contains("versión 9", ex.Message, StringComparison.Ordinal);
            Assert.Equal(9L, Version(ruta));
        }
        finally
        {
            // Pooled connections keep the file open, so the pools are cleared before the file is
            // deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(ruta);
        }
    }

    private static long Version(string ruta)
    {
        using SqliteConnection c = new($"Data Source={ruta}");
        c.Open();
        using SqliteCommand v = c.CreateCommand();
        v.CommandText = "PRAGMA user_version";
        return (long)v.ExecuteScalar()!;
    }
}
