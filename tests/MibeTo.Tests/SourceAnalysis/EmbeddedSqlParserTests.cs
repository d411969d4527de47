/*
 * Pins down what EmbeddedSqlParser extracts from one embedded SQL statement. Parse takes the
 * statement text plus its first and last source line. It returns the verb, the table names without
 * their schema or library, the column names and a one-line text, or null when there is nothing to
 * parse. UsoDelVerbo maps a verb to a UsageKind, and VariablesAnfitrionas lists the host
 * variables. Each test calls one static member directly and shares no state with the others.
 */
using MibeTo.SourceAnalysis;
using Xunit;

namespace MibeTo.Tests.SourceAnalysis;

/// <summary>Analizar una sentencia SQL embebida.</summary>
public class EmbeddedSqlParserTests
{
    [Fact]
    public void Parse_Select_DevuelveVerboTablasSinEsquemaYColumnas()
    {
        // The WHERE literal holds ", B FROM X", so a split on commas or FROM would wrongly add X
        // as a table. CLIENTES and FACTURAS are qualified with a dot and with a slash, and both
        // qualifiers must be stripped.
        var s = EmbeddedSqlParser.Parse("""
            SELECT C.NOMBRE, SUM(F.IMPORTE) INTO :NOM, :TOT
              FROM VENTAS.CLIENTES C JOIN VENTAS/FACTURAS F ON F.CLI = C.ID
             WHERE C.ID = :ID AND C.TIPO = 'A, B FROM X'
            """, 10, 12);

        Assert.Equal((10, 12, "SELECT"), (s.StartLine, s.EndLine, s.Verb));
        Assert.Equal(["CLIENTES", "FACTURAS"], s.Tables);
        Assert.Equal(["NOMBRE", "IMPORTE"], s.Columns);
        Assert.DoesNotContain("A, B", s.Text, StringComparison.Ordinal); // los literales quedan como ''
        // The three-line input has to come back as a single line of text.
        Assert.DoesNotContain('\n', s.Text);
    }

    /// <summary>
    /// Several cases guard against keyword look-alikes. ASSETS and OFFSET contain SET, and the
    /// trailing FOR READ ONLY and FOR UPDATE OF must add neither tables nor columns. In the WITH
    /// case the verb is null, yet both the inner table and the name X are listed.
    /// </summary>
    [Theory]
    [InlineData("UPDATE LIB.T SET A = 1, B = :X WHERE C = 2", "UPDATE", "T", "A,B")]
    [InlineData("UPDATE ASSETS SET X = 1 WHERE OFFSET = 2", "UPDATE", "ASSETS", "X")]
    [InlineData("INSERT INTO T (A, B) VALUES(:X, :Y)", "INSERT", "T", "A,B")]
    [InlineData("DELETE FROM T WHERE A = 1", "DELETE", "T", "")]
    [InlineData("SELECT * FROM A, B WHERE A.X = B.X", "SELECT", "A,B", "")]
    [InlineData("SELECT P.PEDIMP FROM PEDIDOS P, VENTAS.CLIENTES C WHERE P.CLI = C.CLI", "SELECT", "PEDIDOS,CLIENTES", "PEDIMP")]
    [InlineData("SELECT * FROM PEDIDOS AS P, CLIENTES AS C, TARIFAS", "SELECT", "PEDIDOS,CLIENTES,TARIFAS", "")]
    [InlineData("DECLARE C1 CURSOR FOR SELECT X FROM T FOR READ ONLY", "DECLARE", "T", "")]
    [InlineData("FETCH C1 INTO :A, :B", "FETCH", "", "")]
    [InlineData("DECLARE C2 CURSOR FOR SELECT PEDIMP FROM PEDIDOS FOR UPDATE OF PEDIMP", "DECLARE", "PEDIDOS", "")]
    [InlineData("WITH X AS (SELECT 1 FROM SYSIBM.SYSDUMMY1) SELECT * FROM X", null, "SYSDUMMY1,X", "")]
    public void Parse_TablasYColumnasSegunElVerbo(string sql, string? verbo, string tablas, string columnas)
    {
        var s = EmbeddedSqlParser.Parse(sql, 1, 1);

        Assert.Equal(verbo, s.Verb);
        Assert.Equal(tablas, string.Join(',', s.Tables));
        Assert.Equal(columnas, string.Join(',', s.Columns));
    }

    /// <summary>
    /// Verbs match regardless of case, as "delete" shows, and a null verb yields Unknown instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("INSERT", UsageKind.Write)]
    [InlineData("delete", UsageKind.Write)]
    [InlineData("DROP", UsageKind.Write)]
    [InlineData("UPDATE", UsageKind.ReadWrite)]
    [InlineData("MERGE", UsageKind.ReadWrite)]
    [InlineData("SELECT", UsageKind.Read)]
    [InlineData("FETCH", UsageKind.Read)]
    [InlineData("COMMIT", UsageKind.Unknown)]
    [InlineData(null, UsageKind.Unknown)]
    public void UsoDelVerbo(string? verbo, UsageKind esperado) =>
        Assert.Equal(esperado, EmbeddedSqlParser.UsoDelVerbo(verbo!));

    /// <summary>
    /// The expected list fixes four rules. The trailing dot of ":y." is dropped. ":x" and ":X" give
    /// a single "x". "12:30" inside quotes is not a variable. Names come out in order of
    /// appearance.
    /// </summary>
    [Fact]
    public void VariablesAnfitrionas_SinRepetidasNiPuntoFinal() =>
        Assert.Equal(["ds.campo", "x", "y"],
            EmbeddedSqlParser.VariablesAnfitrionas("SELECT A INTO :ds.campo, :x FROM T WHERE B = :X AND C = :y. AND D > '12:30'"));

    /// <summary>
    /// Text made only of blanks and a line break gives null, not an empty statement.
    /// </summary>
    [Fact]
    public void Parse_TextoVacio_NoDevuelveSentencia() =>
        Assert.Null(EmbeddedSqlParser.Parse("  \n ", 1, 2));
}
