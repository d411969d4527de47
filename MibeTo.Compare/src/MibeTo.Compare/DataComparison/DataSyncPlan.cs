using System;
using System.Collections.Generic;
using System.Linq;
using MibeTo.Core.Model;

namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Qué se inserta en el archivo destino para que no le falten registros del origen, y nada
/// más.
///
/// <para>Insertar no tiene la letra pequeña de la comparación: si algo se copia mal, no
/// se copia nada. En la comparación un campo que no cabe se puede dejar fuera y la cifra
/// avisa; al insertar ya no hay nada que avisar, porque un registro que entra con las
/// columnas equivocadas no se puede deshacer. Por eso un campo del origen que no encaja
/// en el destino —distinto tipo, o de otra familia— se <b>excluye</b> y se avisa, y un
/// campo obligatorio que no existe en el origen y no tiene valor por omisión es un
/// <b>freno</b>.</para>
///
/// <para>Y lo que la herramienta manda en el origen —un RRN, un campo GENERATED— no se
/// copia: sería mentir. Un RRN identifica la <i>posición</i> física del registro, que
/// la asigna el sistema y no se puede insertar. Y un GENERATED lo calcula el servidor:
/// si se manda un valor, el insert falla con SQL0798 en IBM i; si se omite, el servidor
/// rellena uno suyo, que no es el del registro original — y entonces el registro nuevo
/// no queda sincronizado por mucho que se inserte.</para>
/// </summary>
public sealed class DataSyncPlan
{
    DataSyncPlan()
    {
    }

    /// <summary>La comparación de la que se parte. Manda ella: las claves y el filtro son los
    ///   mismos, o si no se insertarían registros que la comparación no había contado.</summary>
    public required DataComparisonPlan Comparison { get; init; }

    /// <summary>Registros a insertar: los que faltan en el destino.</summary>
    public long RowCount { get; init; }

    /// <summary>Columnas que se meten en el INSERT, en orden físico del origen.</summary>
    public List<string> Columns { get; init; } = new List<string>();

    /// <summary>Contenido del aviso: de qué queda sin copiar cada cosa y por qué.</summary>
    public List<string> Warnings { get; init; } = new List<string>();

    /// <summary>Columnas del origen que se dejan fuera porque no existen en el destino o
    ///   no encajan con él. Su valor se pierde.</summary>
    public List<string> DroppedFromSource { get; init; } = new List<string>();

    /// <summary>Columnas que solo existen en el destino, a las que el INSERT deja su valor
    ///   por omisión: los registros nuevos entran sin lo que traía el origen para ellas.</summary>
    public List<string> DefaultedInTarget { get; init; } = new List<string>();

    /// <summary>Columnas que el servidor genera solo, y se omiten siempre.</summary>
    public List<string> GeneratedInTarget { get; init; } = new List<string>();

    /// <summary>Por qué esta sincronización no se puede lanzar: el aviso que va al cuadro de
    ///   texto. <c>null</c> si se puede.</summary>
    public SyncProblem? Problem { get; init; }

    /// <summary><see cref="Problem"/> ya redactado, para mostrarlo sin más.</summary>
    public string? ProblemMessage { get; init; }

    /// <summary>Hay algo que insertar y se puede hacer. Si es <c>false</c>, el cuadro explica
    ///   por qué antes de preguntar, para que no se apruebe para no recibir nada.</summary>
    public bool CanRun => Problem == null && Columns.Count > 0 && RowCount > 0;

    /// <summary>Si el destino tiene <b>journal</b>. Sin él el INSERT no deja marcha atrás, y
    ///   se avisa.</summary>
    public bool TargetJournaled { get; init; }

    // ------------------------------------------------------------------ construcción

    /// <summary>
    /// Decide qué se inserta y qué no.
    ///
    /// <para><paramref name="generatedInTarget"/> son las columnas del destino que el
    /// servidor genera solas — <c>GENERATED ALWAYS</c>. Quedan fuera del INSERT: mandarle
    /// un valor da SQL0798 en IBM i, y omitirlas haría que se inventara uno nuevo en cada
    /// registro.</para>
    ///
    /// <para><paramref name="requiredInTarget"/> son las que <b>no admiten nulos sin valor
    /// por omisión</b>: si una falta en el origen, el INSERT fallará, así que es un freno
    /// antes de empezar y no un error a mitad.</para>
    ///
    /// <para><paramref name="readOnlyConnection"/> es lo primero que se mira, antes que
    /// ninguna otra cosa: una conexión marcada como de solo lectura no escribe.</para>
    /// </summary>
    public static DataSyncPlan Build(
        DataComparisonPlan comparison,
        long rowCount,
        IReadOnlyCollection<string>? generatedInTarget = null,
        IReadOnlyCollection<string>? requiredInTarget = null,
        bool targetJournaled = false,
        bool readOnlyConnection = false)
    {
        ArgumentNullException.ThrowIfNull(comparison);

        // A null collection behaves like an empty one. Names are matched ignoring case, so "abc"
        // and "ABC" are the same column everywhere below.
        var generated = (generatedInTarget ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var required = (requiredInTarget ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        // ---- frenos: antes de mirar columnas, que ya sobran si esto no se puede. Un motivo a
        //      la vez: el que se haría decisivo el primero. ----

        if (readOnlyConnection)
        {
            // Every stop returns through Stopped, which leaves Columns and Warnings empty, so
            // CanRun is false and only one reason is ever reported. The order of the checks
            // decides which reason the user sees.
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.ReadOnlyConnection,
                "La conexión está marcada como de solo lectura, así que esta herramienta no va a escribir en el IBM i. "
                + "Quite esa marca en el perfil de conexión si de verdad quiere sincronizar.");
        }

        if (comparison.UseRrn)
        {
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.RrnKey,
                "La comparación se hizo por RRN, que es la posición física del registro: lo asigna el sistema y no "
                + "se puede insertar. Para sincronizar hay que comparar por una llave de verdad, que es lo que "
                + "identifica al registro.");
        }

        // Zero and negative counts both stop here. This comes before any column work, so a run
        // with nothing to insert never produces column warnings.
        if (rowCount <= 0)
        {
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.NothingToInsert,
                "Al destino no le falta ningún registro del origen: no hay nada que insertar.");
        }

        // Un campo de la llave que el servidor genera solo no se puede copiar: se inventaría
        // uno nuevo en cada registro y la sincronización no sería tal.
        var generatedKey = comparison.KeyFields.FirstOrDefault(generated.Contains);
        // The match is case-insensitive through the generated set. Only the first generated key
        // field in KeyFields order is named, even if several are generated.
        if (generatedKey != null)
        {
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.GeneratedKey,
                $"El campo de llave {generatedKey} es GENERATED ALWAYS en {comparison.Target.QualifiedName}: su valor lo "
                + "pone el servidor y no se puede insertar. Los registros entrarían con una llave distinta de la del "
                + "origen, así que no quedarían sincronizados y cada intento añadiría copias nuevas.");
        }

        // ---- columnas: lo que el origen y el destino comparten y se puede copiar ----

        var (columns, droppedFromSource, defaultedInTarget) = SharedColumns(comparison, generated, warnings);

        // This can happen when every source field is generated, missing from the target, or of
        // another type family.
        if (columns.Count == 0)
        {
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.NoCommonColumns,
                "Los dos archivos no comparten ninguna columna que se pueda copiar.");
        }

        // Un campo obligatorio sin valor por omisión que el origen no trae: el INSERT fallaría.
        var missing = RequiredWithoutValue(columns, required);
        // This check runs after SharedColumns because it needs the final copied list, not just the
        // source field names.
        if (missing != null)
        {
            return Stopped(comparison, rowCount, targetJournaled, SyncProblem.RequiredColumnMissing,
                $"La columna {missing} de {comparison.Target.QualifiedName} no admite nulos, no "
                + "tiene valor por omisión y no existe en el origen, así que no hay con qué rellenarla. "
                + "Habría que darle un valor por omisión en el destino antes de sincronizar.");
        }

        if (droppedFromSource.Count > 0)
        {
            warnings.Add("Estas columnas del origen no existen en el destino y su valor se pierde: "
                         + string.Join(", ", droppedFromSource) + ".");
        }

        if (defaultedInTarget.Count > 0)
        {
            warnings.Add("Estas columnas solo existen en el destino, así que los registros nuevos las recibirán "
                         + "con su valor por omisión: " + string.Join(", ", defaultedInTarget) + ".");
        }

        // The names are sorted ordinally so the warning text and GeneratedInTarget come out in a
        // stable order, whatever order the caller passed.
        if (generated.Count > 0)
        {
            warnings.Add("Estas columnas las genera el servidor y no se copian: "
                         + string.Join(", ", generated.OrderBy(c => c, StringComparer.Ordinal)) + ".");
        }

        if (!targetJournaled)
        {
            warnings.Add(comparison.Target.QualifiedName
                         + " no está journalizado, así que esta inserción NO SE PUEDE DESHACER: si falla a medias, "
                         + "los registros que ya entraron se quedan. Journalice el archivo con STRJRNPF si quiere "
                         + "poder volver atrás.");
        }

        // Blank or whitespace-only filters are treated as no filter, so they add no warning.
        if (!string.IsNullOrWhiteSpace(comparison.Request.WhereFilter))
        {
            warnings.Add($"La comparación se hizo con el filtro «{comparison.Request.WhereFilter}», y la "
                         + "sincronización respeta ese mismo filtro: solo se insertan los registros que "
                         + "entraron en la comparación, no todos los que le faltan al destino.");
        }

        // Warnings end up in this order: per-column type and truncation notes from SharedColumns
        // first, then dropped, defaulted, generated, journal and filter.
        return new DataSyncPlan
        {
            Comparison = comparison,
            RowCount = rowCount,
            Columns = columns,
            DroppedFromSource = droppedFromSource,
            DefaultedInTarget = defaultedInTarget,
            GeneratedInTarget = generated.OrderBy(c => c, StringComparer.Ordinal).ToList(),
            TargetJournaled = targetJournaled,
            Warnings = warnings,
        };
    }

    // ------------------------------------------------------------------ partes

    /// <summary>
    /// Las columnas del origen que se copian, en su orden físico, con las que no encajan en
    /// el destino separadas aparte: las que <b>no existen</b> en él y las que existen pero
    /// de otra <b>familia de tipo</b>. Las de otra familia no se meten: un INSERT con un
    /// valor que el destino no acepta falla, y no hay CAST seguro que ponerles.
    ///
    /// <para>La longitud no es un freno: un campo más corto del destino sí admite la
    /// inserción, y el valor se trunca al copiarlo. Queda avisado, porque truncar en
    /// silencio es justo lo que esta herramienta debe evitar.</para>
    /// </summary>
    static (List<string> Copied, List<string> Dropped, List<string> DefaultedInTarget) SharedColumns(
        DataComparisonPlan comparison, HashSet<string> generated, List<string> warnings)
    {
        var copied = new List<string>();
        var dropped = new List<string>();

        // Walking the source by Ordinal is what gives Columns the physical order of the source.
        foreach (var source in comparison.Source.Fields.OrderBy(f => f.Ordinal))
        {
            // Lo generado no se copia — se omite siempre, exista o no en el destino.
            if (generated.Contains(source.Name))
            {
                continue;
            }

            // A generated name never reaches this point. It is neither copied nor dropped, and the
            // filter on the target list keeps it out of DefaultedInTarget too.
            var target = comparison.Target.FindField(source.Name);
            if (target == null)
            {
                dropped.Add(source.Name);
                continue;
            }

            // Only the type family is compared here. A source field that exists in the target
            // under another family goes to Dropped. Because it never enters the copied set, its
            // target column also lands in DefaultedInTarget. For example, a field X that is
            // character in the source and numeric in the target appears in both lists.
            if (DataComparisonPlan.Categoria(source) != DataComparisonPlan.Categoria(target))
            {
                dropped.Add(source.Name);
                warnings.Add($"{source.Name} no se copia: es {source.TypeDescription} en el origen y "
                             + $"{target.TypeDescription} en el destino, y no hay conversión segura. "
                             + "En el destino quedará con su valor por omisión.");
                continue;
            }

            // Truncable: queda avisado, porque un dato que entra cortado no se puede arreglar
            // después.
            if (target.Length < source.Length && DataComparisonPlan.Categoria(source) == Compare.DataComparison.FieldCategory.Character)
            {
                // Only Character fields are checked for length. For example, a source length of 20
                // and a target length of 10 gives this warning, but the column is still copied.
                warnings.Add($"{source.Name} es {source.TypeDescription} en el origen y {target.TypeDescription} en "
                             + "el destino: los valores más largos se truncarán al copiarlos.");
            }

            copied.Add(source.Name);
        }

        // Las del destino que ningún campo del origen ha cubierto: columnas que solo existen
        // allí — auditoría, marca de tiempo, contador —, que el INSERT deja a su valor por
        // omisión.
        var copiedSet = copied.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Target columns are listed in their own physical order. This includes target columns
        // whose source counterpart was dropped for a type mismatch.
        var defaulted = comparison.Target.Fields.OrderBy(f => f.Ordinal)
            .Where(f => !copiedSet.Contains(f.Name) && !generated.Contains(f.Name))
            .Select(f => f.Name)
            .ToList();

        return (copied, dropped, defaulted);
    }

    /// <summary>
    /// La primera columna del destino que <b>no admite nulos, no tiene valor por omisión y
    /// no existe en el origen</b>: el INSERT fallaría con SQL0407 en el primer registro. Es
    /// un freno y no un aviso — no hay forma de entrar dato válido en una columna que no se
    /// le da.
    /// </summary>
    static string? RequiredWithoutValue(List<string> columns, HashSet<string> required)
    {
        var copied = columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The candidates are sorted ordinally, so the column reported is the alphabetically first,
        // not the first in physical order. For example, with required {"B", "A"} both uncopied,
        // "A" is reported. A required column that exists in the source but was dropped for a type
        // mismatch also counts as uncopied here.
        return required.OrderBy(c => c, StringComparer.Ordinal).FirstOrDefault(c => !copied.Contains(c));
    }

    /// <summary>
    /// Used for every stop. RowCount is kept as given, so the dialog can still show how many rows
    /// were involved.
    /// </summary>
    static DataSyncPlan Stopped(DataComparisonPlan comparison, long rowCount, bool targetJournaled, SyncProblem problem, string message)
    {
        return new DataSyncPlan
        {
            Comparison = comparison,
            RowCount = rowCount,
            TargetJournaled = targetJournaled,
            Problem = problem,
            ProblemMessage = message,
        };
    }

    // ------------------------------------------------------------------ reporting

    public string SourceName => Comparison.Source.QualifiedName;

    public string TargetName => Comparison.Target.QualifiedName;

    /// <summary>Resumen en una frase, para el panel de avisos.</summary>
    public string Summary => CanRun
        ? $"Se insertarán {RowCount:N0} registro(s) en {TargetName}, copiando {Columns.Count} columna(s) de {SourceName}."
        : ProblemMessage ?? "No hay nada que sincronizar.";
}
