/*
 * Builds two in-memory library models that the comparison, snapshot and script tests use as source
 * and target. Small factory helpers create columns, tables, keys and views. Clientes and Pedidos
 * take parameters, so the same table shape can differ between libraries in one column, one length,
 * a check expression or an index column. Desa also holds objects that exist only there: LINEAS, a
 * function and a sequence. Prod holds HISTORICO only. Every call builds new objects, so a test can
 * change what it gets without affecting other tests.
 */
using MibeTo.Core.Model;

namespace MibeTo.Tests.Compare;

/// <summary>
/// Dos librerías de prueba: DESA (origen) y PROD (destino), con tablas, columnas, llaves,
/// restricciones, índices, vistas, rutinas y secuencias que difieren de forma conocida.
/// </summary>
internal static class Bibliotecas
{
    /// <summary>
    /// Nullable defaults to true, so only key columns pass nullable: false. Length and scale stay
    /// null for types that take none, such as INTEGER and SMALLINT.
    /// </summary>
    public static ColumnDefinition Col(string name, Db2DataType type, int? length = null, int? scale = null, bool nullable = true) =>
        new() { Name = name, DataType = type, Length = length, Scale = scale, IsNullable = nullable };

    public static TableDefinition Tabla(string library, string name, params ColumnDefinition[] columns) =>
        new() { Library = library, Name = name, Columns = [.. columns] };

    /// <summary>
    /// Builds a one-column key. When parentLibrary is left null the reference has no library, as
    /// LINEAS uses for its key to PEDIDOS.
    /// </summary>
    public static ForeignKeyDefinition Fk(string name, string column, string parent, string parentColumn, string? parentLibrary = null) =>
        new() { Name = name, Columns = [new KeyColumn(column)], ReferencedTable = parent, ReferencedLibrary = parentLibrary, ReferencedColumns = [parentColumn] };

    public static PrimaryKeyDefinition Pk(string name, string column) => new() { Name = name, Columns = [new KeyColumn(column)] };

    /// <summary>
    /// conPais appends PAIS CHAR(2) after NOMBRE, and nombre sets the VARCHAR length of NOMBRE.
    /// Desa passes true and 50, Prod passes false and 40, so the comparer sees one extra column and
    /// one type change.
    /// </summary>
    public static TableDefinition Clientes(string lib, bool conPais, int nombre)
    {
        var t = Tabla(lib, "CLIENTES", Col("CODIGO", Db2DataType.Char, 10, nullable: false), Col("NOMBRE", Db2DataType.Varchar, nombre));
        if (conPais) t.Columns.Add(Col("PAIS", Db2DataType.Char, 2));
        t.PrimaryKey = Pk("PK_CLIENTES", "CODIGO");
        return t;
    }

    /// <summary>
    /// Only check and indexColumn vary between libraries. Desa passes "IMPORTE &gt;= 0" and
    /// CLIENTE, Prod passes "IMPORTE &gt; 0" and IMPORTE. The foreign key to CLIENTES is qualified
    /// with the same library the table is built in.
    /// </summary>
    public static TableDefinition Pedidos(string lib, string check, string indexColumn)
    {
        var t = Tabla(lib, "PEDIDOS", Col("NUMERO", Db2DataType.Integer, nullable: false), Col("CLIENTE", Db2DataType.Char, 10),
            Col("IMPORTE", Db2DataType.Decimal, 11, 2));
        t.PrimaryKey = Pk("PK_PEDIDOS", "NUMERO");
        t.ForeignKeys.Add(Fk("FK_PED_CLI", "CLIENTE", "CLIENTES", "CODIGO", lib));
        t.CheckConstraints.Add(new CheckConstraintDefinition { Name = "CK_IMPORTE", Expression = check });
        t.Indexes.Add(new IndexDefinition { Library = lib, Name = "PEDIDOS_IX1", TableLibrary = lib, TableName = "PEDIDOS", Columns = [new KeyColumn(indexColumn)] });
        return t;
    }

    /// <summary>
    /// The views differ on purpose. V_PEDIDOS in Desa and Prod differs only in letter case and in a
    /// newline, while V_CLIENTES in Desa adds a WHERE clause.
    /// </summary>
    public static ViewDefinition Vista(string lib, string name, string select) =>
        new() { Library = lib, Name = name, SelectStatement = select };

    /// <summary>DESA: CLIENTES con PAIS y NOMBRE de 50, PEDIDOS, LINEAS (solo aquí), vistas, una función y una secuencia.</summary>
    public static LibraryModel Desa()
    {
        // LINEAS exists only in DESA, and its key to PEDIDOS names no library.
        var lineas = Tabla("DESA", "LINEAS", Col("PEDIDO", Db2DataType.Integer, nullable: false), Col("LINEA", Db2DataType.SmallInt, nullable: false));
        lineas.ForeignKeys.Add(Fk("FK_LIN_PED", "PEDIDO", "PEDIDOS", "NUMERO"));
        // Only DESA sets SystemName. Snapshot file names and the script header read it.
        return new LibraryModel
        {
            Name = "DESA",
            SystemName = "DESARROLLO",
            // LINEAS va antes que PEDIDOS a propósito: el script tiene que ordenarlas.
            Tables = [lineas, Clientes("DESA", conPais: true, nombre: 50), Pedidos("DESA", "IMPORTE >= 0", "CLIENTE")],
            Views =
            [
                Vista("DESA", "V_PEDIDOS", "SELECT NUMERO, CLIENTE\n   FROM DESA.PEDIDOS"),
                Vista("DESA", "V_CLIENTES", "SELECT CODIGO FROM DESA.CLIENTES WHERE PAIS = 'ES'"),
            ],
            Routines = [new RoutineDefinition { Library = "DESA", Name = "TOTAL_PEDIDO", Kind = RoutineKind.Function, Body = "CREATE FUNCTION DESA.TOTAL_PEDIDO () RETURNS INT RETURN 1" }],
            Sequences = [new SequenceDefinition { Library = "DESA", Name = "SEQ_PEDIDOS", DataType = Db2DataType.Integer, Start = 1, Increment = 1, Cache = 20 }],
        };
    }

    /// <summary>PROD: CLIENTES sin PAIS y con NOMBRE de 40, PEDIDOS con otro CHECK e índice, HISTORICO (solo aquí).</summary>
    public static LibraryModel Prod() => new()
    {
        Name = "PROD",
        Tables =
        [
            Clientes("PROD", conPais: false, nombre: 40),
            Pedidos("PROD", "IMPORTE > 0", "IMPORTE"),
            Tabla("PROD", "HISTORICO", Col("ID", Db2DataType.BigInt)),
        ],
        Views =
        [
            Vista("PROD", "V_PEDIDOS", "select numero, cliente from DESA.PEDIDOS"),
            Vista("PROD", "V_CLIENTES", "SELECT CODIGO FROM DESA.CLIENTES"),
        ],
    };
}
