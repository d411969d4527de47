using System.ComponentModel;

namespace MibeTo.Core.Model;

/// <summary>
/// Definición editable de una columna (fila de la cuadrícula del diseñador).
/// </summary>
public sealed class ColumnDefinition : ObservableModel
{
    /// <summary>
    /// Clone relies on this constructor, then sets the backing fields directly, so copying raises
    /// no change notifications.
    /// </summary>
    public ColumnDefinition() { }

    /// <summary>
    /// EffectiveSystemName and NeedsForColumnClause read both Name and SystemName, so a change to
    /// either one passes both derived names to SetField.
    /// </summary>
    private static readonly string[] NameDependents = { nameof(EffectiveSystemName), nameof(NeedsForColumnClause) };

    /// <summary>
    /// Starts empty rather than null. The validator reports an empty name as invalid and labels the
    /// row by Ordinal instead.
    /// </summary>
    private string _name = string.Empty;
    /// <summary>
    /// Nombre lógico (long name). Máx. 128 caracteres.
    /// </summary>
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value, NameDependents);
    }

    /// <summary>
    /// Nombre de sistema (system / short name), máx. 10 caracteres en CCSID 37.
    /// Debe ser <c>[A-Z$#@][A-Z0-9$#@_]{0,9}</c>. Si está vacío, se genera a
    /// partir del lógico al guardar.
    /// </summary>
    private string? _systemName;
    /// <summary>
    /// An empty or whitespace value counts as absent. EffectiveSystemName then falls back to Name,
    /// and the validator skips the system-name checks.
    /// </summary>
    public string? SystemName
    {
        get => _systemName;
        set => SetField(ref _systemName, value, NameDependents);
    }

    /// <summary>
    /// The validator uses this only to label a column whose Name is blank, for example "columna
    /// #3".
    /// </summary>
    private int _ordinal;
    public int Ordinal
    {
        get => _ordinal;
        set => SetField(ref _ordinal, value);
    }

    /// <summary>
    /// TypeInfo depends only on DataType, so a DataType change also refreshes TypeInfo.
    /// </summary>
    private static readonly string[] TypeDependents = { nameof(TypeInfo) };
    private Db2DataType _dataType;
    public Db2DataType DataType
    {
        get => _dataType;
        set => SetField(ref _dataType, value, TypeDependents);
    }

    /// <summary>Longitud: ancho de char, dígitos de número o precisión.</summary>
    private int? _length;
    /// <summary>
    /// Null means the type's DefaultLength. Both the scale check and the row-size estimate fall
    /// back to it.
    /// </summary>
    public int? Length
    {
        get => _length;
        set => SetField(ref _length, value);
    }

    /// <summary>Decimales de NUMERIC / DECFLOAT (precisión).</summary>
    private int? _scale;
    public int? Scale
    {
        get => _scale;
        set => SetField(ref _scale, value);
    }

    /// <summary>CCSID sólo relevante para columnas FOR BIT DATA.</summary>
    private int? _ccsid;
    /// <summary>
    /// The validator accepts 0 to 65535. On character types, 65535 gets a warning because it stops
    /// character conversion.
    /// </summary>
    public int? Ccsid
    {
        get => _ccsid;
        set => SetField(ref _ccsid, value);
    }

    /// <summary>Reserva extra de bytes (ALLOCATE) útil para VARGRAPHIC.</summary>
    private int? _allocate;
    /// <summary>
    /// Must not exceed Length when both are set. For varying-length types, the row-size estimate
    /// uses this instead of Length. For LOBs it is added to a fixed 29 bytes.
    /// </summary>
    public int? Allocate
    {
        get => _allocate;
        set => SetField(ref _allocate, value);
    }

    /// <summary>
    /// Nullable by default. The validator requires NOT NULL for IDENTITY, ROW CHANGE TIMESTAMP and
    /// primary-key columns.
    /// </summary>
    private bool _isNullable = true;
    public bool IsNullable
    {
        get => _isNullable;
        set => SetField(ref _isNullable, value);
    }

    /// <summary>
    /// Null means no DEFAULT clause. Any non-null value, even an empty one, counts as DEFAULT for
    /// IDENTITY columns. The text "NULL", trimmed and in any case, is rejected on NOT NULL columns.
    /// </summary>
    private string? _defaultValue;
    public string? DefaultValue
    {
        get => _defaultValue;
        set => SetField(ref _defaultValue, value);
    }

    /// <summary>
    /// Counts as a default for the NOT NULL check, so a NOT NULL column with this set gets no "sin
    /// valor por defecto" notice.
    /// </summary>
    private bool _useSystemDefault;
    public bool UseSystemDefault
    {
        get => _useSystemDefault;
        set => SetField(ref _useSystemDefault, value);
    }

    private IdentityGeneration _identity = IdentityGeneration.None;
    public IdentityGeneration Identity
    {
        get => _identity;
        set => SetField(ref _identity, value);
    }

    private long? _identityStart;
    public long? IdentityStart
    {
        get => _identityStart;
        set => SetField(ref _identityStart, value);
    }

    /// <summary>
    /// Null leaves the increment unspecified and passes validation. Zero is rejected.
    /// </summary>
    private long? _identityIncrement;
    public long? IdentityIncrement
    {
        get => _identityIncrement;
        set => SetField(ref _identityIncrement, value);
    }

    /// <summary>
    /// The min/max order is checked only when both bounds are set.
    /// </summary>
    private long? _identityMinValue;
    public long? IdentityMinValue
    {
        get => _identityMinValue;
        set => SetField(ref _identityMinValue, value);
    }

    private long? _identityMaxValue;
    public long? IdentityMaxValue
    {
        get => _identityMaxValue;
        set => SetField(ref _identityMaxValue, value);
    }

    private bool _identityCycle;
    public bool IdentityCycle
    {
        get => _identityCycle;
        set => SetField(ref _identityCycle, value);
    }

    private int? _identityCache;
    public int? IdentityCache
    {
        get => _identityCache;
        set => SetField(ref _identityCache, value);
    }

    private bool _identityOrder;
    public bool IdentityOrder
    {
        get => _identityOrder;
        set => SetField(ref _identityOrder, value);
    }

    /// <summary>
    /// RowChangeTimestamp requires DataType Timestamp and NOT NULL, and at most one per table.
    /// Expression requires a non-blank GeneratedExpression.
    /// </summary>
    private GeneratedColumnKind _generated = GeneratedColumnKind.None;
    public GeneratedColumnKind Generated
    {
        get => _generated;
        set => SetField(ref _generated, value);
    }

    private string? _generatedExpression;
    public string? GeneratedExpression
    {
        get => _generatedExpression;
        set => SetField(ref _generatedExpression, value);
    }

    private bool _isHidden;
    public bool IsHidden
    {
        get => _isHidden;
        set => SetField(ref _isHidden, value);
    }

    // -------- textos y metadatos --------

    /// <summary>Cabecera de columna: hasta 60 caracteres, líneas de ≤ 20.</summary>
    private string? _columnHeading;
    /// <summary>
    /// The validator checks only the 60-character total, not the 20-character line width.
    /// </summary>
    public string? ColumnHeading
    {
        get => _columnHeading;
        set => SetField(ref _columnHeading, value);
    }

    private string? _text;
    public string? Text
    {
        get => _text;
        set => SetField(ref _text, value);
    }

    private string? _comment;
    public string? Comment
    {
        get => _comment;
        set => SetField(ref _comment, value);
    }

    private string? _fieldProcedure;
    public string? FieldProcedure
    {
        get => _fieldProcedure;
        set => SetField(ref _fieldProcedure, value);
    }

    // Límites DB2 for i (IBM: External Limits of DB2 Universal Database
    // for iSeries; User Interface Reference – Build table).
    /// <summary>Máx. caracteres de la cabecera de columna.</summary>
    public const int MaxColumnHeadingLength = 60;
    /// <summary>Máx. caracteres por línea de la cabecera de columna.</summary>
    public const int ColumnHeadingLineLength = 20;
    /// <summary>Máx. caracteres de un texto (columna, tabla o índice).</summary>
    public const int MaxTextLength = 50;

    /// <summary>Información de tipo derivada para atajos / estilos en la UI.</summary>
    public Db2TypeInfo TypeInfo => Db2Types.Get(DataType);

    /// <summary>Nombre efectivo a emitir en SQL (system name o, en su defecto, el lógico).</summary>
    public string EffectiveSystemName => string.IsNullOrWhiteSpace(SystemName) ? Name : SystemName!;

    /// <summary>True si el nombre de sistema difiere del lógico y por tanto debe escribirse explícitamente.</summary>
    public bool NeedsForColumnClause => !string.IsNullOrWhiteSpace(SystemName)
                                        && !string.Equals(SystemName, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every field is a value type or a string, so copying the fields gives an independent copy. A
    /// new field must be added here, or clones will silently lose it.
    /// </summary>
    public ColumnDefinition Clone() => new()
    {
        _name = _name,
        _systemName = _systemName,
        _ordinal = _ordinal,
        _dataType = _dataType,
        _length = _length,
        _scale = _scale,
        _ccsid = _ccsid,
        _allocate = _allocate,
        _isNullable = _isNullable,
        _defaultValue = _defaultValue,
        _useSystemDefault = _useSystemDefault,
        _identity = _identity,
        _identityStart = _identityStart,
        _identityIncrement = _identityIncrement,
        _identityMinValue = _identityMinValue,
        _identityMaxValue = _identityMaxValue,
        _identityCycle = _identityCycle,
        _identityCache = _identityCache,
        _identityOrder = _identityOrder,
        _generated = _generated,
        _generatedExpression = _generatedExpression,
        _isHidden = _isHidden,
        _columnHeading = _columnHeading,
        _text = _text,
        _comment = _comment,
        _fieldProcedure = _fieldProcedure
    };

    /// <summary>
    /// Goes through TypeInfo, so DataType must be a type Db2Types.Get knows.
    /// </summary>
    public override string ToString() => $"{Name} {TypeInfo.SqlName}";
}

/// <summary>
/// Definición completa de una tabla: columnas, restricciones, índices y datos de catálogo.
/// Es el modelo que editan el diseñador, valida <c>TableValidator</c> y guardan las instantáneas.
/// </summary>
public sealed class TableDefinition
{
    /// <summary>Biblioteca (schema) de la tabla.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre SQL (máx. 128).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre de sistema (máx. 10), si se conoce o se indicó.</summary>
    public string? SystemName { get; set; }

    /// <summary>Texto del objeto (LABEL ON, máx. 50).</summary>
    public string? Text { get; set; }

    /// <summary>Comentario largo (COMMENT ON).</summary>
    public string? Comment { get; set; }

    public TableOrigin Origin { get; set; }

    /// <summary>
    /// List order is the table's column order. Ordinal is kept separately and nothing here keeps
    /// the two in step.
    /// </summary>
    public List<ColumnDefinition> Columns { get; set; } = [];

    /// <summary>
    /// Null means no PRIMARY KEY constraint. The validator then reports an informational message,
    /// mentioning KeyedAccessPath if it has columns.
    /// </summary>
    public PrimaryKeyDefinition? PrimaryKey { get; set; }

    public List<UniqueConstraintDefinition> UniqueConstraints { get; set; } = [];

    public List<ForeignKeyDefinition> ForeignKeys { get; set; } = [];

    public List<CheckConstraintDefinition> CheckConstraints { get; set; } = [];

    public List<IndexDefinition> Indexes { get; set; } = [];

    /// <summary>
    /// Vía de acceso con clave del propio archivo (DDS), cuando la tiene y no es una
    /// restricción SQL.
    /// </summary>
    public IndexDefinition? KeyedAccessPath { get; set; }

    /// <summary>Registrada en diario; null si no se ha leído.</summary>
    public bool? IsJournaled { get; set; }

    /// <summary>
    /// Filled together with JournalName. Neither is validated.
    /// </summary>
    public string? JournalLibrary { get; set; }

    public string? JournalName { get; set; }

    /// <summary>Número de filas, si se han leído las estadísticas.</summary>
    public long? RowCount { get; set; }

    /// <summary>Nombre efectivo del objeto en el sistema (el de sistema o, en su defecto, el SQL).</summary>
    public string EffectiveSystemName => string.IsNullOrWhiteSpace(SystemName) ? Name : SystemName!;

    /// <summary>True si el nombre de sistema difiere del SQL y debe escribirse con FOR SYSTEM NAME.</summary>
    public bool NeedsForSystemNameClause => !string.IsNullOrWhiteSpace(SystemName)
                                            && !string.Equals(SystemName, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Cadena <c>Library.Name</c> para mensajes y trazas.</summary>
    public string QualifiedName => string.IsNullOrWhiteSpace(Library) ? Name : $"{Library}.{Name}";

    /// <summary>Columna por nombre SQL o, si no, por nombre de sistema (sin distinguir mayúsculas).</summary>
    public ColumnDefinition? FindColumn(string name) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? Columns.FirstOrDefault(c => string.Equals(c.SystemName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Copia profunda: cambiar la copia no toca el original.</summary>
    public TableDefinition Clone() => new()
    {
        Library = Library,
        Name = Name,
        SystemName = SystemName,
        Text = Text,
        Comment = Comment,
        Origin = Origin,
        Columns = Columns.Select(c => c.Clone()).ToList(),
        PrimaryKey = (PrimaryKeyDefinition?)PrimaryKey?.CloneConstraint(),
        UniqueConstraints = UniqueConstraints.Select(c => (UniqueConstraintDefinition)c.CloneConstraint()).ToList(),
        ForeignKeys = ForeignKeys.Select(c => (ForeignKeyDefinition)c.CloneConstraint()).ToList(),
        CheckConstraints = CheckConstraints.Select(c => (CheckConstraintDefinition)c.CloneConstraint()).ToList(),
        Indexes = Indexes.Select(i => i.Clone()).ToList(),
        KeyedAccessPath = KeyedAccessPath?.Clone(),
        IsJournaled = IsJournaled,
        JournalLibrary = JournalLibrary,
        JournalName = JournalName,
        RowCount = RowCount
    };

    /// <summary>
    /// Unqualified when Library is blank, for example "CUSTOMER" instead of "MYLIB.CUSTOMER".
    /// </summary>
    public override string ToString() => QualifiedName;
}
