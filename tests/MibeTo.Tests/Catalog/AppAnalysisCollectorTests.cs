/*
 * Integration tests for AppAnalysisCollector. It reads a library through the Db2 connection of
 * LibraryFixture into a temporary SQLite repository, which WhereUsedService then searches. The
 * first test seeds a table, a partitioned source table whose partition represents member FACTURAR,
 * and rows in QSYS2 catalog views. The second checks that phases which fail are left out of the
 * completed scope while the snapshot still closes. Dispose clears the SQLite pools before deleting
 * the file.
 */
using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.AppAnalysis.WhereUsed;
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.SourceAnalysis;
using MibeTo.Tests.Data;
using Microsoft.Data.Sqlite;

namespace MibeTo.Tests.Catalog;

/// <summary>El análisis de una biblioteca del IBM i, al repositorio local, y el «dónde se usa» sobre él.</summary>
public sealed class AppAnalysisCollectorTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>, IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own database file.
    /// </summary>
    private readonly string _ruta = Path.Combine(Path.GetTempPath(), $"mibeto-catalogo-{Guid.NewGuid():N}.db");
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task AnalyzeAsync_GuardaLaBibliotecaYElDondeSeUsaEncuentraElProgramaQueAbreElArchivo()
    {
        // QRPGLESRC has the columns of a source file and is partitioned by MIEMBRO, with one
        // partition for FACTURAR whose default fills MIEMBRO on the insert that leaves it out. The
        // program reference row ties FACTURAR to CLIENTES, and the member row gives the source
        // type RPGLE.
        string[] sentencias =
        [
            $"CREATE TABLE {Lib}.CLIENTES (CODIGO DECIMAL(7, 0) NOT NULL PRIMARY KEY, NOMBRE CHAR(30), CORREO VARCHAR(40))",
            $"CREATE TABLE {Lib}.QRPGLESRC (MIEMBRO VARCHAR(10), SRCSEQ DECIMAL(6, 2), SRCDAT DECIMAL(6, 0), SRCDTA CHAR(80)) " +
            "PARTITION BY LIST (MIEMBRO)",
            $"CREATE TABLE {Lib}.QRPGLESRC_1 PARTITION OF {Lib}.QRPGLESRC (MIEMBRO DEFAULT 'FACTURAR') FOR VALUES IN ('FACTURAR')",
            $"INSERT INTO {Lib}.QRPGLESRC (SRCSEQ, SRCDAT, SRCDTA) VALUES (1, 240101, '**free'), " +
            "(2, 240101, 'dcl-f CLIENTES usage(*update) keyed;'), (3, 240101, 'chain 1 CLIENTES;'), (4, 240101, '*inlr = *on;')",
            $"INSERT INTO QSYS2.MEMBER_ATTRIBUTES VALUES ('{Lib}', 'QRPGLESRC', 'FACTURAR', 'RPGLE', 'Facturar')",
            $"INSERT INTO QSYS2.PROGRAM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, PROGRAM_ATTRIBUTE) VALUES ('{Lib}', 'FACTURAR', 'RPGLE')",
            "INSERT INTO QSYS2.PROGRAM_REFERENCES (PROGRAM_LIBRARY, PROGRAM_NAME, OBJECT_LIBRARY, OBJECT_NAME, FILE_USAGE) " +
            $"VALUES ('{Lib}', 'FACTURAR', '{Lib}', 'CLIENTES', 5)",
        ];
        foreach (var sql in sentencias)
            await Db.ExecuteAsync(sql);
        var repositorio = new AnalysisRepository(_ruta);
        var alcance = AnalysisScope.Dashboard | AnalysisScope.Source;

        // The library is passed in lower case; the assertions expect Lib back, so case in the
        // argument must not matter.
        var instantanea = await new AppAnalysisCollector(Db, repositorio).AnalyzeAsync(Lib.ToLowerInvariant(), alcance);
        var usos = await new WhereUsedService(repositorio).FindAsync(instantanea.Id,
            new WhereUsedRequest { Name = "clientes", Kind = WhereUsedKind.Object });

        // Both requested scopes have to be reported as completed.
        Assert.Equal((Lib, SnapshotState.Completed, alcance), (instantanea.Library, instantanea.State, instantanea.CompletedScope));
        var referencia = Assert.Single(await repositorio.GetReferencesAsync(instantanea.Id), r => r.Program == "FACTURAR");
        Assert.Equal(("CLIENTES", ObjectUsage.Update, "RPGLE"), (referencia.ObjectName, referencia.Usage, referencia.Attribute));
        Assert.Contains(await repositorio.GetFilesAsync(instantanea.Id), f => f.Name == "CLIENTES" && f.Attribute == "PF");
        // La longitud de un VARCHAR no cuenta los 2 bytes de su prefijo.
        Assert.Equal([("CODIGO", 7), ("NOMBRE", 30), ("CORREO", 40)],
            (await repositorio.GetFieldsAsync(instantanea.Id, "CLIENTES")).Select(c => (c.Name, c.Length)));
        Assert.Equal([("FACTURAR", 2, UsageKind.Declaration), ("FACTURAR", 3, UsageKind.Read)],
            usos.Hits.Select(h => (h.Member.Name, h.Line, h.Usage)));
    }

    [Fact]
    public async Task AnalyzeAsync_UnaFaseQueFallaQuedaComoHuecoYLaInstantaneaSeCierra()
    {
        var repositorio = new AnalysisRepository(_ruta);
        var collector = new AppAnalysisCollector(Db, repositorio);

        // Una biblioteca que no existe: DSPFD falla en Archivos y Miembros; lo demás no tiene nada que leer.
        var instantanea = await collector.AnalyzeAsync("NOEXISTE", AnalysisScope.Dashboard);

        // Only Inventory, References and Relations count as completed. The failed phases are
        // missing from CompletedScope, yet the snapshot is closed and still usable.
        Assert.Equal(SnapshotState.Completed, instantanea.State);
        Assert.Equal(AnalysisScope.Inventory | AnalysisScope.References | AnalysisScope.Relations, instantanea.CompletedScope);
        Assert.True(instantanea.IsUsable);
        await Assert.ThrowsAsync<ArgumentException>(() => collector.AnalyzeAsync($"{Lib}/*ALL"));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_ruta);
    }
}
