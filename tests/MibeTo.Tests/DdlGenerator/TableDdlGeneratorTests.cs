/*
 * Shared table fixture for the DDL tests, plus tests of TableDdlGenerator and of
 * SqlFormatting.RenderDataType. DdlModelos.Pedidos() builds a new VENTAS.PEDIDOS_CABECERA on every
 * call, so each test can change its copy freely. The generator turns that table into header
 * comments, CREATE TABLE, labels, indexes, foreign keys and a journaling command, and
 * DdlGeneratorOptions decides which of these appear and where.
 */
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using Xunit;

namespace MibeTo.Tests.DdlGenerator;

/// <summary>Definiciones de tabla de prueba para los generadores DDL.</summary>
internal static class DdlModelos
{
    /// <summary>
    /// Col creates a nullable column by default; length and scale stay null unless they are given.
    /// </summary>
    public static ColumnDefinition Col(string name, Db2DataType type, int? length = null, int? scale = null, bool nullable = true) =>
        new() { Name = name, DataType = type, Length = length, Scale = scale, IsNullable = nullable };

    /// <summary>
    /// The table has an identity primary key, a CHAR column with a CCSID and heading, a decimal
    /// column with a default, and a nullable VARCHAR column. It also has one unique constraint, one
    /// check constraint and one cascading foreign key, and its journaling is off.
    /// </summary>
    public static TableDefinition Pedidos()
    {
        var table = new TableDefinition
        {
            Library = "VENTAS",
            Name = "PEDIDOS_CABECERA",
            SystemName = "PEDCAB",
            Text = "Cabecera de pedidos",
            IsJournaled = false,
            Columns =
            [
                new ColumnDefinition { Name = "NUMERO", DataType = Db2DataType.Integer, IsNullable = false, Identity = IdentityGeneration.Always, IdentityStart = 1 },
                new ColumnDefinition { Name = "CLIENTE", DataType = Db2DataType.Char, Length = 10, Ccsid = 284, IsNullable = false, ColumnHeading = "Cliente" },
                new ColumnDefinition { Name = "IMPORTE", DataType = Db2DataType.Decimal, Length = 11, Scale = 2, IsNullable = false, DefaultValue = "0" },
                Col("NOTAS", Db2DataType.Varchar, 50),
            ],
            PrimaryKey = new PrimaryKeyDefinition { Name = "PK_PEDCAB", Columns = [new KeyColumn("NUMERO")] },
            UniqueConstraints = [new UniqueConstraintDefinition { Name = "UQ_PEDCAB", Columns = [new KeyColumn("CLIENTE"), new KeyColumn("NUMERO", KeyOrder.Descending)] }],
            CheckConstraints = [new CheckConstraintDefinition { Name = "CK_IMPORTE", Expression = "IMPORTE >= 0" }],
            ForeignKeys = [new ForeignKeyDefinition { Name = "FK_CLIENTE", Columns = [new KeyColumn("CLIENTE")], ReferencedLibrary = "VENTAS", ReferencedTable = "CLIENTES", ReferencedColumns = ["CODIGO"], OnDelete = ReferentialAction.Cascade }],
        };
        // The index is added to the Indexes list after the table is constructed.
        table.Indexes.Add(new IndexDefinition { Library = "VENTAS", Name = "PEDCAB_IX1", TableLibrary = "VENTAS", TableName = "PEDIDOS_CABECERA", Columns = [new KeyColumn("IMPORTE", KeyOrder.Descending)] });
        return table;
    }
}

public class TableDdlGeneratorTests
{
    [Fact]
    public void Generate_CreaTablaConRestriccionesIndicesLlavesForaneasYDiario()
    {
        var script = new TableDdlGenerator().Generate(DdlModelos.Pedidos());

        // With default options, the script contains two header comments, the table, two labels,
        // one index, the foreign key as a separate ALTER, and a CL command.
        Assert.Equal(
            [DdlStatementKind.Comment, DdlStatementKind.Comment, DdlStatementKind.CreateTable, DdlStatementKind.Label, DdlStatementKind.Label,
             DdlStatementKind.CreateIndex, DdlStatementKind.AddForeignKey, DdlStatementKind.ClCommand],
            script.Statements.Select(s => s.Kind));
        // Every constraint except the foreign key is written inside CREATE TABLE after the
        // columns, and nullable columns get no NULL keyword.
        Assert.Equal(
            "CREATE TABLE VENTAS.PEDIDOS_CABECERA FOR SYSTEM NAME PEDCAB (\n" +
            "    NUMERO INTEGER NOT NULL GENERATED ALWAYS AS IDENTITY (START WITH 1),\n" +
            "    CLIENTE CHAR(10) CCSID 284 NOT NULL,\n" +
            "    IMPORTE DECIMAL(11, 2) NOT NULL DEFAULT 0,\n" +
            "    NOTAS VARCHAR(50),\n" +
            "    CONSTRAINT PK_PEDCAB PRIMARY KEY (NUMERO),\n" +
            "    CONSTRAINT UQ_PEDCAB UNIQUE (CLIENTE, NUMERO DESC),\n" +
            "    CONSTRAINT CK_IMPORTE CHECK (IMPORTE >= 0)\n" +
            ")", script.Statements[2].Sql);
        Assert.Equal("ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    ADD CONSTRAINT FK_CLIENTE FOREIGN KEY (CLIENTE) REFERENCES VENTAS.CLIENTES (CODIGO) ON DELETE CASCADE",
            script.Statements[6].Sql);
        // Journaling is started through QSYS2.QCMDEXC, using the file's system name PEDCAB and the
        // journal VENTAS/QSQJRN.
        Assert.Equal("CALL QSYS2.QCMDEXC('STRJRNPF FILE(VENTAS/PEDCAB) JRN(VENTAS/QSQJRN) IMAGES(*BOTH) OMTJRNE(*OPNCLO)')",
            script.Statements[7].Sql);
        Assert.Equal(DdlRisk.Safe, script.MaxRisk);
        // Eight statements minus the two header comments leave six executable statements.
        Assert.Equal(6, script.ExecutableCount);
    }

    [Fact]
    public void Generate_ConDropYLlavesEnLinea_EsDeRiesgoDePerdidaDeDatos()
    {
        var table = DdlModelos.Pedidos();
        table.IsJournaled = true;
        // These options drop the table first, place foreign keys inline, leave out indexes, labels
        // and the header, and move every reference to library PRUEBAS.
        var opts = new DdlGeneratorOptions { IncludeDropBeforeCreate = true, ForeignKeysAsAlter = false, IncludeIndexes = false, IncludeLabels = false, IncludeHeaderComment = false, OverrideLibrary = "PRUEBAS" };

        var script = new TableDdlGenerator().Generate(table, opts);

        Assert.Equal([DdlStatementKind.DropTable, DdlStatementKind.CreateTable], script.Statements.Select(s => s.Kind));
        Assert.Equal("DROP TABLE PRUEBAS.PEDIDOS_CABECERA", script.Statements[0].Sql);
        // The leading DROP alone raises the script to DataLoss.
        Assert.Equal(DdlRisk.DataLoss, script.MaxRisk);
        // OverrideLibrary also rewrites the library of the referenced table, and the inline
        // foreign key closes the column list.
        Assert.Contains("CONSTRAINT FK_CLIENTE FOREIGN KEY (CLIENTE) REFERENCES PRUEBAS.CLIENTES (CODIGO) ON DELETE CASCADE\n)", script.Statements[1].Sql);
    }

    /// <summary>
    /// A decimal with no length is given precision 5. DECFLOAT 34, CLOB 1048576 and TIMESTAMP 6 are
    /// written without a size, while TIMESTAMP(0) keeps its explicit zero. The CCSID is printed
    /// only when the flag is on.
    /// </summary>
    [Theory]
    [InlineData(Db2DataType.Decimal, 11, 2, null, true, "DECIMAL(11, 2)")]
    [InlineData(Db2DataType.Decimal, null, 2, null, true, "DECIMAL(5, 2)")]
    [InlineData(Db2DataType.Varchar, 20, null, 284, true, "VARCHAR(20) CCSID 284")]
    [InlineData(Db2DataType.Varchar, 20, null, 284, false, "VARCHAR(20)")]
    [InlineData(Db2DataType.DecFloat, 16, null, null, true, "DECFLOAT(16)")]
    [InlineData(Db2DataType.DecFloat, 34, null, null, true, "DECFLOAT")]
    [InlineData(Db2DataType.Clob, 1048576, null, null, true, "CLOB")]
    [InlineData(Db2DataType.Clob, 2000, null, null, true, "CLOB(2000)")]
    [InlineData(Db2DataType.Timestamp, 12, null, null, true, "TIMESTAMP(12)")]
    [InlineData(Db2DataType.Timestamp, 6, null, null, true, "TIMESTAMP")]
    [InlineData(Db2DataType.Timestamp, 0, null, null, true, "TIMESTAMP(0)")]
    [InlineData(Db2DataType.Integer, null, null, null, true, "INTEGER")]
    public void RenderDataType_SegunComoTrataLaLongitudElTipo(Db2DataType type, int? length, int? scale, int? ccsid, bool ccsidOn, string expected)
    {
        var column = new ColumnDefinition { Name = "C", DataType = type, Length = length, Scale = scale, Ccsid = ccsid };
        Assert.Equal(expected, SqlFormatting.RenderDataType(column, ccsidOn));
    }
}
