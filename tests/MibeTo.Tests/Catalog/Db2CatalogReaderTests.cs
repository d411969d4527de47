/*
 * Exercises the catalog reader against two empty libraries from a shared fixture. Tables,
 * constraints, indexes and views are created with SQL, read back through the reader, and the
 * resulting library models are passed to the comparer. The fixture's libraries live for the whole
 * class and the tests may run in any order, so assertions about a whole library check for the
 * objects a test created rather than an exact list. Further checks cover quoted mixed-case names,
 * SQL generation into another library, statistics, previews, routines, sequences and object
 * listings.
 */
using MibeTo.Catalog;
using MibeTo.Compare;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;

namespace MibeTo.Tests.Catalog;

/// <summary>El catálogo de dos bibliotecas del IBM i, leído y comparado.</summary>
public class Db2CatalogReaderTests(DosBibliotecas libs) : IClassFixture<DosBibliotecas>
{
    private IDb2Connection Db => libs.Connection;

    /// <summary>
    /// Builds the same schema in one library, with the NOMBRE width and the view as parameters, so
    /// origin and destination differ in exactly those two points.
    /// </summary>
    private async Task CrearAsync(string lib, int largoNombre, bool conVista)
    {
        // PAISES comes first because the foreign key in CLIENTES references it.
        await Db.ExecuteAsync($"CREATE TABLE {lib}.PAISES (CODIGO CHAR(2) NOT NULL PRIMARY KEY, NOMBRE VARCHAR(40) NOT NULL)");
        await Db.ExecuteAsync($"CREATE TABLE {lib}.CLIENTES (ID INTEGER NOT NULL, NOMBRE VARCHAR({largoNombre}) NOT NULL, " +
            "PAIS CHAR(2), SALDO DECIMAL(11, 2) NOT NULL DEFAULT 0, ALTA TIMESTAMP, CONSTRAINT PK_CLI PRIMARY KEY (ID), " +
            $"CONSTRAINT UQ_NOMBRE UNIQUE (NOMBRE), CONSTRAINT FK_PAIS FOREIGN KEY (PAIS) REFERENCES {lib}.PAISES (CODIGO) " +
            "ON DELETE SET NULL, CONSTRAINT CK_SALDO CHECK (SALDO >= 0))");
        await Db.ExecuteAsync($"CREATE INDEX {lib}.CLI_ALTA ON {lib}.CLIENTES (ALTA DESC, ID)");
        if (conVista)
            await Db.ExecuteAsync($"CREATE VIEW {lib}.CLIENTES_ES AS SELECT ID, NOMBRE FROM {lib}.CLIENTES WHERE PAIS = 'ES'");
    }

    [Fact]
    public async Task LeeTablasColumnasLlavesRestriccionesIndicesYVistas_YElComparadorVeLasDiferencias()
    {
        // Origin gets NOMBRE VARCHAR(40) and the view, while destination gets VARCHAR(60) and no
        // view; the comparison below must report both differences.
        await CrearAsync(libs.Origen, 40, conVista: true);
        await CrearAsync(libs.Destino, 60, conVista: false);
        var reader = new Db2CatalogReader(Db);

        // Library and table are passed in lowercase, and the table must still be found under the
        // uppercase names created above.
        var tabla = await reader.GetTableAsync(libs.Origen.ToLowerInvariant(), "clientes");

        Assert.NotNull(tabla);
        Assert.Equal(TableOrigin.Sql, tabla.Origin);
        // TIMESTAMP reports length 6, its fractional-second digits, and the SALDO default comes
        // back as the text "0"; columns without a length or scale report null.
        Assert.Equal(
        [
            ("ID", Db2DataType.Integer, null, null, false, null),
            ("NOMBRE", Db2DataType.Varchar, 40, null, false, null),
            ("PAIS", Db2DataType.Char, 2, null, true, null),
            ("SALDO", Db2DataType.Decimal, 11, 2, false, "0"),
            ("ALTA", Db2DataType.Timestamp, 6, null, true, null),
        ], tabla.Columns.Select(c => (c.Name, c.DataType, c.Length, c.Scale, c.IsNullable, c.DefaultValue)));
        Assert.Equal(["ID"], tabla.PrimaryKey!.Columns.Select(c => c.ColumnName));
        Assert.Equal(("UQ_NOMBRE", "NOMBRE"), Assert.Single(tabla.UniqueConstraints) is var u ? (u.Name, u.Columns[0].ColumnName) : default);
        var fk = Assert.Single(tabla.ForeignKeys);
        // Only ON DELETE was declared, so ON UPDATE must come back as NoAction.
        Assert.Equal(("FK_PAIS", "PAISES", "CODIGO", ReferentialAction.SetNull, ReferentialAction.NoAction),
            (fk.Name, fk.ReferencedTable, fk.ReferencedColumns.Single(), fk.OnDelete, fk.OnUpdate));
        Assert.Contains("SALDO", Assert.Single(tabla.CheckConstraints).Expression, StringComparison.OrdinalIgnoreCase);
        var indice = Assert.Single(tabla.Indexes);
        // Index columns are joined as text, so the DESC on ALTA must be kept to give "ALTA DESC,
        // ID".
        Assert.Equal(("CLI_ALTA", IndexUniqueness.NonUnique, "ALTA DESC, ID"),
            (indice.Name, indice.Uniqueness, string.Join(", ", indice.Columns)));
        var vista = await reader.GetViewAsync(libs.Origen, "CLIENTES_ES");
        Assert.Contains("CLIENTES", vista!.SelectStatement, StringComparison.OrdinalIgnoreCase);

        // Origin is read with Full options and its model is expected to carry RowCount;
        // destination is read with the defaults.
        var origen = await reader.ReadLibraryModelAsync(libs.Origen, LibraryReadOptions.Full);
        var destino = await reader.ReadLibraryModelAsync(libs.Destino);
        var resultado = new LibraryComparer().Compare(origen, destino);

        // Subset only requires CLIENTES and PAISES to be present, since other tests in this class
        // add tables to the same origin library.
        Assert.Subset(origen.Tables.Select(t => t.Name).ToHashSet(), new HashSet<string> { "CLIENTES", "PAISES" });
        Assert.Equal(0, origen.Tables.Single(t => t.Name == "CLIENTES").RowCount);
        Assert.Equal(["CLI_ALTA"], origen.Indexes.Select(i => i.Name));
        // The width change on NOMBRE must make CLIENTES Different, with a difference scoped to
        // that column, and the origin-only view must appear as OnlyInSource.
        var cambiada = Assert.Single(resultado.Items, i => i.Name == "CLIENTES");
        Assert.Equal((Db2ObjectType.Table, ComparisonStatus.Different), (cambiada.ObjectType, cambiada.Status));
        Assert.Contains(cambiada.Differences, d => d.Scope == "NOMBRE");
        Assert.Contains(resultado.Items, i => (i.ObjectType, i.Name, i.Status) == (Db2ObjectType.View, "CLIENTES_ES", ComparisonStatus.OnlyInSource));
    }

    [Fact]
    public async Task UnaTablaDeNombreEnMinusculasEntraConSusIndices()
    {
        // The escaped quotes create a table whose name keeps its lowercase letters, unlike an
        // unquoted name.
        await Db.ExecuteAsync($"CREATE TABLE {libs.Destino}.\"Notas\" (ID INTEGER NOT NULL)");
        await Db.ExecuteAsync($"CREATE INDEX {libs.Destino}.NOTAS_ID ON {libs.Destino}.\"Notas\" (ID)");
        var reader = new Db2CatalogReader(Db);

        // The quoted form is passed to find the table; the model then lists its name without
        // quotes, as "Notas".
        var tabla = await reader.GetTableAsync(libs.Destino, "\"Notas\"");
        var modelo = await reader.ReadLibraryModelAsync(libs.Destino);

        Assert.Equal("NOTAS_ID", Assert.Single(tabla!.Indexes).Name);
        Assert.Contains(modelo.Tables, t => t.Name == "Notas");
    }

    [Fact]
    public async Task ElSqlGeneradoRehaceLaTablaEnOtraBiblioteca_YUnaTablaQueNoEstaEsNula()
    {
        await Db.ExecuteAsync($"CREATE TABLE {libs.Origen}.MONEDAS (CODIGO CHAR(3) NOT NULL, NOMBRE VARCHAR(30), " +
            "DECIMALES SMALLINT NOT NULL DEFAULT 2, CONSTRAINT PK_MON PRIMARY KEY (CODIGO))");
        await Db.ExecuteAsync($"INSERT INTO {libs.Origen}.MONEDAS (CODIGO, NOMBRE) VALUES ('EUR', 'Euro'), ('USD', 'Dólar')");
        var reader = new Db2CatalogReader(Db);

        // Generates the DDL for MONEDAS with the library replaced by the destination and with
        // comments disabled.
        var sql = await reader.GenerateSqlAsync(libs.Origen, "MONEDAS", Db2ObjectType.Table,
            new GenerateSqlOptions { ReplaceLibraryWith = libs.Destino, IncludeComments = false });
        // The script is split on a semicolon followed by a newline, and lines starting with "--"
        // are dropped from each piece. Blank pieces are skipped, so each remaining statement runs
        // on its own.
        foreach (var sentencia in sql.Split(";\n").Select(s => string.Join('\n', s.Split('\n').Where(l => !l.StartsWith("--", StringComparison.Ordinal)))))
            if (!string.IsNullOrWhiteSpace(sentencia)) await Db.ExecuteAsync(sentencia);
        var original = (await reader.GetTableAsync(libs.Origen, "MONEDAS"))!;
        var copia = (await reader.GetTableAsync(libs.Destino, "MONEDAS"))!;
        await reader.LoadStatisticsAsync(original);

        Assert.Contains($"CREATE TABLE {libs.Destino}.MONEDAS", sql, StringComparison.Ordinal);
        // An empty comparison between the original and the recreated copy means the generated SQL
        // reproduced the columns, the key and the default.
        Assert.Empty(new LibraryComparer().CompareTable(original, copia));
        // Statistics are loaded onto the table object read earlier: the two inserted rows, and no
        // journal.
        Assert.Equal((2L, false), (original.RowCount, original.IsJournaled));
        Assert.Null(await reader.GetTableAsync(libs.Origen, "NOEXISTE"));
        // The release the reader returns must match the one the connection reports.
        Assert.Equal(Db.Release, await reader.GetReleaseAsync());
        // Preview accepts the lowercase table name and returns the rows in EUR, USD order.
        Assert.Equal(["EUR", "USD"], (await reader.PreviewDataAsync(libs.Origen, "monedas")).Rows.Select(r => r.GetTrimmedString("CODIGO")));
    }
    [Fact]
    public async Task ElModeloTraeRutinasYSecuencias_YLosObjetosSeListanPorTipo()
    {
        await Db.ExecuteAsync($"CREATE TABLE {libs.Origen}.NOTAS (ID INTEGER NOT NULL)");
        await Db.ExecuteAsync($"CREATE PROCEDURE {libs.Origen}.DOBLE (IN VALOR INTEGER, OUT RESULTADO INTEGER) " +
            "LANGUAGE SQL BEGIN SET RESULTADO = VALOR * 2; END");
        await Db.ExecuteAsync($"CREATE SEQUENCE {libs.Origen}.NUMERADOR AS INTEGER START WITH 10 INCREMENT BY 5 CYCLE");
        var reader = new Db2CatalogReader(Db);

        // The generic filter "NOT*" restricts only tables; the procedure and the sequence must
        // still appear in the model.
        var modelo = await reader.ReadLibraryModelAsync(libs.Origen, new LibraryReadOptions { TableFilter = "NOT*" });

        // Only NOTAS must match, even if other tests in this class left CLIENTES, PAISES or
        // MONEDAS in the same library.
        Assert.Equal(["NOTAS"], modelo.Tables.Select(t => t.Name));
        var rutina = Assert.Single(modelo.Routines, r => r.Name == "DOBLE");
        // The parameter signature is rebuilt with each parameter's mode, name and type, as written
        // in CREATE PROCEDURE.
        Assert.Equal((RoutineKind.Procedure, "SQL", "IN VALOR INTEGER, OUT RESULTADO INTEGER"), (rutina.Kind, rutina.Language, rutina.ParameterSignature));
        var secuencia = Assert.Single(modelo.Sequences, q => q.Name == "NUMERADOR");
        // START WITH 10, INCREMENT BY 5 and CYCLE map to Start, Increment and Cycle.
        Assert.Equal((Db2DataType.Integer, 10L, 5L, true), (secuencia.DataType, secuencia.Start, secuencia.Increment, secuencia.Cycle));
        Assert.Contains(await reader.GetObjectsAsync(libs.Origen, Db2ObjectType.Procedure), o => o.Name == "DOBLE");
        Assert.Contains(await reader.GetObjectsAsync(libs.Origen, Db2ObjectType.Table), o => (o.Name, o.Origin) == ("NOTAS", TableOrigin.Sql));
        // A generic name made of the library's first four characters plus "*" must list that
        // library.
        Assert.Contains(await reader.GetLibrariesAsync(libs.Origen[..4] + "*"), l => l.Name == libs.Origen);
        // Asking for the SQL of a procedure throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => reader.GenerateSqlAsync(libs.Origen, "DOBLE", Db2ObjectType.Procedure));
    }
}
