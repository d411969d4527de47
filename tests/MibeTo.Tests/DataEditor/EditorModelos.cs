/*
 * Builds the shared data-editor models. These are VENTAS/CLIENTES as the catalogue describes it,
 * the same file's record layout as DSPFFD reports it, and the RecordEditorPlan that joins the two.
 * Other test classes import these helpers with using static. They index the plan's fields as 0 to
 * 3 in the order CLICOD, CLINOM, CLISAL, CLIALT, so changing the column order here changes the
 * meaning of those indexes.
 */
using MibeTo.Core.Model;
using MibeTo.DataEditor;
using MibeTo.DataEditor.Model;

namespace MibeTo.Tests.DataEditor;

/// <summary>El físico VENTAS/CLIENTES descrito como lo leen el catálogo y DSPFFD.</summary>
internal static class EditorModelos
{
    /// <summary>
    /// Options left out stay null on the definition, and ordinal defaults to 0.
    /// </summary>
    public static ColumnDefinition Col(string name, Db2DataType type, int? length = null, int? scale = null,
        bool nullable = false, int ordinal = 0) =>
        new() { Name = name, DataType = type, Length = length, Scale = scale, IsNullable = nullable, Ordinal = ordinal };

    /// <summary>CLICOD packed(7,0) llave, CLINOM char(30), CLISAL packed(11,2) nulo y CLIALT date nulo.</summary>
    public static TableDefinition Clientes(bool conLlave = true) => new()
    {
        Library = "VENTAS",
        Name = "CLIENTES",
        IsJournaled = true,
        JournalLibrary = "DIARIOS",
        JournalName = "QSQJRN",
        RowCount = 1200,
        Columns =
        [
            Col("CLICOD", Db2DataType.Decimal, 7, 0, ordinal: 1),
            Col("CLINOM", Db2DataType.Char, 30, ordinal: 2),
            Col("CLISAL", Db2DataType.Decimal, 11, 2, nullable: true, ordinal: 3),
            Col("CLIALT", Db2DataType.Date, nullable: true, ordinal: 4),
        ],
        PrimaryKey = conLlave ? new PrimaryKeyDefinition { Name = "PK_CLI", Columns = [new KeyColumn("CLICOD")] } : null,
    };

    /// <summary>La descripción de DSPFFD: posiciones en el buffer, bytes y CCSID.</summary>
    public static PhysicalFileMetadata Descripcion() => new()
    {
        Library = "VENTAS",
        Name = "CLIENTES",
        RecordFormat = "CLIENTR",
        FormatLevelId = "3A1B2C3D4E5F",
        Fields =
        [
            new() { Name = "CLICOD", Ordinal = 1, BufferPosition = 1, DataType = "P", Length = 7, ByteLength = 4 },
            new() { Name = "CLINOM", Ordinal = 2, BufferPosition = 5, DataType = "A", Length = 30, ByteLength = 30, Ccsid = 284, ColumnHeading = "Nombre" },
            new() { Name = "CLISAL", Ordinal = 3, BufferPosition = 35, DataType = "P", Length = 11, Decimals = 2, ByteLength = 6 },
            new() { Name = "CLIALT", Ordinal = 4, BufferPosition = 41, DataType = "L", Length = 10, ByteLength = 10 },
        ],
    };

    /// <summary>
    /// The plan is built from Clientes() unless another table is given; the layout is always
    /// Descripcion(), and member is passed through as given.
    /// </summary>
    public static RecordEditorPlan Plan(TableDefinition? table = null, string? member = null) =>
        RecordEditorPlan.Build(table ?? Clientes(), Descripcion(), member);

    /// <summary>Una fila leída: CLICOD 15, 'ANA', saldo nulo, alta 2024-03-01, RRN 7.</summary>
    public static EditableRow Leida(RecordEditorPlan plan) =>
        EditableRow.FromDatabase(plan.Fields, [15m, "ANA", null, new DateOnly(2024, 3, 1)], 7);

    /// <summary>
    /// A single field named CAMPO for tests about types; nullable defaults to false and the other
    /// options to null. The parser's length checks use its Ccsid.
    /// </summary>
    public static EditableField Campo(Db2DataType type, int? length = null, int? scale = null, int? ccsid = null,
        bool nullable = false) =>
        new() { Name = "CAMPO", SystemName = "CAMPO", DataType = type, Length = length, Scale = scale, Ccsid = ccsid, IsNullable = nullable };
}
