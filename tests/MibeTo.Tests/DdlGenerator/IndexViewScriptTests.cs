/*
 * Tests for the index and view DDL generators and for DdlScript, the statement list they return.
 * Each generator fills a DdlScript with statements that carry SQL, a kind, a risk and a target
 * object. DdlScript then renders them as plain script text, as text annotated with parameters, as
 * output wrapped for RUNSQLSTM, and as a combined maximum risk.
 */
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using Xunit;

namespace MibeTo.Tests.DdlGenerator;

public class IndexViewDdlTests
{
    [Fact]
    public void IndexDdl_UnicoConNombreDeSistemaFiltroYTexto()
    {
        // A unique-where-not-null rule, a system name, a descending key, a WHERE clause and a text
        // together exercise every optional part of CREATE INDEX.
        var index = new IndexDefinition
        {
            Library = "VENTAS", Name = "PEDIDOS_POR_CLIENTE", SystemName = "PEDCLI", TableLibrary = "VENTAS", TableName = "PEDIDOS",
            Uniqueness = IndexUniqueness.UniqueWhereNotNull, Columns = [new KeyColumn("CLIENTE"), new KeyColumn("FECHA", KeyOrder.Descending)],
            WhereClause = "ESTADO <> 'B'", Text = "Pedidos por cliente",
        };

        var script = new IndexDdlGenerator().Generate(index);

        Assert.Equal(
            "CREATE UNIQUE WHERE NOT NULL INDEX VENTAS.PEDIDOS_POR_CLIENTE FOR SYSTEM NAME PEDCLI\n" +
            "    ON VENTAS.PEDIDOS (CLIENTE, FECHA DESC)\n" +
            "    WHERE ESTADO <> 'B'", script.Statements[0].Sql);
        Assert.Equal("LABEL ON INDEX VENTAS.PEDIDOS_POR_CLIENTE IS 'Pedidos por cliente'", script.Statements[1].Sql);
        // Both the CREATE statement and the LABEL statement report the SQL index name as their
        // target.
        Assert.All(script.Statements, s => Assert.Equal("PEDIDOS_POR_CLIENTE", s.TargetObject));

        // With QualifyNames off, the library is omitted, and dropping an index is rated Safe.
        var drop = IndexDdlGenerator.BuildDropIndex(index, new DdlGeneratorOptions { QualifyNames = false });
        Assert.Equal(("DROP INDEX PEDIDOS_POR_CLIENTE", DdlStatementKind.DropIndex, DdlRisk.Safe), (drop.Sql, drop.Kind, drop.Risk));
    }

    [Fact]
    public void IndexDdl_VectorCodificadoConInclude()
    {
        // Uniqueness is set, yet the expected encoded vector SQL contains no UNIQUE keyword.
        var index = new IndexDefinition
        {
            Library = "VENTAS", Name = "EVI_PAIS", TableLibrary = "VENTAS", TableName = "PEDIDOS", IsEncodedVector = true,
            Uniqueness = IndexUniqueness.Unique, Columns = [new KeyColumn("PAIS")], IncludeColumns = ["SUM(IMPORTE)"],
        };

        Assert.Equal("CREATE ENCODED VECTOR INDEX VENTAS.EVI_PAIS\n    ON VENTAS.PEDIDOS (PAIS)\n    INCLUDE (SUM(IMPORTE))",
            new IndexDdlGenerator().BuildCreateIndex(index));
    }

    [Fact]
    public void ViewDdl_ConColumnasOpcionDeChequeoYComentario()
    {
        // SelectStatement has blanks around it, and the expected SQL shows them trimmed.
        var view = new ViewDefinition
        {
            Library = "VENTAS", Name = "PEDIDOS_ABIERTOS", SystemName = "PEDABI", ColumnNames = ["NUMERO", "CLIENTE"],
            SelectStatement = "  SELECT NUMERO, CLIENTE FROM VENTAS.PEDIDOS WHERE ESTADO = 'A'  ", CheckOption = "CASCADED",
            Comment = "Pedidos sin cerrar",
        };

        var script = new ViewDdlGenerator().Generate(view);

        Assert.Equal(
            "CREATE VIEW VENTAS.PEDIDOS_ABIERTOS FOR SYSTEM NAME PEDABI (NUMERO, CLIENTE)\nAS\n" +
            "SELECT NUMERO, CLIENTE FROM VENTAS.PEDIDOS WHERE ESTADO = 'A'\nWITH CASCADED CHECK OPTION", script.Statements[0].Sql);
        Assert.Equal([DdlStatementKind.CreateView, DdlStatementKind.CommentOn], script.Statements.Select(s => s.Kind));
        // The view's comment is emitted as COMMENT ON TABLE.
        Assert.Equal("COMMENT ON TABLE VENTAS.PEDIDOS_ABIERTOS IS 'Pedidos sin cerrar'", script.Statements[1].Sql);

        var drop = ViewDdlGenerator.BuildDropView(view);
        Assert.Equal("DROP VIEW VENTAS.PEDIDOS_ABIERTOS", drop.Sql);
        // Dropping a view carries at least one warning.
        Assert.NotEmpty(drop.Warnings);
    }
}

public class DdlScriptTests
{
    [Fact]
    public void ToScriptYToReviewText_ComentariosTerminadoresYParametros()
    {
        // Each line of a multi-line comment gets its own "-- " prefix. The parameters mix a string
        // containing a quote, a date, a decimal, bytes and a null, so each kind of value is
        // rendered.
        var script = new DdlScript()
            .AddComment("Alta de clientes\nrevisar antes")
            .Add("INSERT INTO VENTAS.CLIENTES (CODIGO, ALTA, SALDO, FOTO) VALUES (?, ?, ?, ?)", DdlStatementKind.InsertData,
                parameters: ["O'NEIL", new DateOnly(2024, 3, 1), 1234.5m, new byte[] { 0xC1, 0x0F }])
            .Add("DELETE FROM VENTAS.CLIENTES WHERE CODIGO = ?", DdlStatementKind.DeleteData, DdlRisk.DataLoss, parameters: [null]);

        // ToScript ends each statement with a semicolon, separates statements with a blank line
        // and leaves the parameters as markers.
        Assert.Equal(
            "-- Alta de clientes\n-- revisar antes\n" +
            "INSERT INTO VENTAS.CLIENTES (CODIGO, ALTA, SALDO, FOTO) VALUES (?, ?, ?, ?);\n\n" +
            "DELETE FROM VENTAS.CLIENTES WHERE CODIGO = ?;\n", script.ToScript());
        // ToReviewText adds one line per parameter numbered ?1, ?2 and so on. Dates become DATE
        // literals, bytes become X'..' hex and null prints as NULL.
        Assert.Equal(
            "-- Alta de clientes\n-- revisar antes\n" +
            "INSERT INTO VENTAS.CLIENTES (CODIGO, ALTA, SALDO, FOTO) VALUES (?, ?, ?, ?);\n" +
            "--   ?1 = 'O'NEIL'\n--   ?2 = DATE '2024-03-01'\n--   ?3 = 1234.5\n--   ?4 = X'C10F'\n\n" +
            "DELETE FROM VENTAS.CLIENTES WHERE CODIGO = ?;\n--   ?1 = NULL\n", script.ToReviewText());
        // The comment is not counted as an executable statement.
        Assert.Equal(2, script.ExecutableCount);
        Assert.False(script.IsEmpty);
    }

    [Fact]
    public void ToScript_ParaRunSqlStmEnvuelveA80ColumnasFueraDeLiterales()
    {
        // Twenty column names make the SELECT far longer than 80 characters, which forces
        // wrapping.
        var columns = string.Join(", ", Enumerable.Range(1, 20).Select(i => $"COLUMNA{i:00}"));
        var script = new DdlScript().Add($"SELECT {columns} FROM VENTAS.PEDIDOS WHERE NOTAS = 'un texto con espacios que no se parte'", DdlStatementKind.Other);

        var lines = script.ToScript(DdlGeneratorOptions.ForRunSqlStm).TrimEnd('\n').Split('\n');

        Assert.True(lines.Length > 1);
        // A line may exceed 80 characters only when it holds the quoted literal, which is kept
        // whole. Every continuation line is indented by two spaces.
        Assert.All(lines, l => Assert.True(l.Length <= 80 || l.Contains("'un texto", StringComparison.Ordinal), l));
        Assert.Contains(lines, l => l.Contains("'un texto con espacios que no se parte'", StringComparison.Ordinal));
        Assert.All(lines.Skip(1), l => Assert.StartsWith("  ", l));
    }

    /// <summary>
    /// MaxRisk takes the larger of the two risks, and the expected results use the names Safe,
    /// Recreates and DataLoss. For example, Warning with Safe gives Recreates.
    /// </summary>
    [Theory]
    [InlineData(DdlRisk.None, DdlRisk.NoDestructive, DdlRisk.Safe)]
    [InlineData(DdlRisk.Safe, DdlRisk.Moderate, DdlRisk.Recreates)]
    [InlineData(DdlRisk.Warning, DdlRisk.Safe, DdlRisk.Recreates)]
    [InlineData(DdlRisk.High, DdlRisk.Recreates, DdlRisk.DataLoss)]
    [InlineData(DdlRisk.Safe, DdlRisk.Destructive, DdlRisk.DataLoss)]
    public void MaxRisk_LosOtrosNombresOrdenanComoSuValor(DdlRisk a, DdlRisk b, DdlRisk expected)
    {
        var script = new DdlScript().Add("A", DdlStatementKind.Other, a).Add("B", DdlStatementKind.Other, b);
        Assert.Equal(expected, script.MaxRisk);
    }
}
