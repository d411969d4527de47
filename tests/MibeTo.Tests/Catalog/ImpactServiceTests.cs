/*
 * Seeds a table, its dependent index and view, a source member and the catalog rows that tie
 * programs to the table, then runs the impact analysis for an ALTER TABLE. The analysis reports
 * the record format and whether its new level identifier was simulated or only estimated. It also
 * reports which dependents share the format and what each referencing program must do. Other tests
 * cover a caller-supplied simulation library, a reference cache, and the estimate made when no
 * simulator is given.
 */
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.Impact;
using MibeTo.Impact.Model;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>El impacto de cambiar una columna en una tabla del IBM i, con sus dependientes y sus programas.</summary>
public class ImpactServiceTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task AnalyzeAsync_SimulaLaHuellaYListaDependientesYProgramas()
    {
        // The partitioned QRPGLESRC acts as a source file whose FACTURAR partition holds a line
        // declaring CLIENTES for update. BOUND_MODULE_INFO points program FACTURAR at that member,
        // and PROGRAM_REFERENCES gives FACTURAR a direct reference to CLIENTES and LISTAR one
        // through the index CLIENTL1.
        string[] sentencias =
        [
            $"CREATE TABLE {Lib}.CLIENTES (CODIGO DECIMAL(7, 0) NOT NULL PRIMARY KEY, NOMBRE CHAR(30))",
            $"CREATE INDEX {Lib}.CLIENTL1 ON {Lib}.CLIENTES (NOMBRE)",
            $"CREATE VIEW {Lib}.VCLIENTES AS SELECT CODIGO, NOMBRE FROM {Lib}.CLIENTES",
            $"CREATE TABLE {Lib}.QRPGLESRC (MIEMBRO VARCHAR(10), SRCSEQ DECIMAL(6, 2), SRCDAT DECIMAL(6, 0), SRCDTA CHAR(80)) " +
            "PARTITION BY LIST (MIEMBRO)",
            $"CREATE TABLE {Lib}.QRPGLESRC_1 PARTITION OF {Lib}.QRPGLESRC (MIEMBRO DEFAULT 'FACTURAR') FOR VALUES IN ('FACTURAR')",
            $"INSERT INTO {Lib}.QRPGLESRC (SRCSEQ, SRCDAT, SRCDTA) VALUES (1, 240101, 'dcl-f CLIENTES usage(*update);')",
            "INSERT INTO QSYS2.PROGRAM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, PROGRAM_ATTRIBUTE) " +
            $"VALUES ('{Lib}', 'FACTURAR', 'RPGLE'), ('{Lib}', 'LISTAR', 'RPGLE')",
            "INSERT INTO QSYS2.BOUND_MODULE_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, BOUND_MODULE, SOURCE_FILE_LIBRARY, SOURCE_FILE, " +
            $"SOURCE_FILE_MEMBER) VALUES ('{Lib}', 'FACTURAR', 'FACTURAR', '{Lib}', 'QRPGLESRC', 'FACTURAR')",
            "INSERT INTO QSYS2.PROGRAM_REFERENCES (PROGRAM_LIBRARY, PROGRAM_NAME, OBJECT_LIBRARY, OBJECT_NAME, FILE_USAGE) " +
            $"VALUES ('{Lib}', 'FACTURAR', '{Lib}', 'CLIENTES', 5), ('{Lib}', 'LISTAR', '{Lib}', 'CLIENTL1', 1)",
        ];
        foreach (var sql in sentencias)
            await Db.ExecuteAsync(sql);
        var request = new ImpactRequest
        {
            Library = Lib, Table = "CLIENTES",
            Changes = ImpactClassifier.ClassifyAll([$"ALTER TABLE {Lib}.CLIENTES ADD COLUMN EMAIL VARCHAR(60)"]),
        };

        // With a FormatSimulator the new level identifier is computed rather than estimated.
        var analisis = await new ImpactService(Db, simulator: new FormatSimulator(Db)).AnalyzeAsync(request);

        // Adding a column changes the format, and LevelIdEstimated is false because the simulator
        // ran.
        Assert.Equal(("CLIENTES", false, true), (analisis.Format!.Format, analisis.LevelIdEstimated, analisis.FormatChanges));
        // The index shares the table's format and the view does not.
        Assert.Equal([("CLIENTL1", true), ("VCLIENTES", false)], analisis.Dependents.Select(d => (d.Name, d.SharesFormat)));
        // The index that shares the format receives the table's new level identifier.
        Assert.Equal(analisis.NewLevelId, analisis.Dependents[0].NewLevelId);
        // LISTAR has no BOUND_MODULE_INFO row and reaches the table only through CLIENTL1, and is
        // expected as CannotRecompile. FACTURAR references the table directly and has a bound
        // source member, and is expected as Recompile.
        Assert.Equal([("LISTAR", ProgramAction.CannotRecompile, "CLIENTL1"), ("FACTURAR", ProgramAction.Recompile, null)],
            analisis.Programs.Select(p => (p.Reference.Name, p.Action, p.Through?.Name)));
        // The source is found exactly through the bound module's member, and FILE_USAGE 5 is
        // rendered as the text shown.
        Assert.Equal((SourceState.Exact, "entrada, actualización"), (analisis.Programs[1].Source.State, analisis.Programs[1].Reference.UsageText));
        Assert.Empty((await Db.QueryAsync("SELECT OBJNAME FROM TABLE(QSYS2.OBJECT_STATISTICS('*ALLUSR', '*LIB')) X " +
            $"WHERE OBJNAME LIKE '{FormatSimulator.LibraryPrefix}%'")).Rows);   // la biblioteca de simulación no queda
    }

    [Fact]
    public async Task AnalyzeAsync_ConUnaBibliotecaDeSimulacionIndicadaQueYaExisteSimulaUnaVezYOtra()
    {
        // The test creates the simulation library itself and deletes it after both runs.
        var simulacion = IbmiStandIn.NewLibrary();
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.PEDIDOS (ID INTEGER NOT NULL)");
        await Db.ExecuteCommandAsync($"CRTLIB LIB({simulacion})");
        var request = new ImpactRequest
        {
            Library = Lib, Table = "PEDIDOS", Changes = ImpactClassifier.ClassifyAll([$"ALTER TABLE {Lib}.PEDIDOS ADD COLUMN NOTA CHAR(10)"]),
        };
        var service = new ImpactService(Db, simulator: new FormatSimulator(Db, simulacion));

        // Two runs against the same library, which already exists, must both succeed with the same
        // new level identifier.
        var analisis = new[] { await service.AnalyzeAsync(request), await service.AnalyzeAsync(request) };
        await Db.ExecuteCommandAsync($"DLTLIB LIB({simulacion})");

        Assert.All(analisis, a => Assert.Equal((false, analisis[0].NewLevelId), (a.LevelIdEstimated, a.NewLevelId)));
        // The simulated identifier differs from the current one because a column was added.
        Assert.NotEqual(analisis[0].Format!.LevelId, analisis[0].NewLevelId);
    }

    [Fact]
    public async Task AnalyzeAsync_ConCacheYUnModuloQueSeLlamaComoSuPrograma()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.CACHEADA (ID INTEGER NOT NULL)");
        await Db.ExecuteAsync($"INSERT INTO QSYS2.PROGRAM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME) VALUES ('{Lib}', 'PCACHE')");
        // A *MODULE with the same name as program PCACHE is registered in OTHER_OBJECTS; the
        // analysis must still report one program.
        await Db.ExecuteAsync($"INSERT INTO QSYS2.OTHER_OBJECTS (OBJLIB, OBJNAME, OBJTYPE) VALUES ('{Lib}', 'PCACHE', '*MODULE')");
        await Db.ExecuteAsync("INSERT INTO QSYS2.PROGRAM_REFERENCES (PROGRAM_LIBRARY, PROGRAM_NAME, OBJECT_LIBRARY, OBJECT_NAME, " +
            $"FILE_USAGE) VALUES ('{Lib}', 'PCACHE', '{Lib}', 'CACHEADA', 1)");
        var request = new ImpactRequest { Library = Lib, Table = "CACHEADA", Changes = ImpactClassifier.ClassifyAll([$"ALTER TABLE {Lib}.CACHEADA ADD COLUMN NOTA CHAR(10)"]) };
        // The cache uses a fresh temporary directory, so nothing from earlier runs is in it when
        // the first analysis starts.
        var service = new ImpactService(Db, cache: new ImpactReferenceCache(Directory.CreateTempSubdirectory().FullName));

        var analisis = new[] { await service.AnalyzeAsync(request), await service.AnalyzeAsync(request) };

        // Both runs with the same cache must list exactly PCACHE.
        Assert.All(analisis, a => Assert.Equal("PCACHE", a.Programs.Single().Reference.Name));
    }

    [Theory]
    [InlineData("ARTICULOS", "ALTER TABLE {0}.ARTICULOS ADD COLUMN NOTA CHAR(10)", true, ProgramAction.CannotRecompile)]
    [InlineData("FAMILIAS", "LABEL ON COLUMN {0}.FAMILIAS.ID IS 'Codigo'", false, ProgramAction.None)]
    public async Task AnalyzeAsync_SinSimuladorEstimaLaHuellaYSinCambioDeFormatoNoHayQueRecompilar(
        string tabla, string cambio, bool estimada, ProgramAction accion)
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.{tabla} (ID INTEGER NOT NULL)");
        await Db.ExecuteAsync($"INSERT INTO QSYS2.PROGRAM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME) VALUES ('{Lib}', 'P{tabla}')");
        // The reference names '*LIBL' instead of the library, and must still be matched to the
        // table.
        await Db.ExecuteAsync("INSERT INTO QSYS2.PROGRAM_REFERENCES (PROGRAM_LIBRARY, PROGRAM_NAME, OBJECT_LIBRARY, OBJECT_NAME, " +
            $"FILE_USAGE) VALUES ('{Lib}', 'P{tabla}', '*LIBL', '{tabla}', 2)");
        var request = new ImpactRequest { Library = Lib, Table = tabla, Changes = ImpactClassifier.ClassifyAll([string.Format(cambio, Lib)]) };

        var analisis = await new ImpactService(Db).AnalyzeAsync(request);

        Assert.Equal(estimada, analisis.LevelIdEstimated);
        // An estimated identifier is the fixed text "(cambia, sin simular)"; otherwise it equals
        // the current one.
        Assert.Equal(estimada ? "(cambia, sin simular)" : analisis.Format!.LevelId, analisis.NewLevelId);
        Assert.Equal(("P" + tabla, accion), (analisis.Programs.Single().Reference.Name, analisis.Programs.Single().Action));
    }
}
