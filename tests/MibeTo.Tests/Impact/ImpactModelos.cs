/*
 * Builds the shared scenario for the impact tests: a request that drops CLIFAX and adds CLIMAIL to
 * VENTAS/CLIENTES, and facts whose format level moves from A1 to B2. The seven program references
 * cover direct and logical-file access, a stale compiled level, SQL access with and without the
 * dropped column, an unrelated file, and a disabled level check. Analisis runs the analyzer with a
 * fixed system, user, duration and timestamp, so its summary and RunAt can be asserted exactly.
 */
using MibeTo.Impact;
using MibeTo.Impact.Model;

namespace MibeTo.Tests.Impact;

/// <summary>
/// Quitar CLIFAX y añadir CLIMAIL a VENTAS/CLIENTES (huella A1 → B2), con un lógico que comparte
/// el formato, una vista y los programas que los abren.
/// </summary>
internal static class ImpactModelos
{
    /// <summary>
    /// With no statements it classifies the two default ALTERs. Any statements passed replace them
    /// entirely.
    /// </summary>
    public static ImpactRequest Peticion(params string[] sql) => new()
    {
        Library = "VENTAS",
        Table = "CLIENTES",
        Changes = ImpactClassifier.ClassifyAll(sql.Length > 0
            ? sql
            : ["ALTER TABLE VENTAS.CLIENTES DROP COLUMN CLIFAX", "ALTER TABLE VENTAS.CLIENTES ADD COLUMN CLIMAIL VARCHAR(60)"]),
    };

    /// <summary>
    /// file accepts FILE or LIB/FILE and splits at the first slash. Without a library it defaults
    /// to VENTAS, and *LIBL is kept as library text.
    /// </summary>
    public static ProgramReference Ref(string name, string file, FileAccessKind access, string? level = "A1",
        string type = "*PGM", string? sourceType = "RPGLE", bool lvlchkNo = false, params string[] modules) => new()
    {
        Library = "VENTAS",
        Name = name,
        ObjectType = type,
        FileLibrary = file.Contains('/') ? file[..file.IndexOf('/')] : "VENTAS",
        FileName = file.Contains('/') ? file[(file.IndexOf('/') + 1)..] : file,
        Usage = FileUsage.Input | FileUsage.Update,
        Access = access,
        CompiledLevelId = level,
        CompiledAt = new DateTime(2023, 6, 1),
        SourceType = sourceType,
        LevelCheckDisabled = lvlchkNo,
        Modules = modules,
    };

    public static SourceLocation Fuente(string member, SourceState state = SourceState.Exact, string file = "QRPGLESRC") =>
        new("VENTAS", file, member, state);

    /// <summary>
    /// PGMC is compiled against Z9 rather than the current A1. PGMD's SQL names the dropped CLIFAX,
    /// while PGME's CLIFAXES only begins with it. PGMB and PGMC have no source entry. Both maps are
    /// keyed by LIB/NAME, ignoring case.
    /// </summary>
    public static ImpactFacts Hechos(string? newLevel = "B2", bool conFormato = true) => new()
    {
        Format = conFormato ? new RecordFormatInfo("VENTAS", "CLIENTES", "CLIENTR", "A1", 120) : null,
        NewLevelId = newLevel,
        ProgramsScanned = 7,
        Dependents =
        [
            new DependentObject
            {
                // CLIENTL1 shares the physical file's format, and it is the logical through which
                // PGMB reaches CLIENTES.
                Library = "VENTAS", Name = "CLIENTL1", Kind = DependentKind.LogicalFile, LevelId = "A1",
                SharesFormat = true, SharesFormatReason = "comparte el formato", RecordCount = 500_000,
            },
            new DependentObject { Library = "VENTAS", Name = "VCLI", Kind = DependentKind.View },
        ],
        References =
        [
            Ref("PGMA", "CLIENTES", FileAccessKind.Native),
            Ref("PGMB", "*LIBL/CLIENTL1", FileAccessKind.Native),
            Ref("PGMC", "CLIENTES", FileAccessKind.Native, level: "Z9"),
            Ref("PGMD", "CLIENTES", FileAccessKind.Sql, level: null, sourceType: "SQLRPGLE"),
            Ref("PGME", "CLIENTES", FileAccessKind.Sql, level: null, sourceType: "SQLRPGLE"),
            Ref("PGMF", "OTRO", FileAccessKind.Native),
            Ref("PGMG", "VENTAS/CLIENTES", FileAccessKind.Native, lvlchkNo: true),
        ],
        Sources = new(StringComparer.OrdinalIgnoreCase)
        {
            ["VENTAS/PGMA"] = Fuente("PGMA"),
            ["VENTAS/PGMD"] = Fuente("PGMD", file: "QSQLRPGLESRC"),
            ["VENTAS/PGME"] = Fuente("PGME", file: "QSQLRPGLESRC"),
            ["VENTAS/PGMG"] = Fuente("PGMG", SourceState.Modified),
        },
        SourceText = new(StringComparer.OrdinalIgnoreCase)
        {
            ["VENTAS/PGMD"] = "EXEC SQL SELECT CLINOM, CLIFAX INTO :NOM, :FAX FROM CLIENTES;",
            ["VENTAS/PGME"] = "EXEC SQL SELECT CLINOM, CLIFAXES INTO :NOM FROM CLIENTES;",
        },
    };

    public static ImpactAnalysis Analisis() =>
        ImpactAnalyzer.Analyze(Peticion(), Hechos(), "SYSPROD", "DBA", TimeSpan.FromSeconds(3),
            new DateTimeOffset(2024, 5, 2, 9, 0, 0, TimeSpan.Zero));
}
