using MibeTo.Core.Model;

namespace MibeTo.Core.Abstractions;

/// <summary>Fila devuelta por una consulta. El indexador da acceso por nombre o posición, ignorando mayúsculas.</summary>
public sealed class Db2Row
{
    private readonly object?[] _values;
    private readonly IReadOnlyList<Db2ColumnMetadata> _columns;

    /// <summary>
    /// Columns and values are paired by position and stored as given, so both must have the same
    /// order and length. FieldCount counts values, not columns.
    /// </summary>
    public Db2Row(IReadOnlyList<Db2ColumnMetadata> columns, object?[] values)
    {
        _columns = columns;
        _values = values;
    }

    public int FieldCount => _values.Length;
    public object? this[int index] => _values[index];

    public object? this[string name]
    {
        get
        {
            // When two column names differ only in case, the first match wins.
            for (var i = 0; i < _columns.Count; i++)
                if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return _values[i];
            // A missing column throws here, while the Try* readers return null or false.
            throw new ArgumentException($"La consulta no devolvió ninguna columna llamada '{name}'.", nameof(name));
        }
    }

    public object?[] Values => _values;
    public IReadOnlyList<Db2ColumnMetadata> Columns => _columns;

    public bool HasColumn(string name)
    {
        for (var i = 0; i < _columns.Count; i++)
            if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Lee una columna por nombre, como objeto; false si no existe o es nula.</summary>
    public bool TryGetValue(string name, out object? value)
    {
        for (var i = 0; i < _columns.Count; i++)
            if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // DBNull becomes null, so a present but null column returns false just like a
                // missing one.
                value = _values[i] is DBNull ? null : _values[i];
                return value is not null;
            }
        value = null;
        return false;
    }

    /// <summary>Texto al estilo del catálogo: los campos CHAR vuelven con blancos a la derecha.</summary>
    public string? TryGetString(string name)
    {
        if (!TryGetValue(name, out var v)) return null;
        // TryGetValue returned true, so v is not null. Only trailing blanks are removed, and an
        // all-blank CHAR value becomes null.
        var s = v!.ToString()?.TrimEnd();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Parsing goes through ToString with the invariant culture. A value with a fractional part or
    /// outside int range gives null instead of throwing.
    /// </summary>
    public int? TryGetInt(string name)
        => TryGetValue(name, out var v)
           && int.TryParse(v!.ToString(), System.Globalization.NumberStyles.Integer,
                           System.Globalization.CultureInfo.InvariantCulture, out var n)
               ? n : null;

    public long? TryGetLong(string name)
        => TryGetValue(name, out var v)
           && long.TryParse(v!.ToString(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var n)
               ? n : null;

    public DateTime? TryGetDateTime(string name)
    {
        if (!TryGetValue(name, out var v)) return null;
        if (v is DateTime dt) return dt;
        if (v is DateOnly date) return date.ToDateTime(TimeOnly.MinValue);
        // Values that are not dates are parsed as text with the invariant culture. Unparseable
        // text gives null.
        return DateTime.TryParse(v!.ToString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Los indicadores de la vista del catálogo llegan como YES/NO, pero también pueden venir como
    /// 'Y'/'N', 'SI' o '1'. Con <paramref name="trueValue"/> se compara de forma explícita; sin él se
    /// reconocen las formas afirmativas habituales.
    /// </summary>
    public bool? TryGetFlag(string name, string? trueValue = null)
    {
        // Unlike TryGetString, this also removes leading blanks. Null means missing, null or
        // blank. Any other unrecognised text is false.
        var raw = TryGetString(name)?.Trim();
        if (raw is null) return null;
        // An explicit trueValue replaces the built-in list. With "Y", the value "YES" reads as
        // false.
        if (trueValue is not null) return string.Equals(raw, trueValue, StringComparison.OrdinalIgnoreCase);
        return raw.ToUpperInvariant() switch
        {
            "YES" or "TRUE" or "SI" or "SÍ" or "1" or "S" or "Y" => true,
            _ => false,
        };
    }

    public T Get<T>(string name, T fallback = default!)
    {
        // A missing column throws. The fallback covers only null and DBNull values.
        var raw = this[name];
        if (raw is null || raw is DBNull) return fallback;
        if (raw is T typed) return typed;

        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Enum names match regardless of case. An unknown name throws.
        if (target.IsEnum) return (T)Enum.Parse(target, raw.ToString()!, ignoreCase: true);
        // For a Nullable<T>, the conversion targets the underlying type. Conversion failures throw
        // and are not replaced by the fallback.
        return (T)Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    public string? GetTrimmedString(string name)
    {
        // Same trimming as TryGetString, but a missing column throws.
        var raw = this[name];
        if (raw is null or DBNull) return null;
        var s = raw.ToString()?.TrimEnd();
        return string.IsNullOrEmpty(s) ? null : s;
    }
}

/// <summary>Resultado tabular de una operación de lectura.</summary>
public sealed record Db2QueryResult(
    IReadOnlyList<Db2ColumnMetadata> Columns,
    IReadOnlyList<Db2Row> Rows,
    TimeSpan Elapsed,
    bool Truncated = false)
{
    /// <summary>
    /// Shared instance with no columns, zero elapsed time and Truncated false.
    /// </summary>
    public static Db2QueryResult Empty { get; } = new([], [], TimeSpan.Zero);
    public int RowCount => Rows.Count;
}

/// <summary>Resultado de una instrucción que no devuelve filas (DML, DDL, activación de un procedimiento).</summary>
public sealed record Db2ExecuteResult(int RowsAffected, TimeSpan Elapsed, IReadOnlyList<string> Messages)
{
    /// <summary>
    /// Messages is an empty list, never null.
    /// </summary>
    public static Db2ExecuteResult Create(int rowsAffected, TimeSpan elapsed)
        => new(rowsAffected, elapsed, []);
}

/// <summary>Parámetro de una llamada a procedimiento almacenado o rutina.</summary>
public sealed record Db2Parameter(
    string Name,
    Db2ParameterDirection Direction,
    object? Value = null,
    Db2DataType DataType = Db2DataType.Varchar,
    int Size = 4096);

/// <summary>
/// Resultado de invocar un procedimiento almacenado o una rutina: valores de salida, conjuntos de
/// resultado y mensajes emitidos.
/// </summary>
public sealed record Db2CallResult(
    IReadOnlyDictionary<string, object?> OutputValues,
    IReadOnlyList<Db2QueryResult> ResultSets,
    TimeSpan Elapsed,
    IReadOnlyList<string> Messages);
