/*
 * Tests for AlterTableGenerator, which compares an original TableDefinition with an edited clone
 * and emits SQL to move from one to the other, giving each statement a risk. The file also tests
 * its static helpers ClassifyTypeChange and ConstraintsEqual. Each comparison test clones
 * DdlModelos.Pedidos(), edits the clone and checks the statement text, order, risks and warnings.
 * AlterTableOptions controls column drops, cascading, renames, index and label syncing, and the
 * row count that appears in warnings.
 */
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using Xunit;
using static MibeTo.Tests.DdlGenerator.DdlModelos;

namespace MibeTo.Tests.DdlGenerator;

public class AlterTableGeneratorTests
{
    /// <summary>
    /// The header comment is turned off so that the expected statement lists begin with real SQL.
    /// </summary>
    private static readonly DdlGeneratorOptions SinCabecera = new() { IncludeHeaderComment = false };

    [Fact]
    public void Generate_EmiteLosCambiosEnOrdenConSuRiesgo()
    {
        var original = Pedidos();
        var modified = original.Clone();
        modified.Columns.RemoveAll(c => c.Name == "NOTAS");
        modified.Columns.Add(Col("PAIS", Db2DataType.Char, 2));
        modified.FindColumn("CLIENTE")!.Length = 8;
        modified.FindColumn("IMPORTE")!.IsNullable = true;
        modified.CheckConstraints[0].Expression = "IMPORTE > 0";
        modified.Indexes[0].Columns = [new KeyColumn("CLIENTE")];
        modified.Text = "Pedidos";

        // AllowDropColumn lets NOTAS actually be dropped, and RowCount feeds the warning checked
        // at the end.
        var script = new AlterTableGenerator().Generate(original, modified, SinCabecera,
            new AlterTableOptions { AllowDropColumn = true, RowCount = 250_000 });

        // The changed check constraint and index are dropped first. Columns are then added,
        // altered and dropped, after which the check and index are recreated and the label is set
        // last. The CLIENTE type change repeats the column's CCSID 284.
        Assert.Equal(
        [
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA DROP CONSTRAINT CK_IMPORTE",
            "DROP INDEX VENTAS.PEDCAB_IX1",
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    ADD COLUMN PAIS CHAR(2)",
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    ALTER COLUMN CLIENTE\n        SET DATA TYPE CHAR(8) CCSID 284",
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    ALTER COLUMN IMPORTE\n        DROP NOT NULL",
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    DROP COLUMN NOTAS RESTRICT",
            "ALTER TABLE VENTAS.PEDIDOS_CABECERA\n    ADD CONSTRAINT CK_IMPORTE CHECK (IMPORTE > 0)",
            "CREATE INDEX VENTAS.PEDCAB_IX1\n    ON VENTAS.PEDIDOS_CABECERA (CLIENTE)",
            "LABEL ON TABLE VENTAS.PEDIDOS_CABECERA IS 'Pedidos'",
        ], script.Statements.Select(s => s.Sql));
        // Narrowing CLIENTE from 10 to 8 and dropping NOTAS are DataLoss, adding PAIS and dropping
        // NOT NULL are Recreates, and everything else is Safe.
        Assert.Equal(
            [DdlRisk.Safe, DdlRisk.Safe, DdlRisk.Recreates, DdlRisk.DataLoss, DdlRisk.Recreates, DdlRisk.DataLoss, DdlRisk.Safe, DdlRisk.Safe, DdlRisk.Safe],
            script.Statements.Select(s => s.Risk));
        Assert.Equal(DdlRisk.DataLoss, script.MaxRisk);
        // Some warning must contain both "250" and "filas", so RowCount has to appear in the
        // warning text.
        Assert.Contains(script.AllWarnings, w => w.Contains("250", StringComparison.Ordinal) && w.Contains("filas", StringComparison.Ordinal));
    }

    [Fact]
    public void Generate_SinPermisoNoEliminaColumnasYSinDiferenciasLoDice()
    {
        var original = Pedidos();
        var modified = original.Clone();
        modified.Columns.RemoveAll(c => c.Name == "NOTAS");

        // Without AllowDropColumn, removing NOTAS produces nothing. The script then holds a single
        // statement that says there is no difference, and IsEmpty is true.
        var script = new AlterTableGenerator().Generate(original, modified, SinCabecera);

        Assert.True(script.IsEmpty);
        Assert.Equal("No hay diferencias entre la definición original y la editada.", Assert.Single(script.Statements).Sql);
    }

    [Fact]
    public void Generate_RenombraTablaYColumnaEnPasos()
    {
        var original = Pedidos();
        var modified = original.Clone();
        modified.Name = "PEDIDOS";
        modified.FindColumn("CLIENTE")!.Name = "CLIENTE_ID";
        modified.UniqueConstraints.Clear();
        modified.ForeignKeys.Clear();
        // Cascade turns RESTRICT into CASCADE, and with index and label syncing off only the
        // rename steps remain. Clearing the unique and foreign keys on the clone makes the
        // generator drop them.
        var alter = new AlterTableOptions { UseCascade = true, SynchronizeIndexes = false, UpdateLabelsAndComments = false };
        // The rename map makes CLIENTE_ID a rename of CLIENTE rather than a drop plus an unrelated
        // add.
        alter.ColumnRenames["CLIENTE"] = "CLIENTE_ID";

        var sql = new AlterTableGenerator().Generate(original, modified, SinCabecera, alter)
            .Statements.Where(s => !s.IsComment).Select(s => s.Sql).ToList();

        // The table rename comes first and keeps the system name PEDCAB, and later statements use
        // the new name. The column rename takes four steps: add the new column, copy the data with
        // UPDATE, restore NOT NULL, then drop the old column.
        Assert.Equal(
        [
            "RENAME TABLE VENTAS.PEDIDOS_CABECERA TO PEDIDOS FOR SYSTEM NAME PEDCAB",
            "ALTER TABLE VENTAS.PEDIDOS DROP CONSTRAINT FK_CLIENTE CASCADE",
            "ALTER TABLE VENTAS.PEDIDOS DROP CONSTRAINT UQ_PEDCAB CASCADE",
            "ALTER TABLE VENTAS.PEDIDOS\n    ADD COLUMN CLIENTE_ID CHAR(10) CCSID 284",
            "UPDATE VENTAS.PEDIDOS SET CLIENTE_ID = CLIENTE",
            "ALTER TABLE VENTAS.PEDIDOS\n    ALTER COLUMN CLIENTE_ID SET NOT NULL",
            "ALTER TABLE VENTAS.PEDIDOS\n    DROP COLUMN CLIENTE CASCADE",
        ], sql);
    }

    /// <summary>
    /// For decimals, 9,2 to 11,4 keeps seven integer digits and is Recreates. By contrast, 9,2 to
    /// 9,3 leaves six integer digits and is DataLoss, and 9,2 to 9,0 loses the scale.
    /// </summary>
    [Theory]
    [InlineData(Db2DataType.Char, 10, 0, Db2DataType.Char, 20, 0, DdlRisk.Recreates)]
    [InlineData(Db2DataType.Char, 20, 0, Db2DataType.Char, 10, 0, DdlRisk.DataLoss)]
    [InlineData(Db2DataType.Decimal, 9, 2, Db2DataType.Decimal, 9, 0, DdlRisk.DataLoss)]
    [InlineData(Db2DataType.Decimal, 9, 2, Db2DataType.Decimal, 9, 3, DdlRisk.DataLoss)]
    [InlineData(Db2DataType.Decimal, 9, 2, Db2DataType.Decimal, 11, 4, DdlRisk.Recreates)]
    [InlineData(Db2DataType.Integer, 0, 0, Db2DataType.SmallInt, 0, 0, DdlRisk.DataLoss)]
    [InlineData(Db2DataType.SmallInt, 0, 0, Db2DataType.BigInt, 0, 0, DdlRisk.Recreates)]
    [InlineData(Db2DataType.Integer, 0, 0, Db2DataType.Date, 0, 0, DdlRisk.DataLoss)]
    [InlineData(Db2DataType.Char, 10, 0, Db2DataType.Varchar, 20, 0, DdlRisk.Recreates)]
    [InlineData(Db2DataType.Varchar, 50, 0, Db2DataType.Char, 10, 0, DdlRisk.DataLoss)]
    public void ClassifyTypeChange_ClasificaElRiesgo(Db2DataType fromType, int fromLen, int fromScale, Db2DataType toType, int toLen, int toScale, DdlRisk expected)
    {
        // A zero in the inline data stands for no length or no scale.
        static ColumnDefinition C(Db2DataType t, int len, int scale) => Col("C", t, len == 0 ? null : len, scale == 0 ? null : scale);

        var analysis = AlterTableGenerator.ClassifyTypeChange(C(fromType, fromLen, fromScale), C(toType, toLen, toScale));

        Assert.Equal(expected, analysis.Risk);
        // A warning is expected whenever data can be lost or the base type changes.
        Assert.Equal(expected == DdlRisk.DataLoss || fromType != toType, analysis.Warnings.Count > 0);
    }

    [Fact]
    public void ClassifyTypeChange_CambioDeCcsidAvisaDeLaConversion()
    {
        var a = new ColumnDefinition { Name = "C", DataType = Db2DataType.Char, Length = 10, Ccsid = 284 };
        var b = new ColumnDefinition { Name = "C", DataType = Db2DataType.Char, Length = 10, Ccsid = 1208 };

        var analysis = AlterTableGenerator.ClassifyTypeChange(a, b);

        // With the same type and length, a new CCSID still recreates the column, and it gives
        // exactly one warning naming both CCSIDs.
        Assert.Equal(DdlRisk.Recreates, analysis.Risk);
        Assert.Contains("284 a 1208", Assert.Single(analysis.Warnings), StringComparison.Ordinal);
    }

    /// <summary>
    /// Case and spacing outside quotes are ignored, but quoted text is compared exactly, and the
    /// operators must match.
    /// </summary>
    [Theory]
    [InlineData("importe>=0", "IMPORTE >= 0", true)]
    [InlineData("ESTADO IN ('a','b')", "estado in ( 'a' , 'b' )", true)]
    [InlineData("ESTADO = 'a'", "ESTADO = 'A'", false)]
    [InlineData("IMPORTE >= 0", "IMPORTE > 0", false)]
    public void ConstraintsEqual_IgnoraElFormatoPeroNoLosLiterales(string a, string b, bool equal) =>
        Assert.Equal(equal, AlterTableGenerator.ConstraintsEqual(
            new CheckConstraintDefinition { Name = "CK", Expression = a },
            new CheckConstraintDefinition { Name = "CK", Expression = b }));
}
