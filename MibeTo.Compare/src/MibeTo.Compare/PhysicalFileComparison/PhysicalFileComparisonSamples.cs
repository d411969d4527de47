/*
 * Builds two fixed comparison results in memory so the comparison dialog's layout can be seen
 * without a connection to IBM i. One result has differences at file, key and field level, and the
 * other has none. Each method is an expression-bodied `new()`, so every call returns a new result
 * with its own lists, and a caller can change one without affecting later calls. Every difference
 * row is a `FileDifference` built from a label, a source value, a target value and a severity. The
 * same type serves file attributes, key attributes and per-field details, and equal values may
 * still appear with severity None, as the MAXMBRS row does.
 */
using System.Collections.Generic;

namespace MibeTo.Compare;

/// <summary>
/// Casos de ejemplo para el comparador de archivos físicos. Permiten ver la disposición del diálogo
/// sin necesidad de abrir una conexión a IBM i.
/// </summary>
public static class PhysicalFileComparisonSamples
{
    /// <summary>Dos versiones de <c>CLIENTES</c> con varias diferencias de campo y de llave.</summary>
    public static PhysicalFileComparisonResult ConDiferencias() => new()
    {
        SystemName = "SISDEMO",
        UserName = "USRDEMO",
        SourceLibrary = "DESARROLLO",
        TargetLibrary = "PRODUCCION",
        SourceFile = "CLIENTES",
        TargetFile = "CLIENTES",
        ComparedAt = new System.DateTimeOffset(2026, 10, 19, 9, 30, 0, System.TimeSpan.FromHours(-6)),
        SourceLevelId = "3A8F21C4D9E07",
        TargetLevelId = "5B1C94EE2A338",

        SourceKeyFields = new List<string> { "CLICOD", "CLIPAI" },
        TargetKeyFields = new List<string> { "CLICOD" },

        FileDifferences = new List<FileDifference>
        {
            new("Identificador de nivel de formato", "3A8F21C4D9E07", "5B1C94EE2A338", DifferenceSeverity.Critical),
            new("Longitud de registro", "184", "171", DifferenceSeverity.Critical),
            new("Número de campos", "11", "10", DifferenceSeverity.Critical),
            new("CCSID del archivo", "284", "37", DifferenceSeverity.Warning),
            new("REUSEDLT", "*YES", "*NO", DifferenceSeverity.Warning),
            new("Origen de la definición", "SQL TABLE", "DDS", DifferenceSeverity.Warning),
            new("MAXMBRS", "1", "1", DifferenceSeverity.None),
            new("Texto del objeto", "Maestro de clientes", "Maestro de clientes (v1)", DifferenceSeverity.Info),
        },

        KeyDifferences = new List<FileDifference>
        {
            new("Campos de la llave", "CLICOD, CLIPAI", "CLICOD", DifferenceSeverity.Critical),
            new("Llave única", "UNIQUE", "No única", DifferenceSeverity.Critical),
            new("Orden de duplicados", "*FIFO", "*LIFO", DifferenceSeverity.Warning),
        },

        Fields = new List<FieldComparison>
        {
            new()
            {
                // These entries cover every `FieldComparisonStatus`. Equal entries set both
                // definitions and both ordinals and leave `Differences` unset. Different entries
                // add a `Differences` list. OnlyInSource and OnlyInTarget set only the definition
                // and ordinal of the side where the field exists. CLIPAI is Different even though
                // both definition strings read CHAR(3): its rows come from ordinal position and
                // CCSID, not from the definition text. The list is not kept in ordinal order.
                Name = "CLICOD", Status = FieldComparisonStatus.Equal,
                SourceDefinition = "DECIMAL(6,0)", TargetDefinition = "DECIMAL(6,0)",
                SourceOrdinal = 1, TargetOrdinal = 1,
            },
            new()
            {
                Name = "CLINOM", Status = FieldComparisonStatus.Different,
                SourceDefinition = "CHAR(60)", TargetDefinition = "CHAR(40)",
                SourceOrdinal = 2, TargetOrdinal = 2,
                Differences = new List<FileDifference>
                {
                    new("Longitud", "60", "40", DifferenceSeverity.Critical),
                    new("Texto (TEXT)", "Razón social", "Nombre", DifferenceSeverity.Info),
                },
            },
            new()
            {
                Name = "CLILIM", Status = FieldComparisonStatus.Different,
                SourceDefinition = "PACKED(11,2)", TargetDefinition = "ZONED(11,2)",
                SourceOrdinal = 7, TargetOrdinal = 7,
                Differences = new List<FileDifference>
                {
                    new("Tipo de dato", "P (empacado)", "S (zoneado)", DifferenceSeverity.Critical),
                },
            },
            new()
            {
                Name = "CLIPAI", Status = FieldComparisonStatus.Different,
                SourceDefinition = "CHAR(3)", TargetDefinition = "CHAR(3)",
                SourceOrdinal = 5, TargetOrdinal = 9,
                Differences = new List<FileDifference>
                {
                    new("Posición ordinal", "5", "9", DifferenceSeverity.Warning),
                    new("CCSID", "284", "37", DifferenceSeverity.Warning),
                },
            },
            new()
            {
                Name = "CLIFAL", Status = FieldComparisonStatus.Different,
                SourceDefinition = "DATE", TargetDefinition = "DATE",
                SourceOrdinal = 9, TargetOrdinal = 8,
                Differences = new List<FileDifference>
                {
                    new("Admite nulos", "No", "Sí", DifferenceSeverity.Warning),
                    new("Valor por defecto", "CURRENT_DATE", "*NULL", DifferenceSeverity.Warning),
                },
            },
            new()
            {
                Name = "CLICORREO", Status = FieldComparisonStatus.OnlyInSource,
                SourceDefinition = "VARCHAR(120)", SourceOrdinal = 11,
            },
            new()
            {
                Name = "CLIFAX", Status = FieldComparisonStatus.OnlyInTarget,
                TargetDefinition = "CHAR(20)", TargetOrdinal = 10,
            },
            new()
            {
                Name = "CLIACT", Status = FieldComparisonStatus.Different,
                SourceDefinition = "CHAR(1)", TargetDefinition = "CHAR(1)",
                SourceOrdinal = 10, TargetOrdinal = 6,
                Differences = new List<FileDifference>
                {
                    new("Encabezado (COLHDG)", "Activo", "Act.", DifferenceSeverity.Info),
                },
            },
            new()
            {
                Name = "CLIDIR", Status = FieldComparisonStatus.Equal,
                SourceDefinition = "CHAR(60)", TargetDefinition = "CHAR(60)",
                SourceOrdinal = 3, TargetOrdinal = 3,
            },
            new()
            {
                Name = "CLITEL", Status = FieldComparisonStatus.Equal,
                SourceDefinition = "CHAR(20)", TargetDefinition = "CHAR(20)",
                SourceOrdinal = 6, TargetOrdinal = 5,
            },
        },
    };

    /// <summary>Dos versiones idénticas: caso sin diferencias.</summary>
    public static PhysicalFileComparisonResult Identicos() => new()
    {
        SystemName = "SISDEMO",
        UserName = "USRDEMO",
        SourceLibrary = "DESARROLLO",
        TargetLibrary = "PRODUCCION",
        SourceFile = "PAISES",
        TargetFile = "PAISES",
        ComparedAt = new System.DateTimeOffset(2026, 10, 19, 9, 35, 0, System.TimeSpan.FromHours(-6)),
        SourceLevelId = "7C2D45A1B0F93",
        TargetLevelId = "7C2D45A1B0F93",
        SourceKeyFields = new List<string> { "PAICOD" },
        TargetKeyFields = new List<string> { "PAICOD" },
        Fields = new List<FieldComparison>
        {
            new()
            {
                // Both level identifiers match. `FileDifferences` and `KeyDifferences` are not
                // assigned, so the no-differences case uses whatever defaults the result type
                // gives them. Every field is Equal, with the same definition and ordinal on both
                // sides.
                Name = "PAICOD", Status = FieldComparisonStatus.Equal,
                SourceDefinition = "CHAR(3)", TargetDefinition = "CHAR(3)",
                SourceOrdinal = 1, TargetOrdinal = 1,
            },
            new()
            {
                Name = "PAINOM", Status = FieldComparisonStatus.Equal,
                SourceDefinition = "CHAR(40)", TargetDefinition = "CHAR(40)",
                SourceOrdinal = 2, TargetOrdinal = 2,
            },
        },
    };
}
