/*
 * Exercises Db2 for i SQL spellings against a test library from the shared BibliotecaDePrueba
 * fixture: relative record numbers, member aliases in QTEMP, exception joins, IS DISTINCT FROM,
 * SHA-256 hashing and CREATE TABLE AS into QTEMP. Each test writes through b.Db and checks results
 * with b.FilasAsync. Its expected strings hold one row each, with the columns separated by spaces.
 * xUnit gives every test in this class the same fixture instance, so tables created here remain
 * for the tests that run after.
 */
using Xunit;

namespace MibeTo.Tests.Ibmi;

/// <summary>Las grafías de Db2 for i que manda el proyecto, reescritas por el driver sustituto.</summary>
public class DialectoTests(BibliotecaDePrueba b) : IClassFixture<BibliotecaDePrueba>
{
    [Fact]
    public async Task RrnPaginaYLocalizaFilas_AunqueLosBorradosDejenHueco()
    {
        string l = b.Lib;
        await b.Db.ExecuteAsync($"CREATE TABLE {l}.NOTAS (N INTEGER, TEXTO VARCHAR(20))");
        await b.Db.ExecuteAsync($"INSERT INTO {l}.NOTAS VALUES (1, 'uno'), (2, 'dos'), (3, 'tres'), (4, 'cuatro')");
        // The four rows hold record numbers 1 to 4, and deleting number 2 leaves a gap: the
        // remaining numbers are neither reused nor compacted.
        await b.Db.ExecuteAsync($"DELETE FROM {l}.NOTAS a WHERE RRN(a) = ?", [2L]);

        // The remaining numbers are 1, 3 and 4. OFFSET 1 skips record 1 and FETCH 2 yields 3 and
        // 4, so paging by RRN must tolerate holes.
        Assert.Equal(["3 3", "4 4"], await b.FilasAsync($"SELECT RRN(a) AS ODBRRN, a.N FROM {l}.NOTAS a ORDER BY RRN(a) " +
                                                         "OFFSET 1 ROWS FETCH FIRST 2 ROWS ONLY FOR READ ONLY WITH NC"));
        // Exactly one row matches RRN 3, the row with N = 3, and the next query confirms this by
        // reading it back through N.
        Assert.Equal(1, (await b.Db.ExecuteAsync($"UPDATE {l}.NOTAS a SET TEXTO = ? WHERE RRN(a) = ?", ["TRES", 3L])).RowsAffected);
        Assert.Equal(["TRES"], await b.FilasAsync($"SELECT a.TEXTO FROM {l}.NOTAS a WHERE a.N = 3 FOR READ ONLY WITH NC"));
    }

    [Fact]
    public async Task AliasDeMiembro_LeeElFuenteYEditaElMiembro()
    {
        // The alias targets only member PGMA of the source file, so reading it returns that
        // member's lines in SRCSEQ order.
        await b.Db.ExecuteTemporaryAsync($"CREATE ALIAS QTEMP.\"ODBASRC\" FOR \"{b.Lib}\".\"QRPGLESRC\" (\"PGMA\")");
        Assert.Equal(["**free", "dsply 'hola';"], await b.FilasAsync("SELECT SRCDTA FROM QTEMP.\"ODBASRC\" ORDER BY SRCSEQ FOR READ ONLY WITH NC"));
        // The catalog function must list the QTEMP alias as a *FILE object with attribute DDMF.
        Assert.Equal(["DDMF"], await b.FilasAsync("SELECT OBJATTRIBUTE FROM TABLE(QSYS2.OBJECT_STATISTICS('QTEMP', '*FILE', ?)) X", "ODBASRC"));
        await b.Db.ExecuteTemporaryAsync("DROP ALIAS QTEMP.\"ODBASRC\"");

        await b.Db.ExecuteAsync($"CREATE ALIAS QTEMP.ODBEDMBR FOR {b.Lib}.VENTAS (FEBRERO)");
        // FEBRERO already holds one row, so the new row lands at record number 2.
        await b.Db.ExecuteAsync("INSERT INTO QTEMP.ODBEDMBR (ARTICULO, UNIDADES) VALUES (?, ?)", ["B7", 8]);
        Assert.Equal(["1 A1", "2 B7"], await b.FilasAsync("SELECT RRN(a) AS ODBRRN, a.ARTICULO FROM QTEMP.ODBEDMBR a ORDER BY RRN(a)"));
        Assert.Equal(1, (await b.Db.ExecuteAsync("DELETE FROM QTEMP.ODBEDMBR a WHERE RRN(a) = ?", [1L])).RowsAffected);
        // Deleting record 1 through the alias touches only FEBRERO: it ends with one row, while
        // ENERO keeps its two.
        Assert.Equal(["ENERO 2", "FEBRERO 1"], await b.FilasAsync("SELECT TABLE_PARTITION, NUMBER_ROWS FROM QSYS2.SYSPARTITIONSTAT " +
            "WHERE SYSTEM_TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = 'VENTAS' ORDER BY 1", b.Lib));
        await b.Db.ExecuteAsync("DROP ALIAS QTEMP.ODBEDMBR");
    }

    [Fact]
    public async Task ComparacionDeDatos_ExceptionJoinDistinctHuellasYTablasEnQtemp()
    {
        await b.Db.ExecuteAsync($"CREATE TABLE {b.Lib}.COPIA (ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(40), SALDO DECIMAL(11, 3))");
        await b.Db.ExecuteAsync($"INSERT INTO {b.Lib}.COPIA VALUES (1, 'Ana', 10), (3, 'Eva', 1)");
        // These are quoted, qualified names: a is the fixture's CLIENTES table and c is the COPIA
        // table just created, which holds IDs 1 and 3.
        string a = $"\"{b.Lib}\".\"CLIENTES\"", c = $"\"{b.Lib}\".\"COPIA\"";

        Assert.Equal(["1"], await b.FilasAsync("VALUES (CASE WHEN 1 IS DISTINCT FROM 2 THEN 1 ELSE 0 END)"));
        // HASH_SHA256 must match .NET's SHA-256 of the same UTF-8 bytes, compared as uppercase
        // hex.
        Assert.Equal([Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("x"u8))],
            await b.FilasAsync("VALUES (HEX(HASH_SHA256(CAST('x' AS VARCHAR(10)))))"));
        // The exception join keeps only CLIENTES rows whose ID has no match in COPIA, further
        // filtered by the WHERE clause.
        await b.Db.ExecuteAsync($"CREATE TABLE QTEMP.\"ODBDSRC\" AS (SELECT a.\"ID\" AS \"ID\", CAST(TRIM(CHAR(a.\"SALDO\")) AS VARCHAR(1024)) AS S1, " +
            $"CAST(CHAR(a.\"ALTA\", ISO) AS VARCHAR(1024)) AS S2 FROM {a} a LEFT EXCEPTION JOIN {c} b ON a.\"ID\" = b.\"ID\" " +
            "WHERE (a.\"SALDO\" > 0 OR a.\"ID\" = 2) FOR READ ONLY WITH NC) WITH DATA");
        // Both SALDO columns are compared as DECFLOAT(34), so scale does not matter: COPIA's
        // DECIMAL(11,3) value 10 equals a CLIENTES value of 10.00.
        await b.Db.ExecuteAsync($"CREATE TABLE QTEMP.\"ODBDDIF\" AS (SELECT a.\"ID\" AS \"ID\", CASE WHEN CAST(a.\"SALDO\" AS DECFLOAT(34)) " +
            $"IS DISTINCT FROM CAST(b.\"SALDO\" AS DECFLOAT(34)) THEN 1 ELSE 0 END AS D1, HEX(a.\"SALDO\") AS S1, CAST(CHAR(a.\"ALTA\", ISO) " +
            $"CONCAT '/' CONCAT b.\"NOMBRE\" AS VARCHAR(100)) AS T1 FROM {a} a INNER JOIN {c} b ON a.\"ID\" = b.\"ID\" FOR READ ONLY WITH NC) WITH DATA");

        // Only ID 2 survives the exception join, with its balance rendered as 20.00.
        Assert.Equal(["2 20.00"], await b.FilasAsync("SELECT \"ID\", S1, S2 FROM QTEMP.\"ODBDSRC\" ORDER BY \"ID\" " +
                                                     "OFFSET 0 ROWS FETCH FIRST 10 ROWS ONLY FOR READ ONLY WITH NC"));
        // ID 1 is the matching row with D1 = 0. Its SALDO hex 000001000F is the packed image of
        // 10.00, with F as the sign nibble.
        Assert.Equal(["1 SALDO 000001000F 2024-01-31/Ana"], await b.FilasAsync("SELECT * FROM (SELECT \"ID\", 'SALDO' AS ODBFLD, S1 AS ODBSRC, " +
            "T1 AS ODBTGT FROM QTEMP.\"ODBDDIF\" WHERE D1 = 0) x ORDER BY \"ID\", ODBFLD OFFSET 0 ROWS FETCH FIRST 10 ROWS ONLY FOR READ ONLY WITH NC"));
        // A query that returns no rows must come back as an empty list.
        Assert.Empty(await b.FilasAsync("SELECT 0 AS N FROM SYSIBM.SYSDUMMY1 WHERE 1 = 0"));
    }
}
