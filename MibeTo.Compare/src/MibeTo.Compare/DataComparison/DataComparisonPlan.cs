using MibeTo.Core.Model;

namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Plan de una comparación de datos, resuelto contra los metadatos de los dos archivos.
///
/// Aquí vive toda la decisión que tiene que ser correcta luego delante de un auditor, y debe
/// quedar separada de la parte que ejecuta consultas en el sistema: decidir el emparejamiento,
/// los campos y las exclusiones son reglas sobre la lógica de los archivos, y deben poder
/// probarse sin un IBM i y sin una base real.
///
/// Un plan que no puede llevarse a cabo no se ejecuta con un valor por defecto: se reporta el
/// motivo y se devuelve al asistente, para que el usuario pueda corregirlo.
/// </summary>
public sealed class DataComparisonPlan
{
    /// <summary>
    /// Only Build creates a plan, so every plan has been through key validation, and every plan
    /// with no Problem has at least one compared field.
    /// </summary>
    private DataComparisonPlan()
    {
    }

    public required DataComparisonRequest Request { get; init; }

    /// <summary>Archivo origen, con su formato, su clave y sus campos.</summary>
    public required PhysicalFileMetadata Source { get; init; }

    /// <summary>Archivo destino, con su formato, su clave y sus campos.</summary>
    public required PhysicalFileMetadata Target { get; init; }

    /// <summary>
    /// Campos por los que se emparejan los registros de los dos lados. Vacía cuando la comparación
    /// se hace por RRN.
    /// </summary>
    public List<string> KeyFields { get; init; } = new();

    /// <summary>Campos que se comparan de verdad. Se excluyen siempre la llave y lo excluido.</summary>
    public List<ComparedField> ComparedFields { get; init; } = new();

    /// <summary>
    /// Campos que no se compararon y por qué. Se conserva el motivo para que el informe pueda
    /// explicarlo en vez de dejar un hueco sin justificar.
    /// </summary>
    public List<ExcludedField> Excluded { get; init; } = new();

    /// <summary>
    /// Motivo por el que el plan no se puede ejecutar. Vacío cuando el plan está listo. Es un tipo
    /// de problema y no una cadena: <c>NothingToCompare</c>, por ejemplo, no tiene qué comparar y eso es
    /// un caso, no un aviso.
    /// </summary>
    public PlanProblem? Problem { get; init; }

    /// <summary>
    /// Cómo se emparejan los registros de los dos lados, como texto listo para mostrar. Reutilizable
    /// por todas las herramientas que comparan por llave: no depende de ningún informe en concreto.
    /// </summary>
    public string KeyText => UseRrn ? "RRN (número relativo de registro)" : (KeyFields.Count > 0 ? string.Join(", ", KeyFields) : "—");

    /// <summary>Mensaje legible del motivo. Sin valor cuando el plan está listo.</summary>
    public string? ProblemMessage { get; init; }

    /// <summary>Avisos que el usuario debe ver antes de lanzar la comparación.</summary>
    public List<string> Warnings { get; init; } = new();

    public bool CanRun => Problem is null;

    /// <summary>Compara por RRN: no hay llave y no se emparejan por campos.</summary>
    public bool UseRrn => Request.KeyMode == KeyMode.RelativeRecordNumber;

    public static DataComparisonPlan Build(
        DataComparisonRequest request, PhysicalFileMetadata source, PhysicalFileMetadata target)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        var avisos = new List<string>();
        var fuera = new List<ExcludedField>();

        var llave = ResolverLlave(request, source, avisos);

        // The key is checked before any field is resolved. A plan that fails here has empty
        // ComparedFields and Excluded, but it keeps the warnings gathered so far, such as the
        // non-unique access path warning.
        if (ValidarLlave(request, source, target, llave) is { } problemaLlave)
            return new DataComparisonPlan
            {
                Request = request, Source = source, Target = target,
                KeyFields = llave, Problem = problemaLlave.Problem, ProblemMessage = problemaLlave.Message,
                Warnings = avisos
            };

        var campos = ResolverCampos(request, source, target, llave, fuera, avisos);

        // Finding nothing to compare is a plan problem, not an empty run. The exclusions are kept
        // so the user can see what removed every field.
        if (campos.Count == 0)
            return new DataComparisonPlan
            {
                Request = request, Source = source, Target = target,
                KeyFields = llave, Excluded = fuera, Warnings = avisos,
                Problem = PlanProblem.NothingToCompare,
                ProblemMessage = "Después de quitar la llave y los campos excluidos no queda ningún " +
                                 "campo que comparar. Revise la lista de exclusiones."
            };

        return new DataComparisonPlan
        {
            Request = request, Source = source, Target = target,
            KeyFields = llave, ComparedFields = campos, Excluded = fuera, Warnings = avisos
        };
    }

    // ---------------------------------------------------------------------
    // Llave
    // ---------------------------------------------------------------------

    private static List<string> ResolverLlave(
        DataComparisonRequest request, PhysicalFileMetadata source, List<string> avisos)
    {
        // RRN returns an empty key on purpose. ValidarLlave skips the empty-key check for this
        // mode.
        if (request.KeyMode == KeyMode.RelativeRecordNumber)
        {
            avisos.Add("Se compara por RRN. Solo tiene sentido si los dos archivos se cargaron en el " +
                       "mismo orden y nadie ha borrado registros ni ejecutado RGZPFM: de lo contrario el " +
                       "emparejamiento es arbitrario y las diferencias que salgan no son reales.");
            return new List<string>();
        }
        // Names are trimmed and upper-cased, and blank entries are dropped. A list of only blanks
        // becomes empty and ends as NoKey. Duplicates are kept.
        if (request.KeyMode == KeyMode.ChosenFields)
            return request.KeyFields.Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToList();

        var clave = source.AccessPath;
        // The warning is only given when a key exists. With no key fields the plan fails later
        // with NoKey instead.
        if (!clave.IsUnique && clave.HasKey)
        {
            avisos.Add(
                $"La vía de acceso de {source.QualifiedName} no es única. Si hay llaves repetidas, el " +
                "emparejamiento entre los dos archivos es arbitrario. Conviene elegir a mano los campos " +
                "que identifican el registro.");
        }

        // Sorted by Position, so the key keeps the order of the access path and not the order of
        // the field list.
        return clave.KeyFields.OrderBy(k => k.Position).Select(k => k.Name).ToList();
    }

    private static (PlanProblem Problem, string Message)? ValidarLlave(
        DataComparisonRequest request, PhysicalFileMetadata source, PhysicalFileMetadata target,
        List<string> llave)
    {
        if (request.KeyMode == KeyMode.RelativeRecordNumber)
            return null;

        if (llave.Count == 0)
        {
            return (PlanProblem.NoKey,
                $"{source.QualifiedName} no tiene llave, así que no hay forma de saber qué registro de un " +
                "archivo corresponde a cuál del otro. Elija los campos que identifican el registro, o " +
                "compare por RRN si los dos archivos se cargaron en el mismo orden.");
        }

        // Each key field is checked in both files and the first failure ends validation. If a
        // field is missing from both files, the source is the one named.
        foreach (var nombre in llave)
        {
            var enOrigen = source.FindField(nombre);
            var enDestino = target.FindField(nombre);

            if (enOrigen is null || enDestino is null)
            {
                var falta = enOrigen is null ? source.QualifiedName : target.QualifiedName;
                return (PlanProblem.KeyFieldMissing,
                    $"El campo de llave {nombre} no existe en {falta}. Sin él no se pueden " +
                    "emparejar los registros.");
            }

            // A key field must match exactly in type, length and decimals. Compared fields only
            // need the same family. Matching records by a converted key would pair the wrong rows.
            if (!MismoTipo(enOrigen, enDestino))
            {
                return (PlanProblem.KeyFieldIncompatible,
                    $"El campo de llave {nombre} es {enOrigen.TypeDescription} en {source.QualifiedName} y " +
                    $"{enDestino.TypeDescription} en {target.QualifiedName}. Una llave que cambia de tipo " +
                    "entre los dos archivos no empareja de forma fiable: la comparación saldría llena de " +
                    "diferencias falsas.");
            }
        }

        return null;
    }

    // ---------------------------------------------------------------------
    // Campos
    // ---------------------------------------------------------------------

    private static List<ComparedField> ResolverCampos(
        DataComparisonRequest request, PhysicalFileMetadata source, PhysicalFileMetadata target,
        List<string> llave, List<ExcludedField> fuera, List<string> avisos)
    {
        var excluidos = request.ExcludedFields
            .Select(c => c.Trim().ToUpperInvariant()).Where(c => c.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var claves = llave.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var comparados = new List<ComparedField>();

        foreach (var enOrigen in source.Fields.OrderBy(f => f.Ordinal))
        {
            // The key test goes first. A field that is both a key field and in the exclusion list
            // is recorded once, as IsKeyField.
            if (claves.Contains(enOrigen.Name))
            {
                fuera.Add(new ExcludedField(enOrigen.Name, FieldExclusionReason.IsKeyField));
                continue;
            }
            if (excluidos.Contains(enOrigen.Name))
            {
                fuera.Add(new ExcludedField(enOrigen.Name, FieldExclusionReason.ChosenByUser));
                continue;
            }

            var enDestino = target.FindField(enOrigen.Name);
            if (enDestino is null)
            {
                fuera.Add(new ExcludedField(enOrigen.Name, FieldExclusionReason.OnlyInSource));
                continue;
            }

            // Both categories are equal once past the check, so Category is taken from the source.
            var categoriaOrigen = Categoria(enOrigen);
            var categoriaDestino = Categoria(enDestino);

            if (categoriaOrigen != categoriaDestino)
            {
                fuera.Add(new ExcludedField(enOrigen.Name, FieldExclusionReason.IncompatibleType,
                    $"{enOrigen.TypeDescription} en el origen y {enDestino.TypeDescription} en el destino"));
                avisos.Add(
                    $"{enOrigen.Name} no se comparó: es {enOrigen.TypeDescription} en el origen y " +
                    $"{enDestino.TypeDescription} en el destino, y no hay conversión segura entre " +
                    $"los dos.");
                continue;
            }

            // Same family but different type, length or decimals is still compared, with
            // conversion. For example, P 7,2 against S 7,2 is Numeric on both sides, so
            // NeedsConversion is true and a warning is added.
            var distintos = !MismoTipo(enOrigen, enDestino);
            if (distintos)
            {
                avisos.Add(
                    $"{enOrigen.Name} es {enOrigen.TypeDescription} en el origen y " +
                    $"{enDestino.TypeDescription} en el destino: se compara convirtiendo los dos " +
                    "lados a un tipo común.");
            }

            comparados.Add(new ComparedField
            {
                Name = enOrigen.Name,
                Source = enOrigen,
                Target = enDestino,
                Category = categoriaOrigen,
                NeedsConversion = distintos
            });
        }

        // Campos que están en el destino y no en el origen: no forman parte de esta comparación,
        // pero se deja constancia para que el informe pueda decirlo.
        foreach (var enDestino in target.Fields.OrderBy(f => f.Ordinal))
        {
            // This pass only records fields missing from the source, because fields present on
            // both sides were already handled in the first loop.
            if (source.FindField(enDestino.Name) is not null) continue;
            if (claves.Contains(enDestino.Name)) continue;
            fuera.Add(new ExcludedField(enDestino.Name, FieldExclusionReason.OnlyInTarget));
        }

        return comparados;
    }

    /// <summary>
    /// The type letter is compared ignoring case, while length and decimals must be equal. P 7,2
    /// and P 9,2 therefore differ.
    /// </summary>
    private static bool MismoTipo(PhysicalFieldMetadata a, PhysicalFieldMetadata b) =>
        string.Equals(a.DataType, b.DataType, StringComparison.OrdinalIgnoreCase)
        && a.Length == b.Length
        && a.Decimals == b.Decimals;

    /// <summary>
    /// Familia a la que pertenece un campo, para decidir si dos campos de tipo distinto son
    /// comparables. Se decide por familia y no por tipo concreto: un carácter y un zoned se pueden
    /// convertir de forma segura, un carácter y una fecha no.
    /// </summary>
    public static FieldCategory Categoria(PhysicalFieldMetadata campo)
    {
        ArgumentNullException.ThrowIfNull(campo);

        // The CCSID is checked before the type letter, so a character field tagged 65535 falls
        // into Binary. It then counts as incompatible with an ordinary character field.
        if (campo.Ccsid == 65535) return FieldCategory.Binary;

        // Any letter not listed maps to Other. Two Other fields share a family and so are
        // compared.
        return campo.DataType.ToUpperInvariant() switch
        {
            "A" or "E" or "G" or "J" => FieldCategory.Character,
            "B" or "F" or "P" or "S" => FieldCategory.Numeric,
            "L" or "T" or "Z"        => FieldCategory.DateTime,
            "1" or "2" or "5"        => FieldCategory.Binary,
            _                        => FieldCategory.Other
        };
    }
}
