using System.Globalization;

namespace MibeTo.DataEditor.Model;

/// <summary>
///     Un renglón de la tabla que se puede ver y cambiar desde una aplicación hecha a la medida.
///     Abre una puerta que el programa RPG de visualización no tiene: permite actualizar o
///     borrar renglones sin pasar por los campos de entrada.
/// </summary>
public sealed class EditableRow
{
    /// <summary>
    /// All four arrays are indexed like _fields and must have the same length as it.
    /// </summary>
    private readonly IReadOnlyList<EditableField> _fields;
    private readonly object?[] _original;
    private readonly object?[] _current;
    /// <summary>
    /// This marks which fields received a value. For a new row it decides which columns the INSERT
    /// sends.
    /// </summary>
    private readonly bool[] _assigned;
    /// <summary>
    /// The default Unchanged applies until the first MarkDeleted.
    /// </summary>
    private RowState _stateBeforeDelete;

    /// <summary>
    /// The arrays are stored as given. The factory methods build fresh ones so that no caller
    /// shares them.
    /// </summary>
    private EditableRow(IReadOnlyList<EditableField> fields, object?[] original, object?[] current,
        bool[] assigned, long? rrn, RowState state)
    {
        _fields = fields;
        _original = original;
        _current = current;
        _assigned = assigned;
        Rrn = rrn;
        State = state;
    }

    /// <summary>Los campos de la fila, en el orden de la tabla.</summary>
    public IReadOnlyList<EditableField> Fields => _fields;

    /// <summary>
    ///     El número de registro relativo del renglón dentro del archivo físico. Sólo existe
    ///     cuando el renglón se leyó de la tabla.
    /// </summary>
    public long? Rrn { get; private set; }

    /// <summary>Qué operación le hace falta. Lo necesita el programa que escribe la SQL.</summary>
    public RowState State { get; private set; }

    /// <summary>El número de campos de la fila.</summary>
    public int FieldCount => _fields.Count;

    /// <summary>Si al renglón le falta alguna operación en la base de datos.</summary>
    public bool IsDirty => State != RowState.Unchanged;

    /// <summary>La fila como la trajo DB2. Reposicionarse por campo clave las usa.</summary>
    public IReadOnlyList<object?> OriginalValues => _original;

    /// <summary>Los valores que el formulario tiene ahora.</summary>
    public IReadOnlyList<object?> CurrentValues => _current;

    /// <summary>El valor inicial de un campo.</summary>
    public object? Original(int index) => _original[index];

    /// <summary>El valor actual del campo número <paramref name="index" />.</summary>
    public object? Current(int index) => _current[index];

    /// <summary>Si al campo número <paramref name="index" /> se le ha puesto un valor en este renglón.</summary>
    public bool IsAssigned(int index) => _assigned[index];

    /// <summary>Si el campo cambió con respecto al renglón de la base de datos.</summary>
    public bool IsChanged(int index)
    {
        // En un registro nuevo no hay "valor inicial": lo que no se le ha puesto, no ha cambiado.
        if (State == RowState.New) return _assigned[index];

        // For rows read from the database, this is a comparison by value, so writing back the same
        // value is not a change.
        return !ValuesEqual(_original[index], _current[index]);
    }

    /// <summary>Los campos cambiados. Es la lista SET de un UPDATE.</summary>
    public IReadOnlyList<int> ChangedIndexes
    {
        get
        {
            // These indexes follow the field order, which is also the order of the SET list.
            var result = new List<int>();
            for (var i = 0; i < _fields.Count; i++)
                if (IsChanged(i))
                    result.Add(i);
            return result;
        }
    }

    /// <summary>Asigna el valor que el formulario tiene ahora.</summary>
    public void SetValue(int index, object? value)
    {
        _current[index] = value;
        // Any assignment marks the field, even assigning null or the value it already had.
        _assigned[index] = true;

        // Only Unchanged moves to Modified here. A New or Deleted row keeps its state.
        if (State == RowState.Unchanged && IsChanged(index)) State = RowState.Modified;

        // Volvió a su estado inicial: que no se mande un UPDATE innecesario.
        if (State == RowState.Modified && !HasAnyChange()) State = RowState.Unchanged;
    }

    /// <summary>Indica que al renglón le falta un <c>DELETE</c>.</summary>
    public void MarkDeleted()
    {
        // A second delete must not overwrite the saved state with Deleted, or the undo would have
        // nothing to restore.
        if (State != RowState.Deleted) _stateBeforeDelete = State;
        State = RowState.Deleted;
    }

    /// <summary>Deshace el borrado: el renglón vuelve a su estado anterior.</summary>
    public void UndoDelete() => State = _stateBeforeDelete == RowState.New
        ? RowState.New
        : HasAnyChange() ? RowState.Modified : RowState.Unchanged;

    /// <summary>Quita todos los cambios y vuelve al valor con que se abrió.</summary>
    public void Revert()
    {
        if (State == RowState.New) return; // un renglón nuevo no tiene con qué recuperarse

        // The original values are copied, not shared, so later edits never touch the baseline.
        Array.Copy(_original, _current, _original.Length);
        // Every field counts as assigned again, as it does for a row just read.
        Array.Fill(_assigned, true);
        State = RowState.Unchanged;
    }

    /// <summary>Déjalo como recién abierto. Se llama después de escribir en la base de datos.</summary>
    public void AcceptChanges(long? rrn = null)
    {
        // The written values become the new baseline, so IsChanged reports false afterwards.
        Array.Copy(_current, _original, _current.Length);
        Array.Fill(_assigned, true);
        // A null rrn keeps the current Rrn. A newly inserted row stays without one unless the
        // caller passes it.
        if (rrn is not null) Rrn = rrn;
        State = RowState.Unchanged;
    }

    /// <summary>
    ///     Los valores que identifican al renglón dentro de la base de datos: con los que se arma
    ///     el <c>WHERE</c> de un <c>UPDATE</c> o un <c>DELETE</c>, y que no hay que cambiar.
    /// </summary>
    public IReadOnlyList<object?> IdentityValues(RowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        if (identity.UsesRrn)
        {
            // Rows created with NewRow have no RRN until AcceptChanges supplies one.
            if (Rrn is not { } rrn)
                throw new InvalidOperationException(Core.Localization.Textos.T("Ed.Error.SinRrn"));
            return [rrn];
        }

        var values = new List<object?>(identity.Columns.Count);
        foreach (var column in identity.Columns)
        {
            var index = IndexOf(column);
            if (index < 0)
                throw new InvalidOperationException(Core.Localization.Textos.T("Ed.Error.CampoLlaveFalta", column));

            // The original value is used, so a row whose key field was edited is still found under
            // its stored key.
            values.Add(_original[index]);
        }

        return values;
    }

    /// <summary>Busca un campo por su nombre largo, sin importar mayúsculas.</summary>
    public int IndexOf(string name)
    {
        // The first match wins. -1 means no field has that name.
        for (var i = 0; i < _fields.Count; i++)
            if (string.Equals(_fields[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return i;

        return -1;
    }

    /// <summary>Arma el renglón con lo que acaba de leer la consulta.</summary>
    public static EditableRow FromDatabase(IReadOnlyList<EditableField> fields, object?[] values, long? rrn)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(values);
        if (values.Length != fields.Count)
            throw new ArgumentException($"Se leyeron {values.Length} valor(es) para {fields.Count} campo(s).",
                nameof(values));

        var original = new object?[values.Length];
        var current = new object?[values.Length];
        // Two separate copies are made, so editing current never alters original and the caller's
        // array is not kept.
        Array.Copy(values, original, values.Length);
        Array.Copy(values, current, values.Length);

        var assigned = new bool[values.Length];
        // Every field of a row read from the database counts as assigned.
        Array.Fill(assigned, true);

        return new EditableRow(fields, original, current, assigned, rrn, RowState.Unchanged);
    }

    /// <summary>Un renglón nuevo. Sólo se asignan los campos a los que se les mete valor.</summary>
    public static EditableRow NewRow(IReadOnlyList<EditableField> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var count = fields.Count;
        // All values start as null and none are assigned. An INSERT therefore only sends what the
        // user sets.
        return new EditableRow(fields,
            new object?[count],
            new object?[count],
            new bool[count],
            null,
            RowState.New);
    }

    /// <summary>
    ///     Copia los valores actuales a un renglón nuevo: duplicar un renglón es muy común para
    ///     meter capturas parecidas.
    /// </summary>
    public EditableRow Duplicate()
    {
        // Going through SetValue marks each copied field as assigned, so the INSERT sends it.
        var copy = NewRow(_fields);
        for (var i = 0; i < _fields.Count; i++)
            if (!_fields[i].IsServerAssigned && _fields[i].CanInsert)
                copy.SetValue(i, _current[i]);
        return copy;
    }

    private bool HasAnyChange()
    {
        for (var i = 0; i < _fields.Count; i++)
            if (!ValuesEqual(_original[i], _current[i]))
                return true;

        return false;
    }

    /// <summary>
    ///     Dice si dos valores son el mismo. Los blobs se comparan con su contenido y los números
    ///     por su valor no su tipo: <c>5</c> es igual a <c>5,0</c> (W-H07).
    /// </summary>
    public static bool ValuesEqual(object? a, object? b)
    {
        // Null equals only null.
        if (a is null || b is null) return a is null && b is null;

        // Byte arrays are compared by content, not by reference.
        if (a is byte[] left && b is byte[] right) return left.AsSpan().SequenceEqual(right);

        if (IsNumber(a) && IsNumber(b))
        {
            try
            {
                // Comparing as decimal makes 5 (int) equal 5.0m, and 5L equal (short)5.
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture)
                       == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                // Doubles or floats outside the decimal range throw OverflowException. Those
                // values are compared as double instead.
                return Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture)
                                - Convert.ToDouble(b, CultureInfo.InvariantCulture)) < double.Epsilon;
            }
        }

        // Other types fall back to Equals, so values of different types, such as a string and a
        // number, compare unequal.
        return a.Equals(b);
    }

    private static bool IsNumber(object value)
        => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
}

/// <summary>Qué operación le hace falta a un renglón.</summary>
public enum RowState
{
    /// <summary>Lo trajo la base de datos y no cambió.</summary>
    Unchanged,

    /// <summary>El usuario lo fabricó para agregárselo a la tabla. Requiere <c>INSERT</c>.</summary>
    New,

    /// <summary>Lo trajo la base de datos y se le cambió algún campo. Requiere <c>UPDATE</c>.</summary>
    Modified,

    /// <summary>Lo trajo la base de datos y se marcó para borrar. Requiere <c>DELETE</c>.</summary>
    Deleted
}
