using MibeTo.Core.Model;
using System.Globalization;

namespace MibeTo.Compare.DataComparison;

/// <summary>Campo que sí participa en la comparación.</summary>
public sealed class ComparedField
{
    public required string Name { get; init; }
    public required PhysicalFieldMetadata Source { get; init; }
    public required PhysicalFieldMetadata Target { get; init; }
    public required FieldCategory Category { get; init; }

    /// <summary>
    /// true cuando los tipos no son idénticos pero son compatibles: textos de
    /// distinto tamaño, o entero y decimal.
    /// </summary>
    public bool NeedsConversion { get; init; }

    /// <summary>true cuando el campo es binario y se muestra en hexadecimal.</summary>
    public bool IsHexadecimal => Category == FieldCategory.Binary;

    /// <summary>true cuando el campo es alfabético.</summary>
    public bool IsCharacter => Category == FieldCategory.Character;

    /// <summary>
    /// Ancho al que se llevan los dos campos antes de comparar: el del más
    /// ancho, para no recortar datos de ninguno de los dos lados.
    /// </summary>
    public int CommonLength => Math.Max(Source.Length, Target.Length);

    /// <summary>
    /// Decimales al que se llevan ambos campos antes de comparar: el del más
    /// preciso de los dos, para no redondear ninguno de sus valores.
    /// </summary>
    public int CommonDecimals => Math.Max(Source.Decimals, Target.Decimals);
}

/// <summary>Una parte de la llave de un registro (campo + valor).</summary>
public sealed record KeyPart(string Field, string Value)
{
    public override string ToString() => Field + "=" + Value;
}

/// <summary>Diferencia de un campo dentro de un registro que existe en ambos archivos.</summary>
public sealed class FieldValueDifference
{
    public required string Field { get; init; }
    public string? SourceValue { get; init; }
    public string? TargetValue { get; init; }
    public bool IsHexadecimal { get; init; }

    public string SourceText => Mostrar(SourceValue);
    public string TargetText => Mostrar(TargetValue);

    /// <summary>
    /// A null value is shown as "(nulo)", so it reads differently from an empty value.
    /// </summary>
    private static string Mostrar(string? valor) => valor ?? "(nulo)";
}

/// <summary>
/// Un registro con diferencias. Lleva toda su información para poder recorrerla
/// campo por campo después.
/// </summary>
public sealed class DataDifferenceRow
{
    public required DataDifferenceKind Kind { get; init; }
    public List<KeyPart> Key { get; init; } = [];
    public List<FieldValueDifference> Fields { get; init; } = [];

    /// <summary>
    /// Each part renders through KeyPart.ToString, e.g. "A=1 · B=2".
    /// </summary>
    public string KeyText => string.Join(" · ", Key);

    /// <summary>
    /// Different and any other kind fall through to the default text.
    /// </summary>
    public string KindText => Kind switch
    {
        DataDifferenceKind.OnlyInSource => "Solo en origen",
        DataDifferenceKind.OnlyInTarget => "Solo en destino",
        _ => "Diferente",
    };

    /// <summary>
    /// These are resource brush keys. Any kind other than the two "only in" kinds uses the amber
    /// brush.
    /// </summary>
    public string KindBrushKey => Kind switch
    {
        DataDifferenceKind.OnlyInSource => "OrionAzul",
        DataDifferenceKind.OnlyInTarget => "OrionRojo",
        _ => "OrionAmbar",
    };

    /// <summary>Resumen de los campos en que difiere, para la vista en lista.</summary>
    public string FieldSummary => Fields.Count == 0
        ? "—"
        : string.Join(", ", Fields.Select(f => f.Field));

    /// <summary>
    /// Aplana el registro en una fila por campo diferente. Si el registro no
    /// tiene campos, produce una sola fila sin campo.
    /// </summary>
    public IEnumerable<DataDifferenceCell> Flatten()
    {
        // A record that exists in only one file has no field differences, so it still yields one
        // cell with a null field and stays visible in the grid.
        if (Fields.Count == 0)
        {
            yield return new DataDifferenceCell(this, null);
            yield break;
        }

        foreach (var field in Fields)
            yield return new DataDifferenceCell(this, field);
    }
}

/// <summary>Una fila aplanada de la grilla de diferencias: un campo de un registro.</summary>
public sealed record DataDifferenceCell(DataDifferenceRow Row, FieldValueDifference? Field)
{
    public string KeyText => Row.KeyText;
    public DataDifferenceKind Kind => Row.Kind;
    public string KindText => Row.KindText;
    public string KindBrushKey => Row.KindBrushKey;

    /// <summary>
    /// A cell without a field shows "—" in every field column.
    /// </summary>
    public string FieldName => Field?.Field ?? "—";
    public string SourceText => Field?.SourceText ?? "—";
    public string TargetText => Field?.TargetText ?? "—";
    public bool IsHexadecimal => Field?.IsHexadecimal ?? false;

    /// <summary>true cuando el registro existe en ambos archivos y este campo difiere.</summary>
    public bool IsChanged => Row.Kind == DataDifferenceKind.Different && Field is not null;
}

public sealed record FieldDifferenceCount(string Field, long Count)
{
    /// <summary>
    /// Uses the current culture's grouping, e.g. 12345 → "12,345" under en-US.
    /// </summary>
    public string CountText => Count.ToString("N0", CultureInfo.CurrentCulture);
}

public sealed record ExcludedField(string Field, FieldExclusionReason Reason, string? Detail = null)
{
    /// <summary>
    /// Reasons without a text of their own fall back to the enum name.
    /// </summary>
    public string ReasonText => Reason switch
    {
        FieldExclusionReason.ChosenByUser => "Excluido por el usuario",
        FieldExclusionReason.OnlyInSource => "Solo existe en el origen",
        FieldExclusionReason.OnlyInTarget => "Solo existe en el destino",
        FieldExclusionReason.IncompatibleType => "Tipo o longitud incompatible",
        FieldExclusionReason.IsKeyField => "Es parte de la llave",
        _ => Reason.ToString(),
    };

    /// <summary>Motivo más detalle cuando hay uno (ej. "DATE → TIMESTAMP").</summary>
    public string FullText => Detail is null ? ReasonText : $"{ReasonText}: {Detail}";
}

public sealed record StageTiming(string Name, TimeSpan Elapsed)
{
    /// <summary>
    /// From one minute up, whole minutes plus seconds are shown, e.g. 125.4 s → "2 m 5 s". Below
    /// that, seconds with one decimal in the current culture, e.g. "42.3 s".
    /// </summary>
    public string ElapsedText => Elapsed.TotalMinutes >= 1
        ? $"{(int)Elapsed.TotalMinutes} m {Elapsed.Seconds} s"
        : $"{Elapsed.TotalSeconds.ToString("N1", CultureInfo.CurrentCulture)} s";
}

public sealed class DataComparisonResult
{
    public required string SystemName { get; init; }
    public required string UserName { get; init; }
    /// <summary>
    /// This is set when the result object is created, not when the comparison starts.
    /// </summary>
    public DateTimeOffset ComparedAt { get; init; } = DateTimeOffset.Now;
    public required DataComparisonRequest Request { get; init; }

    public long SourceRecords { get; init; }
    public long TargetRecords { get; init; }
    public long EqualCount { get; init; }
    public long OnlyInSourceCount { get; init; }
    public long OnlyInTargetCount { get; init; }
    public long DifferentCount { get; init; }

    /// <summary>
    /// EqualCount is not included. For example, 3 different + 2 only in source + 1 only in target =
    /// 6.
    /// </summary>
    public long TotalDifferences =>
        OnlyInSourceCount + OnlyInTargetCount + DifferentCount;

    /// <summary>
    /// This looks only at the three difference counts. Excluded fields and warnings do not affect
    /// it, so "identical" covers only the fields that were compared.
    /// </summary>
    public bool AreIdentical => TotalDifferences == 0;

    public List<string> KeyFields { get; init; } = [];

    /// <summary>Campos que sí se compararon.</summary>
    public List<string> ComparedFields { get; init; } = [];

    public List<ExcludedField> ExcludedFields { get; init; } = [];
    public List<FieldDifferenceCount> ByField { get; init; } = [];
    public List<StageTiming> Stages { get; init; } = [];

    /// <summary>Primeras diferencias, para mostrar en la ventana. No son todas.</summary>
    public List<DataDifferenceRow> Sample { get; init; } = [];

    /// <summary>Avisos que no impiden la comparación (campos omitidos, etc.).</summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>
    /// This is the sum of all stages. With no stages it is TimeSpan.Zero.
    /// </summary>
    public TimeSpan TotalElapsed => Stages.Aggregate(TimeSpan.Zero, (suma, etapa) => suma + etapa.Elapsed);

    public string ModeText => Request.UseHashFastCompare ? "Rápida por hash" : "Normal";

    /// <summary>
    /// In RRN mode the key is the record number, so KeyFields is not listed.
    /// </summary>
    public string KeyText => Request.KeyMode switch
    {
        KeyMode.RelativeRecordNumber => "RRN (número relativo de registro)",
        _ => KeyFields.Count == 0 ? "—" : string.Join(", ", KeyFields),
    };

    public string Summary => AreIdentical
        ? "Los datos de los dos archivos son iguales."
        : $"{Formatear(DifferentCount)} diferente(s), {Formatear(OnlyInSourceCount)} solo en origen, " +
          $"{Formatear(OnlyInTargetCount)} solo en destino.";

    /// <summary>
    /// The timestamp uses the invariant culture so the file name does not change with the user's
    /// locale. It is precise to the minute, so two comparisons in the same minute suggest the same
    /// name.
    /// </summary>
    public string SuggestedReportName =>
        $"DATOS_{Request.FileName}_{Request.SourceLibrary}_vs_{Request.TargetLibrary}_" +
        ComparedAt.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);

    public static string Formatear(long valor) => valor.ToString("N0", CultureInfo.CurrentCulture);
}
