/*
 * Covers the impact pipeline from SQL to plan. ImpactClassifier rates each statement,
 * ImpactAnalyzer combines those changes with the ImpactModelos facts into per-program actions, and
 * ImpactPlanBuilder turns the analysis into numbered steps and a script. RecompilePlanner orders
 * the programs and builds their compile commands. SubstituteLogicalBuilder produces DDS for a
 * logical that keeps the old format, and ImpactReferenceCache stores program references as JSON
 * files per system and library.
 */
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using MibeTo.Impact;
using MibeTo.Impact.Model;
using Xunit;
using static MibeTo.Tests.Impact.ImpactModelos;

namespace MibeTo.Tests.Impact;

public class ImpactClassifierTests
{
    [Fact]
    public void ClassifyAll_ClasificaCadaSentenciaYQuitaElMarcadorDesde()
    {
        // The blank second statement yields no change, so three inputs give two classified
        // changes.
        var changes = ImpactClassifier.ClassifyAll(
        [
            "ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLINOM SET DATA TYPE CHAR(10) -- DESDE CHAR(60)",
            "  ",
            "LABEL ON COLUMN VENTAS.CLIENTES (CLINOM TEXT IS 'Nombre')",
        ]);

        // Shrinking CHAR(60) to CHAR(10), which is known from the DESDE marker, is destructive,
        // while LABEL ON changes nothing.
        Assert.Equal([ImpactSeverity.Destructive, ImpactSeverity.None], changes.Select(c => c.Severity));
        // The marker comment is stripped from the Sql kept in the change.
        Assert.Equal("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLINOM SET DATA TYPE CHAR(10)", changes[0].Sql);
        Assert.Equal(["CLINOM"], changes[0].BreakingColumns);
    }

    /// <summary>
    /// Without a DESDE marker, a type change counts only as a format change. With the marker,
    /// losing scale or integer digits is destructive: (11,1), (11), or (11,4), which keeps 7
    /// integer digits instead of 9. Widening to (13,2) is not destructive. A rename lists both
    /// names, but only the old one breaks, and lowercase input yields uppercase names.
    /// </summary>
    [Theory]
    [InlineData("CREATE INDEX VENTAS.CLI_IX1 ON VENTAS.CLIENTES (CLINOM)", ImpactSeverity.None, "", "")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ADD CONSTRAINT PK_CLI PRIMARY KEY (CLICOD)", ImpactSeverity.None, "", "")]
    [InlineData("alter table ventas.clientes drop column clifax cascade", ImpactSeverity.Destructive, "CLIFAX", "CLIFAX")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES RENAME COLUMN CLINOM TO CLINOMBRE", ImpactSeverity.FormatChange, "CLINOM,CLINOMBRE", "CLINOM")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ADD COLUMN CLIMAIL VARCHAR(60)", ImpactSeverity.FormatChange, "CLIMAIL", "")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET DATA TYPE DECIMAL(13,2) -- DESDE DECIMAL(11,2)", ImpactSeverity.FormatChange, "CLISAL", "")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET DATA TYPE DECIMAL(11,1) -- DESDE DECIMAL(11,2)", ImpactSeverity.Destructive, "CLISAL", "CLISAL")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET DATA TYPE DECIMAL(11) -- DESDE DECIMAL(11,2)", ImpactSeverity.Destructive, "CLISAL", "CLISAL")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET DATA TYPE DECIMAL(11,4) -- DESDE DECIMAL(11,2)", ImpactSeverity.Destructive, "CLISAL", "CLISAL")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLICOD SET DATA TYPE CHAR(7) -- DESDE DECIMAL(7,0)", ImpactSeverity.Destructive, "CLICOD", "CLICOD")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET DATA TYPE DECIMAL(9,2)", ImpactSeverity.FormatChange, "CLISAL", "")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES ALTER COLUMN CLISAL SET NOT NULL", ImpactSeverity.FormatChange, "CLISAL", "")]
    [InlineData("ALTER TABLE VENTAS.CLIENTES VOLATILE", ImpactSeverity.FormatChange, "", "")]
    [InlineData("DELETE FROM VENTAS.CLIENTES", ImpactSeverity.None, "", "")]
    public void Classify_SegunLoQueLeHaceAlFormato(string sql, ImpactSeverity severity, string columns, string breaking)
    {
        var change = ImpactClassifier.Classify(sql);

        Assert.Equal(severity, change.Severity);
        Assert.Equal(columns, string.Join(",", change.Columns));
        Assert.Equal(breaking, string.Join(",", change.BreakingColumns));
    }
}

public class ImpactAnalyzerTests
{
    [Fact]
    public void Analyze_ClasificaCadaProgramaQueAbreElFormato()
    {
        var analysis = Analisis();

        // PGMF opens another file and is absent. PGMC's level Z9 differs from A1, PGMB reaches
        // CLIENTES through CLIENTL1 without source, PGMD reads CLIFAX, and PGME's CLIFAXES does
        // not count as a use.
        Assert.Equal(
        [
            ("PGMC", ProgramAction.AlreadyBroken), ("PGMB", ProgramAction.CannotRecompile), ("PGMA", ProgramAction.Recompile),
            ("PGMG", ProgramAction.Recompile), ("PGMD", ProgramAction.Review), ("PGME", ProgramAction.None),
        ], analysis.Programs.Select(p => (p.Reference.Name, p.Action)));
        Assert.Equal("CLIENTL1", analysis.Programs[1].Through?.Name);
        // Only the exact column name counts, so PGMD lists CLIFAX.
        Assert.Equal(["CLIFAX"], analysis.Programs[4].UsedBreakingColumns);
        Assert.Equal((ImpactLevel.Red, ImpactSeverity.Destructive, true, true),
            (analysis.Level, analysis.MaxSeverity, analysis.FormatChanges, analysis.SuggestSubstitute));
        // The counts trace from the list above: PGMA and PGMG to recompile, PGMD to review, PGMB
        // without source, PGMC broken, plus the dependents CLIENTL1 and VCLI.
        Assert.Equal("VENTAS/CLIENTES: 2 programa(s) a recompilar, 1 a revisar, 1 sin fuente, 1 ya roto(s) hoy, " +
                     "2 objeto(s) dependiente(s).", analysis.Summary);
        Assert.Equal(2, analysis.Warnings.Count);
        // The first warning names PGMG, the reference with level checking disabled.
        Assert.Contains("VENTAS/PGMG", analysis.Warnings[0], StringComparison.Ordinal);
        Assert.Equal(["VENTAS/PGMG"], analysis.LevelCheckDisabled.Select(p => p.QualifiedName));
        Assert.Equal(("SYSPROD", "DBA", 7), (analysis.SystemName, analysis.UserName, analysis.ProgramsScanned));
        Assert.Equal(new DateTimeOffset(2024, 5, 2, 9, 0, 0, TimeSpan.Zero), analysis.RunAt);
    }

    /// <summary>
    /// A new level A1 equals the current one, and a null level without a format read leaves nothing
    /// to compare. In either case no format change is reported.
    /// </summary>
    [Theory]
    [InlineData("A1", true)]
    [InlineData(null, false)]
    public void Analyze_SinCambioDeFormatoOSinHuellaNadieRecompila(string? newLevel, bool conFormato)
    {
        var analysis = ImpactAnalyzer.Analyze(Peticion(), Hechos(newLevel, conFormato));

        Assert.False(analysis.FormatChanges);
        Assert.Equal(0, analysis.RecompileCount + analysis.MissingSourceCount);
        // Sin formato leído no se puede afirmar que PGMC esté roto; con él, sí.
        Assert.Equal(conFormato, analysis.Programs.Any(p => p.Action == ProgramAction.AlreadyBroken));
        // PGMD stays under review in both cases.
        Assert.Contains(analysis.Programs, p => p.Reference.Name == "PGMD" && p.Action == ProgramAction.Review);
    }

    [Fact]
    public void Analyze_SinCambiosQueAfectenEsVerde()
    {
        var facts = Hechos("A1");
        // Removing the stale PGMC and PGMD, whose SQL names CLIFAX, leaves no program that could
        // be flagged.
        facts.References.RemoveAll(r => r.Name is "PGMC" or "PGMD");

        var analysis = ImpactAnalyzer.Analyze(Peticion("LABEL ON TABLE VENTAS.CLIENTES IS 'Clientes'"), facts);

        Assert.Equal(ImpactLevel.Green, analysis.Level);
        Assert.All(analysis.Programs, p => Assert.Equal(ProgramAction.None, p.Action));
        Assert.EndsWith("no hay que recompilar nada.", analysis.Summary, StringComparison.Ordinal);
        // Analyze fills RunAt even when no timestamp is passed.
        Assert.NotEqual(default, analysis.RunAt);
    }
}

public class ImpactPlanBuilderTests
{
    [Fact]
    public void Build_RespaldaCambiaRecompilaYVerifica()
    {
        // BackupDate sets the backup table's suffix, here CLIENTES_20240502 in IARES.
        var plan = ImpactPlanBuilder.Build(Analisis(), new ImpactPlanOptions { BackupDate = new DateOnly(2024, 5, 2) });

        // Warning steps carry "!" instead of a number and sit between the recompile step and the
        // verification step, which keeps number 4.
        Assert.Equal(
        [
            ("1", "Respaldo"), ("2", "Cambio de tabla"), ("3", "Recompilar 2 programa(s)"), ("!", "Bloqueante: PGMB"),
            ("!", "Revisar antes: PGMD"), ("!", "Ya roto hoy: PGMC"), ("4", "Verificar"),
        ], plan.Steps.Select(s => (s.NumberText, s.Title)));
        Assert.Equal("PGMA y PGMG", plan.Steps[2].Detail);
        // Comment lines are filtered out. The DROP is rated DataLoss, the ADD is rated Recreates,
        // and CL commands carry the prefix "CL: ".
        Assert.Equal(
        [
            ("CREATE TABLE IARES.CLIENTES_20240502 AS (SELECT * FROM VENTAS.CLIENTES) WITH DATA", DdlRisk.Safe),
            ("ALTER TABLE VENTAS.CLIENTES DROP COLUMN CLIFAX", DdlRisk.DataLoss),
            ("ALTER TABLE VENTAS.CLIENTES ADD COLUMN CLIMAIL VARCHAR(60)", DdlRisk.Recreates),
            ("CL: CRTBNDRPG PGM(VENTAS/PGMA) SRCFILE(VENTAS/QRPGLESRC) SRCMBR(PGMA)", DdlRisk.Safe),
            ("CL: CRTBNDRPG PGM(VENTAS/PGMG) SRCFILE(VENTAS/QRPGLESRC) SRCMBR(PGMG)", DdlRisk.Safe),
        ], plan.Script.Statements.Where(s => !s.IsComment).Select(s => (s.Sql, s.Risk)));
        // No substitute was passed, so the plan has none.
        Assert.Null(plan.Substitute);
        Assert.Equal(2, plan.Recompiles.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Build_ConLogicoSustitutoRenombraYCreaElLogicoAntesDelCambio(bool incluir)
    {
        var analysis = Analisis();
        // A one-field substitute built from the same analysis is handed to the plan, and
        // IncludeSubstitute alone decides whether it is used.
        var substitute = SubstituteLogicalBuilder.Build(analysis, [new PhysicalFieldMetadata { Name = "CLICOD", Ordinal = 1 }]);

        var plan = ImpactPlanBuilder.Build(analysis, new ImpactPlanOptions { IncludeSubstitute = incluir }, substitute);

        Assert.Equal(incluir, plan.Substitute is not null);
        Assert.Equal(incluir ? "Lógico sustituto CLIENTES" : "Cambio de tabla", plan.Steps[1].Title);
        var cl = plan.Script.Statements.Where(s => s.Sql.StartsWith("CL: RNMOBJ", StringComparison.Ordinal)
                                                   || s.Sql.StartsWith("CL: CRTLF", StringComparison.Ordinal)).Select(s => s.Sql);
        // With the substitute, the physical file is renamed to CLIENTEST before the logical named
        // CLIENTES is created from QDDSSRC. Without it, neither CL step appears.
        Assert.Equal(incluir
            ? ["CL: RNMOBJ OBJ(VENTAS/CLIENTES) OBJTYPE(*FILE) NEWOBJ(CLIENTEST)", "CL: CRTLF FILE(VENTAS/CLIENTES) SRCFILE(VENTAS/QDDSSRC)"]
            : Array.Empty<string>(), cl);
        // Los ALTER van al físico: con sustituto, VENTAS.CLIENTES es ya el lógico.
        Assert.Equal(incluir
            ? ["ALTER TABLE VENTAS.CLIENTEST DROP COLUMN CLIFAX", "ALTER TABLE VENTAS.CLIENTEST ADD COLUMN CLIMAIL VARCHAR(60)"]
            : ["ALTER TABLE VENTAS.CLIENTES DROP COLUMN CLIFAX", "ALTER TABLE VENTAS.CLIENTES ADD COLUMN CLIMAIL VARCHAR(60)"],
            plan.Script.Statements.Where(s => s.Sql.StartsWith("ALTER", StringComparison.Ordinal)).Select(s => s.Sql));
    }
}

public class RecompilePlannerTests
{
    /// <summary>
    /// Builds an affected program whose source is NotFound when sourceFile is null, and otherwise a
    /// member of the same name in sourceFile.
    /// </summary>
    private static AffectedProgram Afectado(string name, string type, string? sourceType, string? sourceFile,
        ProgramAction action = ProgramAction.Recompile, params string[] modules) => new()
    {
        Reference = Ref(name, "CLIENTES", FileAccessKind.Native, type: type, sourceType: sourceType, modules: modules),
        Action = action,
        Explanation = "",
        Source = sourceFile is null ? SourceLocation.NotFound : Fuente(name, file: sourceFile),
    };

    [Fact]
    public void Plan_ModulosAntesQueProgramasYEstosAntesQueServicio()
    {
        // P0 is only under review and is left out. The rest are ordered modules first, then
        // programs, then service programs.
        var steps = RecompilePlanner.Plan(
        [
            Afectado("S1", "*SRVPGM", "RPGLE", "QRPGLESRC"),
            Afectado("P2", "*PGM", "RPGLE", null),
            Afectado("P0", "*PGM", "RPGLE", "QRPGLESRC", ProgramAction.Review),
            Afectado("M1", "*MODULE", "RPGLE", "QRPGLESRC"),
            Afectado("P1", "*PGM", "RPGLE", "QRPGLESRC"),
        ]);

        Assert.Equal(["VENTAS/M1", "VENTAS/P1", "VENTAS/P2", "VENTAS/S1"], steps.Select(s => s.QualifiedName));
        // P2 has no source, so its step keeps its place but holds a comment line instead of a
        // command.
        Assert.StartsWith("-- No se puede generar el mandato de VENTAS/P2", steps[2].Command, StringComparison.Ordinal);
        // The service program is updated with UPDSRVPGM from its same-named module.
        Assert.Equal("UPDSRVPGM SRVPGM(VENTAS/S1) MODULE(VENTAS/S1)", steps[3].Command);
    }

    /// <summary>
    /// Cases with two modules (P and UTIL) compile only the program's own module and then run
    /// UPDPGM. The two commands are joined by "|" here and by newlines in the step.
    /// </summary>
    [Theory]
    [InlineData("*PGM", "SQLRPGLE", "QSQLRPGLESRC", 0, "CRTSQLRPGI OBJ(VENTAS/P) SRCFILE(VENTAS/QSQLRPGLESRC) SRCMBR(P) OBJTYPE(*PGM)")]
    [InlineData("*PGM", null, "QCLLESRC", 0, "CRTBNDCL PGM(VENTAS/P) SRCFILE(VENTAS/QCLLESRC) SRCMBR(P)")]
    [InlineData("*PGM", "CLP", "QCLSRC", 0, "CRTCLPGM PGM(VENTAS/P) SRCFILE(VENTAS/QCLSRC) SRCMBR(P)")]
    [InlineData("*PGM", "CBLLE", "QCBLLESRC", 0, "CRTBNDCBL PGM(VENTAS/P) SRCFILE(VENTAS/QCBLLESRC) SRCMBR(P)")]
    [InlineData("*MODULE", "SQLRPGLE", "QSQLRPGLESRC", 0, "CRTSQLRPGI OBJ(VENTAS/P) SRCFILE(VENTAS/QSQLRPGLESRC) SRCMBR(P) OBJTYPE(*MODULE)")]
    [InlineData("*MODULE", "CLLE", "QCLLESRC", 0, "CRTCLMOD MODULE(VENTAS/P) SRCFILE(VENTAS/QCLLESRC) SRCMBR(P)")]
    [InlineData("*PGM", "RPGLE", "QRPGLESRC", 2, "CRTRPGMOD MODULE(VENTAS/P) SRCFILE(VENTAS/QRPGLESRC) SRCMBR(P)|UPDPGM PGM(VENTAS/P) MODULE(VENTAS/P)")]
    [InlineData("*PGM", "SQLRPGLE", "QSQLRPGLESRC", 2, "CRTSQLRPGI OBJ(VENTAS/P) SRCFILE(VENTAS/QSQLRPGLESRC) SRCMBR(P) OBJTYPE(*MODULE)|UPDPGM PGM(VENTAS/P) MODULE(VENTAS/P)")]
    [InlineData("*PGM", "CLLE", "QCLLESRC", 2, "CRTCLMOD MODULE(VENTAS/P) SRCFILE(VENTAS/QCLLESRC) SRCMBR(P)|UPDPGM PGM(VENTAS/P) MODULE(VENTAS/P)")]
    public void Plan_ElMandatoSegunTipoDeObjetoYDeFuente(string type, string? sourceType, string file, int modules, string command)
    {
        // A modules value of 0 becomes an empty list, and any other value becomes the pair P and
        // UTIL.
        var step = Assert.Single(RecompilePlanner.Plan(
            [Afectado("P", type, sourceType, file, modules: modules == 0 ? [] : ["P", "UTIL"])]));

        Assert.Equal(command.Replace("|", Environment.NewLine, StringComparison.Ordinal), step.Command);
        // A missing source type must add a note that CLLE was inferred, as in the QCLLESRC case.
        Assert.Equal(sourceType is null, step.Notes.Any(n => n.Contains("se dedujo «CLLE»", StringComparison.Ordinal)));
        // Programs bound from modules get a note naming the two modules.
        Assert.Equal(modules > 0, step.Notes.Any(n => n.Contains("2 módulos", StringComparison.Ordinal)));
    }
}

public class SubstituteLogicalTests
{
    [Fact]
    public void Build_DdsConElFormatoYLosCamposOriginalesEnOrden()
    {
        // The fields are given out of order, so the output must sort them by Ordinal.
        PhysicalFieldMetadata[] fields =
        [
            new() { Name = "CLINOM", Ordinal = 2 },
            new() { Name = "CLICOD", Ordinal = 1 },
        ];

        var substitute = SubstituteLogicalBuilder.Build(Analisis(), fields)!;

        Assert.Equal(("CLIENTES", "CLIENTEST", "CLIENTR", "A1"),
            (substitute.OriginalName, substitute.RenamedPhysical, substitute.Format, substitute.LevelId));
        Assert.Equal(["CLICOD", "CLINOM"], substitute.Fields);
        var lines = substitute.Dds.Split(Environment.NewLine);
        Assert.Contains("     A          R CLIENTR                       PFILE(CLIENTEST)", lines);
        // The two field lines are the elements just before the last element of the split.
        Assert.Equal(["     A            CLICOD    ", "     A            CLINOM    "], lines[^3..^1]);
        // PGMB, PGMA and PGMG are the programs the substitute protects. PGMB, which has no source,
        // is the one rescued without source.
        Assert.Equal(["PGMB", "PGMA", "PGMG"], substitute.ProtectedPrograms.Select(p => p.Reference.Name));
        Assert.Equal(["PGMB"], substitute.RescuedWithoutSource.Select(p => p.Reference.Name));
        // With no physical fields, no substitute is built.
        Assert.Null(SubstituteLogicalBuilder.Build(Analisis(), []));
    }

    /// <summary>
    /// The name is trimmed and uppercased. Under ten characters a T is appended, and at ten the
    /// last character becomes T. If it already is T, as in CLIENTES0T, the character before it
    /// changes too, so the result differs from the input.
    /// </summary>
    [Theory]
    [InlineData("clientes", "CLIENTEST")]
    [InlineData("CLIENTES01", "CLIENTES0T")]
    [InlineData("CLIENTES0T", "CLIENTESTT")]
    [InlineData(" a ", "AT")]
    public void NombreRenombrado_CabeEnDiezCaracteres(string table, string expected) =>
        Assert.Equal(expected, SubstituteLogicalBuilder.NombreRenombrado(table));
}

public class ImpactReferenceCacheTests
{
    [Fact]
    public async Task Cache_GuardaLeeEInvalidaLasReferenciasDeUnaBiblioteca()
    {
        // A unique temp folder keeps runs apart, and the finally block deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "mibeto-impacto-" + Guid.NewGuid().ToString("N"));
        try
        {
            var cache = new ImpactReferenceCache(folder);
            var refs = Hechos().References.Take(2).ToList();
            // The first reference gets combined access flags and two modules, to check that flags
            // and lists survive the round trip.
            refs[0] = Ref("PGMA", "CLIENTES", FileAccessKind.Native | FileAccessKind.Sql, modules: ["PGMA", "UTIL"]);

            await cache.SaveAsync("sys 1", "ventas", refs);
            // The file name is uppercased with spaces turned into underscores, so "sys 1"/"ventas"
            // is saved as SYS_1_VENTAS.json and found again with "SYS 1"/"VENTAS".
            var loaded = await cache.LoadAsync("SYS 1", "VENTAS");

            Assert.True(File.Exists(Path.Combine(folder, "SYS_1_VENTAS.json")));
            Assert.NotNull(loaded);
            // The library comes back uppercased, while the system keeps the text it was saved
            // with.
            Assert.Equal(("VENTAS", "sys 1"), (loaded.Library, loaded.System));
            Assert.Equal(["VENTAS/PGMA", "VENTAS/PGMB"], loaded.References.Select(r => r.QualifiedName));
            var first = loaded.References[0];
            Assert.Equal((FileAccessKind.Native | FileAccessKind.Sql, FileUsage.Input | FileUsage.Update, "A1", 2),
                (first.Access, first.Usage, first.CompiledLevelId, first.Modules.Count));
            Assert.Equal("*LIBL/CLIENTL1", loaded.References[1].QualifiedFile);

            // After Invalidate, the same load yields null.
            cache.Invalidate("SYS 1", "VENTAS");
            Assert.Null(await cache.LoadAsync("SYS 1", "VENTAS"));

            // A corrupt JSON file also loads as null instead of throwing.
            await File.WriteAllTextAsync(Path.Combine(folder, "SYS_1_COMPRAS.json"), "{ roto");
            Assert.Null(await cache.LoadAsync("SYS 1", "COMPRAS"));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }
}
