/*
 * Tests the data comparison chain built on Archivos.Clientes metadata. DataComparisonPlan.Build
 * matches the fields of two physical files and decides the key, the compared fields and each
 * exclusion with its reason. DataComparisonSqlBuilder turns that plan into Db2 SQL text: counts,
 * QTEMP work tables of differences and one-side rows, paged detail and sync inserts.
 * KeyRange.Split cuts a numeric key span into chunks that the builder adds as bounds.
 * DataSyncPlan.Build takes a plan plus a row count and decides whether the missing rows can be
 * inserted. Each test adjusts fresh metadata before building.
 */
using MibeTo.Compare.DataComparison;
using MibeTo.Core.Model;
using Xunit;
using static MibeTo.Tests.Compare.Archivos;

namespace MibeTo.Tests.Compare;

public class DataComparisonPlanTests
{
    /// <summary>
    /// Defaults to key mode UniqueKey, member *FIRST, no filter and no hash, with DESA/CLIENTES as
    /// source and PROD/CLIENTES as target. Null key or exclusion arrays become empty lists through
    /// the spread.
    /// </summary>
    internal static DataComparisonRequest Request(KeyMode mode = KeyMode.UniqueKey, string? filter = null, string member = "*FIRST",
        string[]? keys = null, string[]? excluded = null, bool hash = false) => new()
    {
        SourceLibrary = "DESA", TargetLibrary = "PROD", FileName = "CLIENTES", KeyMode = mode, WhereFilter = filter, Member = member,
        KeyFields = [.. keys ?? []], ExcludedFields = [.. excluded ?? []], UseHashFastCompare = hash,
    };

    /// <summary>
    /// The source gains CLIOBS. The target lengthens CLINOM from 40 to 50, turns CLIALT from L into
    /// packed, and gains CLIUSR. CLISAL is excluded in lower case, and the test expects it to match
    /// anyway.
    /// </summary>
    [Fact]
    public void Build_EmparejaPorLaLlaveYExplicaCadaCampoQueQuedaFuera()
    {
        var source = Clientes("DESA");
        source.Fields.Add(Campo("CLIOBS", 5, "A", 100));
        var target = Clientes("PROD");
        target.Fields[1].Length = 50;                       // CLINOM: mismo tipo, más largo
        target.Fields[3] = Campo("CLIALT", 4, "P", 8);      // CLIALT: fecha contra número
        target.Fields.Add(Campo("CLIUSR", 6, "A", 10));

        var plan = DataComparisonPlan.Build(Request(excluded: ["clisal"]), source, target);

        Assert.True(plan.CanRun);
        // UniqueKey mode takes the key from the source access path, which here is CLICOD.
        Assert.Equal(["CLICOD"], plan.KeyFields);
        var nombre = Assert.Single(plan.ComparedFields);
        // Only CLINOM is left. Its lengths 40 and 50 differ, so it needs conversion, and the
        // common length is the larger one, 50.
        Assert.Equal(("CLINOM", FieldCategory.Character, true, 50), (nombre.Name, nombre.Category, nombre.NeedsConversion, nombre.CommonLength));
        // The expected order of exclusions is: the key, then fields chosen by the user, then
        // incompatible types, then fields only in the source, then fields only in the target.
        Assert.Equal(
        [
            ("CLICOD", FieldExclusionReason.IsKeyField),
            ("CLISAL", FieldExclusionReason.ChosenByUser),
            ("CLIALT", FieldExclusionReason.IncompatibleType),
            ("CLIOBS", FieldExclusionReason.OnlyInSource),
            ("CLIUSR", FieldExclusionReason.OnlyInTarget),
        ], plan.Excluded.Select(e => (e.Field, e.Reason)));
        // Only the number of warnings is checked here, not their text.
        Assert.Equal(2, plan.Warnings.Count);
        Assert.Equal("CLICOD", plan.KeyText);
    }

    [Fact]
    public void Build_ProblemasDeLlave()
    {
        var sinLlave = Clientes("DESA");
        // Empty access path metadata leaves the file without key fields, so UniqueKey mode reports
        // NoKey.
        sinLlave.AccessPath = new AccessPathMetadata();
        Assert.Equal(PlanProblem.NoKey, DataComparisonPlan.Build(Request(), sinLlave, Clientes("PROD")).Problem);

        // "cliNom" is accepted despite its case, but CLIXXX exists in neither file. The problem
        // message names the missing field, and the plan cannot run.
        var plan = DataComparisonPlan.Build(Request(KeyMode.ChosenFields, keys: ["cliNom", "CLIXXX"]), Clientes("DESA"), Clientes("PROD"));
        Assert.Equal(PlanProblem.KeyFieldMissing, plan.Problem);
        Assert.Contains("CLIXXX", plan.ProblemMessage, StringComparison.Ordinal);
        Assert.False(plan.CanRun);

        var otroTipo = Clientes("PROD");
        // Changing the key field's DDS type from P to S on one side makes the key incompatible.
        otroTipo.Fields[0].DataType = "S";
        Assert.Equal(PlanProblem.KeyFieldIncompatible, DataComparisonPlan.Build(Request(), Clientes("DESA"), otroTipo).Problem);

        // Excluding every non-key field leaves no field to compare.
        Assert.Equal(PlanProblem.NothingToCompare,
            DataComparisonPlan.Build(Request(excluded: ["CLINOM", "CLISAL", "CLIALT"]), Clientes("DESA"), Clientes("PROD")).Problem);

        var noUnica = Clientes("DESA");
        // A key that is not unique does not stop the plan. It adds exactly one warning that
        // contains "no es única".
        noUnica.AccessPath.IsUnique = false;
        Assert.Contains("no es única", Assert.Single(DataComparisonPlan.Build(Request(), noUnica, Clientes("PROD")).Warnings), StringComparison.Ordinal);

        // Matching by relative record number needs no key. It runs on the keyless file, has empty
        // KeyFields, and gives a KeyText that starts with "RRN".
        var porRrn = DataComparisonPlan.Build(Request(KeyMode.RelativeRecordNumber), sinLlave, Clientes("PROD"));
        Assert.True(porRrn.CanRun);
        Assert.Empty(porRrn.KeyFields);
        Assert.StartsWith("RRN", porRrn.KeyText, StringComparison.Ordinal);
    }

    /// <summary>
    /// The category depends on both the DDS type and the CCSID. Character "A" with CCSID 65535
    /// becomes Binary. Lower-case "b" is Numeric, "J" is Character, "5" is Binary, and an unknown
    /// "X" is Other.
    /// </summary>
    [Theory]
    [InlineData("A", null, FieldCategory.Character)]
    [InlineData("A", 65535, FieldCategory.Binary)]
    [InlineData("J", null, FieldCategory.Character)]
    [InlineData("S", null, FieldCategory.Numeric)]
    [InlineData("b", null, FieldCategory.Numeric)]
    [InlineData("Z", null, FieldCategory.DateTime)]
    [InlineData("5", null, FieldCategory.Binary)]
    [InlineData("X", null, FieldCategory.Other)]
    public void Categoria_PorTipoDdsYCcsid(string type, int? ccsid, FieldCategory expected) =>
        Assert.Equal(expected, DataComparisonPlan.Categoria(Campo("C", 1, type, 10, ccsid: ccsid)));
}

public class DataComparisonSqlBuilderTests
{
    /// <summary>
    /// Both sides are unchanged Clientes, so the compared fields are CLINOM, CLISAL and CLIALT. The
    /// SQL numbers them 1 to 3 (S1/T1/D1 and so on) in that order.
    /// </summary>
    private static DataComparisonPlan Plan(DataComparisonRequest request) =>
        DataComparisonPlan.Build(request, Clientes("DESA"), Clientes("PROD"));

    [Fact]
    public void Sql_DeDiferenciasSoloEnUnLadoYDetalleConFiltroYTramo()
    {
        // The filter mixes a lower-case bare field, a column already qualified with x and a string
        // literal. The expected SQL shows that only the bare field is quoted, upper-cased and
        // qualified with the alias. The qualified name and the literal stay as written.
        var sql = new DataComparisonSqlBuilder(Plan(DataComparisonPlanTests.Request(filter: "clisal > 0 AND x.CLINOM <> 'CLISAL'")));
        // Split(1, 1000, 500) gives two chunks. Index 1 is the second one, with From 501 and To
        // 1001, and To is exclusive, which the SQL below shows as >= 501 AND < 1001.
        var range = KeyRange.Split(1, 1000, 500)[1];

        Assert.Equal("SELECT COUNT(*) AS N FROM \"PROD\".\"CLIENTES\" a WHERE (a.\"CLISAL\" > 0 AND x.CLINOM <> 'CLISAL') FOR READ ONLY WITH NC",
            sql.CountSql(source: false));
        // Rows on both sides are joined on the key. Character fields are compared through RTRIM
        // with explicit null checks inside a CASE. The chunk bounds apply to both the a and b
        // keys.
        var diff = sql.CreateDifferencesTable(range);
        Assert.StartsWith("CREATE TABLE QTEMP.\"ODBDDIF\" AS (SELECT a.\"CLICOD\" AS \"CLICOD\", CASE WHEN ((RTRIM(a.\"CLINOM\") IS NULL AND RTRIM(b.\"CLINOM\") IS NOT NULL)", diff, StringComparison.Ordinal);
        Assert.Contains(" FROM \"DESA\".\"CLIENTES\" a INNER JOIN \"PROD\".\"CLIENTES\" b ON a.\"CLICOD\" = b.\"CLICOD\" WHERE (", diff, StringComparison.Ordinal);
        Assert.EndsWith(" AND a.\"CLICOD\" >= 501 AND a.\"CLICOD\" < 1001 AND b.\"CLICOD\" >= 501 AND b.\"CLICOD\" < 1001 FOR READ ONLY WITH NC) WITH DATA", diff, StringComparison.Ordinal);
        // Rows only in the target come from PROD with a LEFT EXCEPTION JOIN to DESA. The filter is
        // repeated for b inside ON and for a in WHERE. Every value is cast to VARCHAR(1024),
        // numbers through TRIM(CHAR()) and the date through CHAR(..., ISO).
        Assert.Equal(
            "INSERT INTO QTEMP.\"ODBDTGT\" SELECT a.\"CLICOD\" AS \"CLICOD\", CAST(a.\"CLINOM\" AS VARCHAR(1024)) AS S1, " +
            "CAST(TRIM(CHAR(a.\"CLISAL\")) AS VARCHAR(1024)) AS S2, CAST(CHAR(a.\"CLIALT\", ISO) AS VARCHAR(1024)) AS S3 " +
            "FROM \"PROD\".\"CLIENTES\" a LEFT EXCEPTION JOIN \"DESA\".\"CLIENTES\" b ON a.\"CLICOD\" = b.\"CLICOD\" " +
            "AND (b.\"CLISAL\" > 0 AND x.CLINOM <> 'CLISAL') WHERE (a.\"CLISAL\" > 0 AND x.CLINOM <> 'CLISAL') " +
            "AND a.\"CLICOD\" >= 501 AND a.\"CLICOD\" < 1001 FOR READ ONLY WITH NC",
            sql.InsertOnlyIn(inSource: false, range));
        // One SUM per compared field over the 0/1 flags D1 to D3 gives the number of differing
        // rows for each field.
        Assert.Equal("SELECT SUM(D1) AS C1, SUM(D2) AS C2, SUM(D3) AS C3 FROM QTEMP.\"ODBDDIF\"", sql.FieldCountsSql());
        // The detail query emits one row per differing field, with the field name as a literal.
        // The first argument is the offset and the second is the page size, as the OFFSET 100 /
        // FETCH FIRST 50 ending shows.
        Assert.Contains("SELECT \"CLICOD\", 'CLISAL' AS ODBFLD, S2 AS ODBSRC, T2 AS ODBTGT FROM QTEMP.\"ODBDDIF\" WHERE D2 = 1", sql.DifferencesDetailSql(100, 50), StringComparison.Ordinal);
        Assert.EndsWith("ORDER BY \"CLICOD\", ODBFLD OFFSET 100 ROWS FETCH FIRST 50 ROWS ONLY FOR READ ONLY WITH NC", sql.DifferencesDetailSql(100, 50), StringComparison.Ordinal);
        // Validating the filter only runs it against the source and fetches at most one row.
        Assert.Equal("SELECT 1 FROM \"DESA\".\"CLIENTES\" a WHERE (a.\"CLISAL\" > 0 AND x.CLINOM <> 'CLISAL') FETCH FIRST 1 ROW ONLY FOR READ ONLY WITH NC", sql.ValidateFilterSql());
    }

    [Fact]
    public void Sql_TramosAliasDeMiembroHashYSincronizacion()
    {
        // Member MBR2 and hash comparison, with a builder that is given full server capabilities.
        var plan = Plan(DataComparisonPlanTests.Request(member: "MBR2", hash: true));
        var sql = new DataComparisonSqlBuilder(plan, ServerCapabilities.Full);

        // CLICOD is a single packed key, so chunking by range is allowed. The bounds are read
        // through the QTEMP alias ODBDS instead of the file.
        Assert.True(sql.SupportsRangeChunking);
        Assert.Equal("SELECT MIN(a.\"CLICOD\") AS LO, MAX(a.\"CLICOD\") AS HI FROM QTEMP.\"ODBDS\" a FOR READ ONLY WITH NC", sql.KeyBoundsSql());
        // Because the member is not *FIRST, the target is reached through an alias that names the
        // member in parentheses.
        Assert.Equal("CREATE ALIAS QTEMP.\"ODBDT\" FOR \"PROD\".\"CLIENTES\" (\"MBR2\")", sql.CreateTargetAliasSql());
        // The same plan gives UsesHash false when the builder is built without
        // ServerCapabilities.Full, so both the request flag and the capabilities decide it.
        Assert.True(sql.UsesHash);
        // With hash on, rows are first filtered by HASH_SHA256. Per-field checks use IS DISTINCT
        // FROM on trimmed values.
        Assert.Contains("WHERE HASH_SHA256(", sql.CreateDifferencesTable(), StringComparison.Ordinal);
        Assert.Contains("RTRIM(a.\"CLINOM\") IS DISTINCT FROM RTRIM(b.\"CLINOM\")", sql.CreateDifferencesTable(), StringComparison.Ordinal);
        Assert.False(new DataComparisonSqlBuilder(plan).UsesHash);
        // Only the listed columns are copied from the source alias into the target alias, and only
        // for the keys present in QTEMP.ODBDSRC.
        Assert.Equal(
            "INSERT INTO QTEMP.\"ODBDT\" (\"CLICOD\", \"CLINOM\") SELECT a.\"CLICOD\", a.\"CLINOM\" FROM QTEMP.\"ODBDS\" a " +
            "WHERE EXISTS (SELECT 1 FROM QTEMP.\"ODBDSRC\" k WHERE k.\"CLICOD\" = a.\"CLICOD\")",
            sql.SyncMissingSql(["CLICOD", "CLINOM"]));

        // RRN mode exposes a single key column, ODBRRN, and joins with RRN(a) = RRN(b). Sync SQL
        // throws InvalidOperationException because there is no key to insert by.
        var rrn = new DataComparisonSqlBuilder(Plan(DataComparisonPlanTests.Request(KeyMode.RelativeRecordNumber)));
        Assert.Equal(["ODBRRN"], rrn.KeyColumns);
        Assert.Contains("RRN(a) = RRN(b)", rrn.CreateOnlyInTable(inSource: true), StringComparison.Ordinal);
        Assert.Throws<InvalidOperationException>(() => rrn.SyncMissingSql(["CLINOM"]));

        // A character key chosen by name rules out range chunking, so KeyBoundsSql returns null.
        var porNombre = new DataComparisonSqlBuilder(Plan(DataComparisonPlanTests.Request(KeyMode.ChosenFields, keys: ["CLINOM"])));
        Assert.False(porNombre.SupportsRangeChunking);
        Assert.Null(porNombre.KeyBoundsSql());
        // Quote rejects an identifier that contains a double quote. Literal doubles embedded
        // single quotes.
        Assert.Throws<ArgumentException>(() => DataComparisonSqlBuilder.Quote("A\"B"));
        Assert.Equal("'O''NEIL'", DataComparisonSqlBuilder.Literal("O'NEIL"));
    }

    /// <summary>
    /// Chunks are half-open [From, To), and every chunk carries the total count. With 1..10 and
    /// size 3 the result is 1-4 4-7 7-10 10-11. With maxChunks 2 the same span would need too many
    /// chunks, so the size grows to 4, giving 1-5 5-9 9-11. Inverted bounds or size 0 give no
    /// chunks.
    /// </summary>
    [Theory]
    [InlineData(1, 10, 3, 500, "1-4 4-7 7-10 10-11")]
    [InlineData(1, 10, 2, 3, "1-5 5-9 9-11")]
    [InlineData(5, 5, 100, 500, "5-6")]
    [InlineData(10, 1, 3, 500, "")]
    [InlineData(1, 10, 0, 500, "")]
    public void KeyRange_Split(long low, long high, long size, int maxChunks, string expected)
    {
        var ranges = KeyRange.Split(low, high, size, maxChunks);

        Assert.Equal(expected, string.Join(' ', ranges.Select(r => $"{r.From}-{r.To}")));
        Assert.All(ranges, r => Assert.Equal(ranges.Count, r.Count));
    }
}

public class DataSyncPlanTests
{
    /// <summary>
    /// The source is always the unchanged DESA Clientes, and only the target metadata varies.
    /// </summary>
    private static DataComparisonPlan Plan(PhysicalFileMetadata target, KeyMode mode = KeyMode.UniqueKey, string? filter = null) =>
        DataComparisonPlan.Build(DataComparisonPlanTests.Request(mode, filter), Clientes("DESA"), target);

    [Fact]
    public void Build_CopiaLoComunYAvisaDeLoQueNoEntra()
    {
        // CLINOM becomes shorter, CLIALT changes to character, and CLIUSR and CLIID exist only in
        // the target.
        var target = Clientes("PROD");
        target.Fields[1].Length = 30;                      // CLINOM más corto: se trunca
        target.Fields[3] = Campo("CLIALT", 4, "A", 10);    // CLIALT de otra familia: no se copia
        target.Fields.Add(Campo("CLIUSR", 5, "A", 10));
        target.Fields.Add(Campo("CLIID", 6, "B", 9));

        // 42 is the row count that the summary reports. CLIID is generated in the target, so it is
        // never inserted. CLICOD is required and is among the copied columns.
        var sync = DataSyncPlan.Build(Plan(target, filter: "CLISAL > 0"), 42, generatedInTarget: ["CLIID"], requiredInTarget: ["CLICOD"]);

        Assert.True(sync.CanRun);
        // Only common fields are copied. CLIALT is both dropped from the source side and left to
        // its default in the target, together with CLIUSR.
        Assert.Equal(["CLICOD", "CLINOM", "CLISAL"], sync.Columns);
        Assert.Equal(["CLIALT"], sync.DroppedFromSource);
        Assert.Equal(["CLIALT", "CLIUSR"], sync.DefaultedInTarget);
        Assert.Equal(["CLIID"], sync.GeneratedInTarget);
        Assert.Equal(7, sync.Warnings.Count);   // trunca, otra familia, perdidas, por omisión, generadas, sin journal, filtro
        Assert.Equal("Se insertarán 42 registro(s) en PROD/CLIENTES, copiando 3 columna(s) de DESA/CLIENTES.", sync.Summary);
    }

    /// <summary>
    /// The problems are checked in a fixed order. Read-only comes first, even with an RRN plan and
    /// 0 rows. Next comes the RRN key, then zero rows, and that check runs before the generated key
    /// check, as the third case shows. Then comes a generated key, matched regardless of case, and
    /// last a required target column that is not copied.
    /// </summary>
    [Fact]
    public void Build_FrenosEnSuOrden()
    {
        var target = Clientes("PROD");
        var plan = Plan(target);

        Assert.Equal(SyncProblem.ReadOnlyConnection, DataSyncPlan.Build(Plan(target, KeyMode.RelativeRecordNumber), 0, readOnlyConnection: true).Problem);
        Assert.Equal(SyncProblem.RrnKey, DataSyncPlan.Build(Plan(target, KeyMode.RelativeRecordNumber), 10).Problem);
        Assert.Equal(SyncProblem.NothingToInsert, DataSyncPlan.Build(plan, 0, generatedInTarget: ["CLICOD"]).Problem);
        Assert.Equal(SyncProblem.GeneratedKey, DataSyncPlan.Build(plan, 10, generatedInTarget: ["clicod"]).Problem);
        Assert.Equal(SyncProblem.RequiredColumnMissing, DataSyncPlan.Build(plan, 10, requiredInTarget: ["CLIUSR"]).Problem);

        // With a copied required column, a journaled target and no filter, the plan runs with no
        // warnings at all.
        var sinJournal = DataSyncPlan.Build(plan, 10, requiredInTarget: ["CLINOM"], targetJournaled: true);
        Assert.True(sinJournal.CanRun);
        Assert.Empty(sinJournal.Warnings);
    }
}
