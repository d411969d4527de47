/*
 * Builds fixed, fictitious instances of the data-comparison request, result, progress and
 * difference-row types, and each call returns a fresh object. ConDiferencias nests a new
 * Peticion() as its Request and spreads the Filas iterator into its Sample, so that iterator runs
 * once per call. Its counts are consistent: 592164 equal plus 1204 only-in-source plus 19112
 * different gives the 612480 source records, and 592164 plus 626 plus 19112 gives the 611902
 * target records. SinDiferencias leaves the difference counts and collections at their defaults,
 * so 249 equal records account for all 249 on each side. Progreso reports chunk 4 of 13 in the
 * Differences stage.
 */
namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Muestras para las vistas de diseño de la comparación de datos entre bibliotecas, con datos
/// claramente ficticios. Solo se llenan las propiedades que se ven.
/// </summary>
public static class DataComparisonSamples
{
    /// <summary>La petición con la que se dispararía una comparación de datos.</summary>
    public static DataComparisonRequest Peticion() => new()
    {
        SourceLibrary = "DESARROLLO",
        TargetLibrary = "PRODUCCION",
        FileName = "FACTDET",
        Member = "*FIRST",
        KeyMode = KeyMode.UniqueKey,
        KeyFields = ["FDSERIE", "FDNUMFAC", "FDLINEA"],
        ExcludedFields = ["FDFECACT", "FDHORACT", "FDUSRACT"],
        WhereFilter = "FDFECEMI >= 20250101",
        IgnoreTrailingBlanks = true,
        MaxPdfDifferences = 5000,
        ChunkSize = 50000,
        CommandTimeoutSeconds = 600,
    };

    /// <summary>Un resultado con diferencias en varios campos, campos excluidos y avisos.</summary>
    public static DataComparisonResult ConDiferencias() => new()
    {
        SystemName = "DEMO400",
        UserName = "USUARIO",
        Request = Peticion(),
        KeyFields = ["FDSERIE", "FDNUMFAC", "FDLINEA"],
        ComparedFields =
        [
            "FDCODART", "FDDESART", "FDCANTID", "FDPRECIO", "FDDESCTO", "FDIMPORT",
            "FDBODEGA", "FDESTADO"
        ],
        ExcludedFields =
        [
            new ExcludedField("FDFECACT", FieldExclusionReason.ChosenByUser),
            new ExcludedField("FDHORACT", FieldExclusionReason.ChosenByUser),
            new ExcludedField("FDUSRACT", FieldExclusionReason.ChosenByUser),
            new ExcludedField("FDNOTAS", FieldExclusionReason.OnlyInTarget),
            new ExcludedField("FDOBSERV", FieldExclusionReason.IncompatibleType,
                "CHAR(60) en el origen y CHAR(120) en el destino"),
        ],
        SourceRecords = 612480,
        TargetRecords = 611902,
        EqualCount = 592164,
        OnlyInSourceCount = 1204,
        OnlyInTargetCount = 626,
        DifferentCount = 19112,
        ByField =
        [
            new FieldDifferenceCount("FDPRECIO", 18430),
            new FieldDifferenceCount("FDIMPORT", 18430),
            new FieldDifferenceCount("FDDESCTO", 2871),
            new FieldDifferenceCount("FDESTADO", 904),
            new FieldDifferenceCount("FDBODEGA", 61),
        ],
        Stages =
        [
            new StageTiming("Validación", TimeSpan.FromSeconds(2.4)),
            new StageTiming("Conteo de registros", TimeSpan.FromSeconds(3.1)),
            new StageTiming("Totales", TimeSpan.FromSeconds(41.8)),
            new StageTiming("Solo en origen", TimeSpan.FromSeconds(12.6)),
            new StageTiming("Solo en destino", TimeSpan.FromSeconds(11.9)),
            new StageTiming("Diferencias campo por campo", TimeSpan.FromSeconds(96.3)),
        ],
        Warnings =
        [
            "El destino no tiene índice por FDSERIE, FDNUMFAC, FDLINEA: la etapa de diferencias " +
                "tardó más de lo normal.",
            "FDOBSERV no se comparó: CHAR(60) en el origen y CHAR(120) en el destino.",
        ],
        Sample = [.. Filas()],
    };

    /// <summary>Un resultado sin ninguna diferencia.</summary>
    public static DataComparisonResult SinDiferencias() => new()
    {
        SystemName = "DEMO400",
        UserName = "USUARIO",
        Request = new DataComparisonRequest
        {
            SourceLibrary = "DESARROLLO",
            TargetLibrary = "PRODUCCION",
            FileName = "PAISES",
            KeyFields = ["PACODIGO"],
        },
        KeyFields = ["PACODIGO"],
        ComparedFields = ["PANOMBRE", "PAMONEDA", "PAACTIVO"],
        SourceRecords = 249,
        TargetRecords = 249,
        EqualCount = 249,
        Stages =
        [
            new StageTiming("Validación", TimeSpan.FromSeconds(1.8)),
            new StageTiming("Conteo de registros", TimeSpan.FromSeconds(0.4)),
            new StageTiming("Totales", TimeSpan.FromSeconds(0.9)),
        ],
    };

    /// <summary>Un avance a mitad de la etapa más larga.</summary>
    public static DataComparisonProgress Progreso() => new(
        DataComparisonStage.Differences,
        Chunk: 4,
        ChunkCount: 13,
        Elapsed: TimeSpan.FromSeconds(161),
        Detail: "Leyendo DESARROLLO/FACTDET y PRODUCCION/FACTDET por rango de llave");

    /// <summary>
    /// Ejemplos de diferencias en todos sus tipos, con un valor en blanco y un campo binario.
    /// </summary>
    private static IEnumerable<DataDifferenceRow> Filas()
    {
        // A Different row carries one KeyPart per key field, in the same order as KeyFields, and
        // lists only the fields whose values differ. This row changes two fields, so a row can add
        // to several field totals. That is why ByField, with 18430 for FDPRECIO and another 18430
        // for FDIMPORT, adds up to more than the 19112 rows counted as different.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.Different,
            Key =
            [
                new KeyPart("FDSERIE", "A"),
                new KeyPart("FDNUMFAC", "1048812"),
                new KeyPart("FDLINEA", "1"),
            ],
            Fields =
            [
                new FieldValueDifference { Field = "FDPRECIO", SourceValue = "1250.00", TargetValue = "1187.50" },
                new FieldValueDifference { Field = "FDIMPORT", SourceValue = "15000.00", TargetValue = "14250.00" },
            ],
        };
        // Same invoice series and number as the previous row, told apart only by the FDLINEA key
        // part. This shows that a row is identified by the whole composite key, not by any single
        // part of it. This one differs in three fields, including FDDESCTO.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.Different,
            Key =
            [
                new KeyPart("FDSERIE", "A"),
                new KeyPart("FDNUMFAC", "1048812"),
                new KeyPart("FDLINEA", "2"),
            ],
            Fields =
            [
                new FieldValueDifference { Field = "FDPRECIO", SourceValue = "890.00", TargetValue = "845.50" },
                new FieldValueDifference { Field = "FDDESCTO", SourceValue = "0.00", TargetValue = "5.00" },
                new FieldValueDifference { Field = "FDIMPORT", SourceValue = "8900.00", TargetValue = "8030.00" },
            ],
        };
        // Combines a null SourceValue with an ordinary code change in one row. Code that renders
        // Fields must therefore handle a missing value on either side next to present ones within
        // the same row.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.Different,
            Key =
            [
                new KeyPart("FDSERIE", "B"),
                new KeyPart("FDNUMFAC", "1048903"),
                new KeyPart("FDLINEA", "1"),
            ],
            Fields =
            [
                // En blanco contra un valor.
                new FieldValueDifference { Field = "FDBODEGA", SourceValue = null, TargetValue = "CENTRAL" },
                new FieldValueDifference { Field = "FDESTADO", SourceValue = "P", TargetValue = "C" },
            ],
        };
        // Binary-field example: this Different row holds a single FieldValueDifference whose
        // source and target values are strings of hexadecimal digits rather than readable text.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.Different,
            Key =
            [
                new KeyPart("FDSERIE", "B"),
                new KeyPart("FDNUMFAC", "1049117"),
                new KeyPart("FDLINEA", "3"),
            ],
            Fields =
            [
                new FieldValueDifference
                {
                    // IsHexadecimal marks SourceValue and TargetValue as hexadecimal text. A
                    // consumer can then display or compare them as encoded bytes instead of as
                    // plain characters; the other rows leave the flag at its default.
                    Field = "FDFIRMA",
                    SourceValue = "4F52494F4E2D4442322D53545544494F",
                    TargetValue = "4F52494F4E2D4442322D53545544494F",
                    IsHexadecimal = true,
                },
            ],
        };
        // An OnlyInSource row sets only SourceValue on each field and leaves TargetValue unset,
        // because the key has no match on the target side. It lists three of the compared fields,
        // not all of them.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.OnlyInSource,
            Key =
            [
                new KeyPart("FDSERIE", "C"),
                new KeyPart("FDNUMFAC", "1050004"),
                new KeyPart("FDLINEA", "1"),
            ],
            Fields =
            [
                new FieldValueDifference { Field = "FDCODART", SourceValue = "ART-00912" },
                new FieldValueDifference { Field = "FDDESART", SourceValue = "Tornillo hexagonal 3/8" },
                new FieldValueDifference { Field = "FDCANTID", SourceValue = "120" },
            ],
        };
        // Mirror of the previous row: an OnlyInTarget row fills only TargetValue, because this key
        // combination is absent from the source.
        yield return new DataDifferenceRow
        {
            Kind = DataDifferenceKind.OnlyInTarget,
            Key =
            [
                new KeyPart("FDSERIE", "A"),
                new KeyPart("FDNUMFAC", "1047550"),
                new KeyPart("FDLINEA", "4"),
            ],
            Fields =
            [
                new FieldValueDifference { Field = "FDCODART", TargetValue = "ART-00433" },
                new FieldValueDifference { Field = "FDDESART", TargetValue = "Empaque de neopreno" },
                new FieldValueDifference { Field = "FDCANTID", TargetValue = "8" },
            ],
        };
    }
}
