/*
 * Tests SyncScriptGenerator, which turns a LibraryComparer result into DDL that brings the target
 * library in line with the source. The tests check the order of statements across phases, the risk
 * of each statement, and how SyncOptions decide on dropping, altering, selected-only output and
 * COMMIT. They also check that an index held in both a table and the library list appears once.
 * The last test checks DependencySorter, which orders tables so that each parent comes before the
 * tables that reference it.
 */
using MibeTo.Compare;
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using Xunit;
using static MibeTo.Tests.Compare.Bibliotecas;

namespace MibeTo.Tests.Compare;

public class SyncScriptGeneratorTests
{
    /// <summary>
    /// Keeps only executable statements and drops the comment lines the generator adds.
    /// </summary>
    private static List<string> Sql(DdlScript script) => script.Statements.Where(s => !s.IsComment).Select(s => s.Sql).ToList();

    [Fact]
    public void Generate_LlevaElDestinoAlOrigenPorFasesConSusRiesgos()
    {
        // Items only in the target start unselected, so HISTORICO must be selected by hand. It
        // also needs DropObjectsOnlyInTarget before it is dropped.
        var comparison = new LibraryComparer().Compare(Desa(), Prod());
        comparison.Items.Single(i => i.Name == "HISTORICO").IsSelected = true;

        var script = new SyncScriptGenerator().Generate(comparison, new SyncOptions { DropObjectsOnlyInTarget = true, IncludeCommit = true });

        // The expected order is: drop foreign keys, drop target-only tables, create new tables
        // without their keys, alter columns, replace constraints, replace indexes, replace views,
        // then create sequences and routines. Foreign keys are added at the end, followed by
        // COMMIT. The routine body is copied exactly as stored in the source.
        Assert.Equal(
        [
            "ALTER TABLE PROD.PEDIDOS DROP CONSTRAINT FK_PED_CLI",
            "DROP TABLE PROD.HISTORICO",
            "CREATE TABLE PROD.LINEAS (\n    PEDIDO INTEGER NOT NULL,\n    LINEA SMALLINT NOT NULL\n)",
            "ALTER TABLE PROD.CLIENTES\n    ADD COLUMN PAIS CHAR(2)",
            "ALTER TABLE PROD.CLIENTES\n    ALTER COLUMN NOMBRE\n        SET DATA TYPE VARCHAR(50)",
            "ALTER TABLE PROD.PEDIDOS DROP CONSTRAINT CK_IMPORTE",
            "ALTER TABLE PROD.PEDIDOS\n    ADD CONSTRAINT CK_IMPORTE CHECK (IMPORTE >= 0)",
            "DROP INDEX PROD.PEDIDOS_IX1",
            "CREATE INDEX PROD.PEDIDOS_IX1\n    ON PROD.PEDIDOS (CLIENTE)",
            "DROP VIEW PROD.V_CLIENTES",
            "CREATE VIEW PROD.V_CLIENTES\nAS\nSELECT CODIGO FROM DESA.CLIENTES WHERE PAIS = 'ES'",
            "CREATE SEQUENCE PROD.SEQ_PEDIDOS AS INTEGER START WITH 1 INCREMENT BY 1 NO MINVALUE NO MAXVALUE NO CYCLE CACHE 20 NO ORDER",
            "CREATE FUNCTION DESA.TOTAL_PEDIDO () RETURNS INT RETURN 1",
            "ALTER TABLE PROD.LINEAS\n    ADD CONSTRAINT FK_LIN_PED FOREIGN KEY (PEDIDO) REFERENCES PROD.PEDIDOS (NUMERO)",
            "ALTER TABLE PROD.PEDIDOS\n    ADD CONSTRAINT FK_PED_CLI FOREIGN KEY (CLIENTE) REFERENCES PROD.CLIENTES (CODIGO)",
            "COMMIT",
        ], Sql(script));

        var byKind = script.Statements.Where(s => !s.IsComment).ToLookup(s => s.Kind);
        // Dropping a table is DataLoss, and the CLIENTES column changes are Recreates. MaxRisk
        // reports the highest risk in the script.
        Assert.Equal(DdlRisk.DataLoss, Assert.Single(byKind[DdlStatementKind.DropTable]).Risk);
        Assert.All(script.Statements.Where(s => s.Sql.StartsWith("ALTER TABLE PROD.CLIENTES", StringComparison.Ordinal)), s => Assert.Equal(DdlRisk.Recreates, s.Risk));
        Assert.Equal(DdlRisk.DataLoss, script.MaxRisk);
        // The second statement is a header comment that names the source library and its system.
        Assert.Equal("Origen:  DESA en DESARROLLO", script.Statements[1].Sql);
    }

    [Fact]
    public void Generate_SinPermisoDeBorrarNoEliminaYLoAvisa()
    {
        var desa = Desa();
        var prod = Prod();
        // FAX becomes a column that exists only in the target CLIENTES.
        prod.Tables[0].Columns.Add(Col("FAX", Db2DataType.Char, 15));
        var comparison = new LibraryComparer().Compare(desa, prod);

        var script = new SyncScriptGenerator().Generate(comparison, new SyncOptions { OnlySelected = false });

        // Without drop permission nothing is dropped, and a comment reports the objects found only
        // in the target.
        Assert.DoesNotContain(Sql(script), s => s.Contains("DROP TABLE", StringComparison.Ordinal) || s.Contains("DROP COLUMN", StringComparison.Ordinal));
        Assert.Contains(script.Statements, s => s.IsComment && s.Sql.StartsWith("Hay 1 objeto(s) que solo existen en el destino.", StringComparison.Ordinal));

        // With drop permission the extra column is dropped, and that statement is marked DataLoss.
        var conBorrado = new SyncScriptGenerator().Generate(comparison, new SyncOptions { OnlySelected = false, DropObjectsOnlyInTarget = true });
        var drop = Assert.Single(conBorrado.Statements, s => s.Sql.Contains("DROP COLUMN FAX", StringComparison.Ordinal));
        Assert.Equal(DdlRisk.DataLoss, drop.Risk);
    }

    [Fact]
    public void Generate_SinPermisoDeAlterarNoRehaceRutinasNiTriggersDistintos()
    {
        var desa = Desa();
        var prod = Prod();
        // The function and the trigger exist on both sides with different bodies. With
        // AlterDifferentObjects off, neither is recreated or mentioned.
        prod.Routines.Add(new RoutineDefinition { Library = "PROD", Name = "TOTAL_PEDIDO", Kind = RoutineKind.Function, Body = "CREATE FUNCTION PROD.TOTAL_PEDIDO () RETURNS INT RETURN 2" });
        foreach (var (lib, cuerpo) in new[] { (desa, "SET N.IMPORTE = 0"), (prod, "SET N.IMPORTE = 1") })
            lib.Triggers.Add(new TriggerDefinition { Library = lib.Name, Name = "TRG_PED", TableName = "PEDIDOS", Body = "CREATE TRIGGER TRG_PED " + cuerpo });

        var sql = Sql(new SyncScriptGenerator().Generate(new LibraryComparer().Compare(desa, prod), new SyncOptions { OnlySelected = false, AlterDifferentObjects = false }));

        Assert.DoesNotContain(sql, s => s.Contains("TOTAL_PEDIDO", StringComparison.Ordinal) || s.Contains("TRG_PED", StringComparison.Ordinal));
    }

    [Fact]
    public void Generate_UnIndiceQueEsElementoNoSeRepiteEnSuTabla()
    {
        // Como los lee Db2CatalogReader.ReadLibraryModelAsync: cada índice en su tabla y en la lista de la biblioteca.
        var desa = Desa();
        // A second index exists only on PROD CLIENTES. Each index is then also copied into the
        // library-wide list, so it appears twice in the model.
        var prod = Prod();
        prod.Tables[0].Indexes.Add(new IndexDefinition { Library = "PROD", Name = "CLIENTES_IX9", TableLibrary = "PROD", TableName = "CLIENTES", Columns = [new KeyColumn("NOMBRE")] });
        foreach (var lib in new[] { desa, prod }) lib.Indexes.AddRange(lib.Tables.SelectMany(t => t.Indexes));

        var sql = Sql(new SyncScriptGenerator().Generate(new LibraryComparer().Compare(desa, prod), new SyncOptions { OnlySelected = false, DropObjectsOnlyInTarget = true }));

        // Despite the duplicates, each index statement appears exactly once.
        Assert.Single(sql, s => s == "DROP INDEX PROD.PEDIDOS_IX1");
        Assert.Single(sql, s => s.StartsWith("CREATE INDEX PROD.PEDIDOS_IX1", StringComparison.Ordinal));
        Assert.Single(sql, s => s == "DROP INDEX PROD.CLIENTES_IX9");
    }

    [Fact]
    public void Generate_CreaLasTablasPadreAntesYLasBorraDespues()
    {
        // Comparing DESA with an empty library creates everything, and the reverse comparison
        // drops everything.
        var empty = new LibraryModel { Name = "VACIA" };

        var create = new SyncScriptGenerator().Generate(new LibraryComparer().Compare(Desa(), empty));
        var drop = new SyncScriptGenerator().Generate(new LibraryComparer().Compare(empty, Desa()),
            new SyncOptions { OnlySelected = false, DropObjectsOnlyInTarget = true });

        // Parents are created first even though Desa lists LINEAS first, and drops run in the
        // reverse order.
        Assert.Equal(["CLIENTES", "PEDIDOS", "LINEAS"],
            create.Statements.Where(s => s.Kind == DdlStatementKind.CreateTable).Select(s => s.TargetObject));
        Assert.Equal(["LINEAS", "PEDIDOS", "CLIENTES"],
            drop.Statements.Where(s => s.Kind == DdlStatementKind.DropTable).Select(s => s.TargetObject));
        // Las llaves foráneas van al final, cuando ya existen todas las tablas.
        var kinds = create.Statements.Where(s => !s.IsComment).Select(s => s.Kind).ToList();
        // The first ALTER TABLE, which adds a key, comes after the last CREATE TABLE.
        Assert.True(kinds.LastIndexOf(DdlStatementKind.CreateTable) < kinds.IndexOf(DdlStatementKind.AlterTable));
    }

    [Fact]
    public void Generate_SoloLoSeleccionadoYNadaQueHacer()
    {
        var comparison = new LibraryComparer().Compare(Desa(), Prod());
        // With every item deselected and default options, the script has no executable statements
        // and ends with a comment that says so.
        foreach (var item in comparison.Items) item.IsSelected = false;

        var script = new SyncScriptGenerator().Generate(comparison);

        Assert.True(script.IsEmpty);
        Assert.Equal("No hay nada que sincronizar con los filtros actuales.", script.Statements[^1].Sql);
    }

    [Fact]
    public void DependencySorter_PadresPrimeroSinRomperseConCiclosNiReferenciasExternas()
    {
        // C references B, and B references A qualified with its own library. A references itself
        // and D in another library, and D references E, which is not in the set. Only the C to B
        // and B to A links count. D and A have no parent in the set and keep their input order,
        // which gives D, A, B, C.
        var a = Tabla("L", "A");
        var b = Tabla("L", "B");
        var c = Tabla("L", "C");
        var d = Tabla("L", "D");
        c.ForeignKeys.Add(Fk("FK1", "X", "B", "X"));
        b.ForeignKeys.Add(Fk("FK2", "X", "A", "X", "L"));
        a.ForeignKeys.Add(Fk("FK3", "X", "A", "X"));            // a sí misma
        a.ForeignKeys.Add(Fk("FK4", "X", "D", "X", "OTRA"));    // a otra librería
        d.ForeignKeys.Add(Fk("FK5", "X", "E", "X"));            // a una tabla fuera del conjunto

        Assert.Equal([d, a, b, c], DependencySorter.Sort([d, c, a, b]));

        // The new key closes the cycle A, C, B. Sort still returns each table once.
        a.ForeignKeys.Add(Fk("FK6", "X", "C", "X"));            // ciclo A → C → B → A
        var sorted = DependencySorter.Sort([c, a, b]);
        Assert.Equal(3, sorted.Distinct().Count());
    }
}
