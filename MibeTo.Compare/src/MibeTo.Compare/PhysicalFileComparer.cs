/*
 * Compares two physical file metadata descriptions and returns one result object with three lists:
 * differences in file attributes, differences in the key definition, and fields matched by name.
 * Compare copies the identifying values and the ordered key field texts, then calls the three
 * private comparers. Each comparer passes property pairs through Anotar. Anotar trims both sides,
 * treats null as empty, and adds a FileDifference only when the two texts differ ordinally. Fields
 * found on both sides get an attribute-by-attribute comparison. Unmatched fields are recorded as
 * only-in-source or only-in-target with no attribute list.
 */
using System.Globalization;
using MibeTo.Core.Model;

namespace MibeTo.Compare;

// ============================================================
// COMPARADOR DE ARCHIVOS FÍSICOS (PF-DTA)
//
// Compara dos PhysicalFileMetadata: atributos del archivo,
// definición de la llave, y los campos por nombre. Los campos
// pueden faltar o sobrar en uno de los dos lados.
//
// Función pura: entran dos metadatos, sale el resultado.
// ============================================================

public sealed class PhysicalFileComparer
{
    /// <param name="systemName">Sistema consultado.</param>
    /// <param name="userName">Usuario del sistema consultado.</param>
    public PhysicalFileComparisonResult Compare(
        PhysicalFileMetadata source, PhysicalFileMetadata target,
        string systemName = "", string userName = "")
    {
        // Both metadata objects must be non-null; a null throws before any property is read.
        // systemName and userName default to empty strings and are copied unchanged.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Key fields are sorted by Position before being turned into text, so both lists show
        // positional order whatever order the metadata collection holds. ComparedAt is not set
        // here, so it keeps its initializer value from when this object is built.
        var result = new PhysicalFileComparisonResult
        {
            SystemName = systemName,
            UserName = userName,

            SourceLibrary = source.Library,
            TargetLibrary = target.Library,
            SourceFile = source.Name,
            TargetFile = target.Name,

            SourceLevelId = source.FormatLevelId,
            TargetLevelId = target.FormatLevelId,

            SourceKeyFields = source.AccessPath.KeyFields
                .OrderBy(k => k.Position).Select(k => k.ToString()).ToList(),
            TargetKeyFields = target.AccessPath.KeyFields
                .OrderBy(k => k.Position).Select(k => k.ToString()).ToList(),

            FileDifferences = CompararArchivo(source, target),
            KeyDifferences = CompararLlave(source, target),
            Fields = CompararCampos(source, target)
        };

        return result;
    }

    // --------------------------------------------------------
    // Atributos del archivo
    // --------------------------------------------------------

    private static List<FileDifference> CompararArchivo(
        PhysicalFileMetadata origen, PhysicalFileMetadata destino)
    {
        // The order of the Anotar calls below sets the order of entries in the returned list. The
        // severity passed with each call is the only thing that ranks the difference.
        var lista = new List<FileDifference>();

        // Estructurales: un archivo que difiere en estos no se puede
        // dar por actualizado.
        Anotar(lista, "Nombre del formato de registro",
            origen.RecordFormat, destino.RecordFormat,
            DifferenceSeverity.Critical);

        // Nivel de formato: solo se compara si los dos lados lo tienen.
        if (origen.FormatLevelId is not null && destino.FormatLevelId is not null)
        {
            // If only one side has a level identifier, no difference is recorded here. The result
            // still carries both raw values, and its LevelIdText reports "No disponible".
            Anotar(lista, "Identificador de nivel de formato",
                origen.FormatLevelId, destino.FormatLevelId,
                DifferenceSeverity.Critical);
        }

        // Numbers are formatted with the invariant culture, so the ordinal text comparison in
        // Anotar compares the digits alone. Under the nullable overload, a missing value becomes
        // null, which compares equal to another missing value.
        Anotar(lista, "Longitud de registro",
            Texto(origen.RecordLength), Texto(destino.RecordLength),
            DifferenceSeverity.Critical);
        Anotar(lista, "Número de campos",
            Texto(origen.FieldCount), Texto(destino.FieldCount),
            DifferenceSeverity.Critical);

        // Secundarias: no cambian la definición del archivo.
        Anotar(lista, "CCSID del archivo",
            Texto(origen.Ccsid), Texto(destino.Ccsid),
            DifferenceSeverity.Warning);
        Anotar(lista, "Origen de la definición",
            origen.OriginText, destino.OriginText,
            DifferenceSeverity.Warning);
        // Bandera turns true into *YES and false into *NO and leaves null as null. So null against
        // false is recorded as a difference, and its missing side is displayed as an em dash.
        Anotar(lista, "REUSEDLT",
            Bandera(origen.ReuseDeleted), Bandera(destino.ReuseDeleted),
            DifferenceSeverity.Warning);
        Anotar(lista, "MAXMBRS",
            origen.MaxMembers, destino.MaxMembers,
            DifferenceSeverity.Warning);
        Anotar(lista, "SIZE",
            origen.Size, destino.Size,
            DifferenceSeverity.Warning);
        Anotar(lista, "Texto del objeto",
            origen.Text, destino.Text,
            DifferenceSeverity.Info);

        return lista;
    }

    // --------------------------------------------------------
    // Definición de la llave
    // --------------------------------------------------------

    private static List<FileDifference> CompararLlave(
        PhysicalFileMetadata origen, PhysicalFileMetadata destino)
    {
        var lista = new List<FileDifference>();
        var a = origen.AccessPath;
        var b = destino.AccessPath;

        // Tener o no llave ya es una diferencia crítica por sí sola.
        if (a.HasKey != b.HasKey)
        {
            // A key on one side only ends the comparison at once. The list then holds exactly this
            // one entry, and no key attributes are compared.
            lista.Add(new FileDifference(
                "Archivo con llave",
                a.HasKey ? "Con llave" : "Sin llave",
                b.HasKey ? "Con llave" : "Sin llave",
                DifferenceSeverity.Critical));
            return lista;
        }

        // When neither side has a key, there is nothing to compare and the list stays empty.
        if (!a.HasKey)
            return lista;

        // KeyText is compared after trimming. Surrounding spaces produce no entry, but any
        // difference in letter case does, because the comparison is ordinal.
        Anotar(lista, "Campos de la llave", a.KeyText, b.KeyText,
            DifferenceSeverity.Critical);
        Anotar(lista, "Llave única",
            a.IsUnique ? "UNIQUE" : "No única",
            b.IsUnique ? "UNIQUE" : "No única",
            DifferenceSeverity.Critical);
        Anotar(lista, "Orden de duplicados",
            a.DuplicateOrder, b.DuplicateOrder,
            DifferenceSeverity.Warning);
        Anotar(lista, "Secuencia alternativa (ALTSEQ)",
            a.AlternateSequence, b.AlternateSequence,
            DifferenceSeverity.Warning);

        return lista;
    }

    // --------------------------------------------------------
    // Campos, emparejados por nombre
    // --------------------------------------------------------

    private static List<FieldComparison> CompararCampos(
        PhysicalFileMetadata origen, PhysicalFileMetadata destino)
    {
        var lista = new List<FieldComparison>();

        // Source order drives the output. Matched fields and source-only fields appear in source
        // order, and target-only fields are appended afterwards by the second loop.
        foreach (var campo in origen.Fields)
        {
            var espejo = destino.FindField(campo.Name);

            if (espejo is null)
            {
                lista.Add(new FieldComparison
                {
                    Name = campo.Name,
                    Status = FieldComparisonStatus.OnlyInSource,
                    SourceDefinition = campo.TypeDescription,
                    SourceOrdinal = campo.Ordinal
                });
                continue;
            }

            lista.Add(CompararCampo(campo, espejo));
        }

        // Names already found in the source are skipped, so a matched field never appears twice in
        // the list.
        foreach (var campo in destino.Fields)
        {
            if (origen.FindField(campo.Name) is not null)
                continue;

            lista.Add(new FieldComparison
            {
                Name = campo.Name,
                Status = FieldComparisonStatus.OnlyInTarget,
                TargetDefinition = campo.TypeDescription,
                TargetOrdinal = campo.Ordinal
            });
        }

        return lista;
    }

    /// <summary>
    /// A field is Equal only when none of the twelve attribute comparisons below adds an entry.
    /// Even an Info difference, such as a changed ALIAS, makes it Different.
    /// </summary>
    private static FieldComparison CompararCampo(
        PhysicalFieldMetadata origen, PhysicalFieldMetadata destino)
    {
        var diferencias = new List<FileDifference>();

        // The descriptive text from Tipo is compared rather than the raw code. Unknown codes pass
        // through unchanged, so two unknown codes are still compared by their raw values.
        Anotar(diferencias, "Tipo de dato",
            Tipo(origen), Tipo(destino), DifferenceSeverity.Critical);
        Anotar(diferencias, "Longitud",
            Texto(origen.Length), Texto(destino.Length), DifferenceSeverity.Critical);
        Anotar(diferencias, "Decimales",
            Texto(origen.Decimals), Texto(destino.Decimals), DifferenceSeverity.Critical);
        // A field inserted earlier in one file shifts the ordinals, so each matched field after it
        // gets a Warning here and becomes Different.
        Anotar(diferencias, "Posición ordinal",
            Texto(origen.Ordinal), Texto(destino.Ordinal), DifferenceSeverity.Warning);
        Anotar(diferencias, "Posición en el buffer",
            Texto(origen.BufferPosition), Texto(destino.BufferPosition),
            DifferenceSeverity.Warning);
        Anotar(diferencias, "CCSID",
            Texto(origen.Ccsid), Texto(destino.Ccsid), DifferenceSeverity.Warning);
        // IsNullable is rendered as Sí or No, so this pair always has a value on both sides and
        // never shows an em dash.
        Anotar(diferencias, "Admite nulos",
            origen.IsNullable ? "Sí" : "No", destino.IsNullable ? "Sí" : "No",
            DifferenceSeverity.Warning);
        Anotar(diferencias, "Valor por defecto",
            origen.DefaultValue, destino.DefaultValue, DifferenceSeverity.Warning);
        Anotar(diferencias, "Uso (I/O/B)",
            origen.Usage, destino.Usage, DifferenceSeverity.Warning);

        // Alias y textos de la definición externa no afectan a los datos.
        Anotar(diferencias, "ALIAS",
            origen.Alias, destino.Alias, DifferenceSeverity.Info);
        Anotar(diferencias, "Texto (TEXT)",
            origen.Text, destino.Text, DifferenceSeverity.Info);
        Anotar(diferencias, "Encabezado (COLHDG)",
            origen.ColumnHeading, destino.ColumnHeading, DifferenceSeverity.Info);

        return new FieldComparison
        {
            Name = origen.Name,
            Status = diferencias.Count == 0
                ? FieldComparisonStatus.Equal
                : FieldComparisonStatus.Different,
            SourceDefinition = origen.TypeDescription,
            TargetDefinition = destino.TypeDescription,
            SourceOrdinal = origen.Ordinal,
            TargetOrdinal = destino.Ordinal,
            Differences = diferencias
        };
    }

    // ============================================================
    // AUXILIARES
    // ============================================================

    private static void Anotar(
        List<FileDifference> lista, string propiedad,
        string? origen, string? destino, DifferenceSeverity gravedad)
    {
        // Trimmed copies are only used for the test; the untrimmed originals are stored for
        // display. For example, " ABC" against "ABC" adds nothing, null against "" adds nothing,
        // and "abc" against "ABC" adds an entry.
        var o = Normalizar(origen);
        var d = Normalizar(destino);
        if (string.Equals(o, d, StringComparison.Ordinal))
            return;

        lista.Add(new FileDifference(propiedad, origen, destino, gravedad));
    }

    // Quita espacios alrededor; un valor ausente cuenta como vacío.
    private static string Normalizar(string? valor)
        => valor?.Trim() ?? string.Empty;

    /// <summary>
    /// Used for non-nullable integers, which always produce text, so a 0 on one side and a missing
    /// value on the other still differ.
    /// </summary>
    private static string Texto(int valor)
        => valor.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null number stays null here, so Anotar's normalization treats it as empty.
    /// </summary>
    private static string? Texto(int? valor)
        => valor?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null instead of becoming *NO, so an absent flag is shown as an em dash.
    /// </summary>
    private static string? Bandera(bool? valor)
        => valor switch { true => "*YES", false => "*NO", null => null };

    /// <summary>
    /// Lo que ve el usuario: el código DDS y qué significa.
    /// </summary>
    private static string Tipo(PhysicalFieldMetadata campo) => campo.DataType switch
    {
        "A" => "A (alfanumérico)",
        "P" => "P (empacado)",
        "S" => "S (zoneado)",
        "B" => "B (binario)",
        "F" => "F (coma flotante)",
        "L" => "L (fecha)",
        "T" => "T (hora)",
        "Z" => "Z (marca de tiempo)",
        "G" => "G (gráfico)",
        "O" => "O (DBCLOB)",
        "J" => "J (gráfico variable)",
        "E" => "E (alfanumérico variable)",
        _ => campo.DataType
    };
}
