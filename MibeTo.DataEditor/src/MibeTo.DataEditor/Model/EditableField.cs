using System.Globalization;
using MibeTo.Core.Model;

namespace MibeTo.DataEditor.Model;

/// <summary>
///     Un campo elegido para ver o editar, con su identidad y sus reglas al escribir.
///     Es el equivalente de un DDS <c>REF</c> sin las trampas: el nombre del sistema y el
///     encabezado son propiedades explícitas en vez de depender de por cuál llamas al campo.
/// </summary>
public sealed class EditableField
{
    /// <summary>El nombre largo (SQL). Es el que se usa en SQL y en el cuadrícula.</summary>
    public required string Name { get; init; }

    /// <summary>
    ///     El nombre corto del sistema (10 caracteres). Idéntico a <see cref="Name" /> cuando se
    ///     nombró todo en mayúsculas.
    /// </summary>
    public required string SystemName { get; init; }

    /// <summary>Posición en la tabla. Es el orden en que DB2 lo pone en la fila.</summary>
    public int Ordinal { get; init; }

    /// <summary>El tipo, ya normalizado. El editor nunca ve el nombre en texto de DB2.</summary>
    public Db2DataType DataType { get; init; }

    /// <summary>Longitud, cuando es de longitud fija o es la longitud total de un LOB.</summary>
    public int? Length { get; init; }

    /// <summary>Decimales. Nulos salvo en los decimales empaquetados.</summary>
    public int? Scale { get; init; }

    /// <summary>La página de códigos (CCSID) para el texto y los códigos del idioma.</summary>
    public int? Ccsid { get; init; }

    /// <summary>Si acepta valores nulos. El indicador de nulo es un byte extra antes de los datos.</summary>
    public bool IsNullable { get; init; }

    /// <summary>El texto del valor por defecto, sin las comillas (ver W-F03).</summary>
    public string? DefaultValue { get; init; }

    /// <summary>
    ///     Si el campo usa el valor que pone DB2 (<c>NOT NULL WITH DEFAULT</c> sin mandar un valor).
    ///     Es el <c>DFT(*SRCDFT)</c> de la RM020 (ver O-W02).
    /// </summary>
    public bool UseSystemDefault { get; init; }

    /// <summary>Encabezado largo: para cuadrículas, formularios y consultas del servidor (W-F04).</summary>
    public string? ColumnHeading { get; init; }

    /// <summary>Encabezado corto: para listados e informes de 132 columnas (W-F04).</summary>
    public string? Text { get; init; }

    /// <summary>Cómo genera valores la columna de identidad.</summary>
    public IdentityGeneration Identity { get; init; } = IdentityGeneration.None;

    /// <summary>Si la columna la llena el servidor (marca de tiempo de cambio, etc.).</summary>
    public GeneratedColumnKind Generated { get; init; } = GeneratedColumnKind.None;

    /// <summary>La posición en la RM020 (0 = que vaya al final) (O-W01).</summary>
    public int BufferPosition { get; init; }

    /// <summary>El tamaño exacto del puesto dentro de la fila, con los indicadores. 0 = desconocido.</summary>
    public int ByteLength { get; init; }

    /// <summary>
    ///     Si lo que el usuario escribe se pasa a mayúsculas. Sólo aplica a <c>CHAR</c> y
    ///     <c>VARCHAR</c>.
    /// </summary>
    public bool UppercaseInput { get; set; }

    /// <summary>La información del tipo en DB2.</summary>
    public Db2TypeInfo TypeInfo => Db2Types.Get(DataType);

    /// <summary>La forma de tratarlo en pantalla y en el editor.</summary>
    public FieldEditCategory Category => DataType switch
    {
        Db2DataType.Clob or Db2DataType.Dbclob or Db2DataType.Blob
            or Db2DataType.DataLink or Db2DataType.Xml => FieldEditCategory.LargeObject,
        Db2DataType.Date or Db2DataType.Time or Db2DataType.Timestamp => FieldEditCategory.DateTime,
        Db2DataType.Binary or Db2DataType.VarBinary => FieldEditCategory.Binary,
        Db2DataType.Boolean => FieldEditCategory.Boolean,
        Db2DataType.RowId => FieldEditCategory.SystemAssigned,
        _ when TypeInfo.IsNumeric => FieldEditCategory.Numeric,
        _ => FieldEditCategory.Character
    };

    /// <summary>Si la pone el servidor y no se le manda nunca.</summary>
    public bool IsServerAssigned => Identity == IdentityGeneration.Always
                                    || Generated != GeneratedColumnKind.None
                                    || DataType == Db2DataType.RowId;

    /// <summary>Si tiene sentido asignarle valor en un registro nuevo.</summary>
    public bool CanInsert => !IsServerAssigned && Category != FieldEditCategory.LargeObject;

    /// <summary>Las columnas generadas y los LOB no se pueden actualizar.</summary>
    public bool CanUpdate => CanInsert;

    /// <summary>Si se lee con una consulta normal. Los LOB van aparte (ver U-W04).</summary>
    public bool CanReadInline => Category != FieldEditCategory.LargeObject;

    /// <summary>
    ///     Si se puede usar en <c>WHERE cmpop valor</c>. Los LOB y los RowID
    ///     no.
    /// </summary>
    public bool IsComparable
    {
        get
        {
            // LOB and ROWID fields are left out of WHERE comparisons. Every other category,
            // Boolean and Binary included, counts as comparable.
            var c = Category;
            return !(c is FieldEditCategory.LargeObject or FieldEditCategory.SystemAssigned);
        }
    }

    /// <summary>Si es el campo de control de concurrencia del registro.</summary>
    public bool IsRowVersion => Generated == GeneratedColumnKind.RowChangeTimestamp;

    /// <summary>La nomenclatura del tipo, para letreros: <c>VARCHAR(50)</c>, <c>DECIMAL(11,2)</c>.</summary>
    public string TypeDescription
    {
        get
        {
            var info = TypeInfo;

            // Types whose length is fixed by the type itself print their bare SQL name, even when
            // Length is set.
            if (info.LengthKind == Db2LengthKind.None) return info.SqlName;

            // A timestamp with no length or with length 6 prints as TIMESTAMP. Any other length is
            // shown, so Length 12 gives TIMESTAMP(12).
            if (DataType == Db2DataType.Timestamp)
            {
                // La longitud sobrante dice la precisión con la que se guarda el tiempo.
                return Length is null or 6
                    ? info.SqlName
                    : $"{info.SqlName}({Length.Value.ToString(CultureInfo.InvariantCulture)})";
            }

            // With no known length, only the name is shown, whatever Scale holds.
            if (Length is not { } length) return info.SqlName;
            // A missing, zero or negative scale is not printed, so length 9 with scale 0 gives
            // DECIMAL(9).
            if (Scale is not { } scale || scale <= 0)
                return $"{info.SqlName}({length.ToString(CultureInfo.InvariantCulture)})";

            // For example, length 11 and scale 2 give DECIMAL(11,2). Invariant culture keeps the
            // comma as the only separator.
            return $"{info.SqlName}({length.ToString(CultureInfo.InvariantCulture)},{scale.ToString(CultureInfo.InvariantCulture)})";
        }
    }

    /// <summary>
    ///     El nombre que se muestra: el encabezado si existe; si no, el nombre de la columna. Un
    ///     encabezado que sólo tiene espacios cuenta como inexistente (W-F04).
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            // A null, empty or blank heading falls back to the SQL name, never to SystemName.
            if (string.IsNullOrWhiteSpace(ColumnHeading)) return Name;

            // El campo tiene 50 caracteres y con el relleno no se ve si es un encabezado personalizado.
            var tokens = ColumnHeading.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Runs of spaces collapse to one, so "  Nombre    cliente   " shows as "Nombre
            // cliente".
            return tokens.Length == 0 ? Name : string.Join(' ', tokens);
        }
    }

    /// <summary>Si el campo tiene un nombre de sistema que se identifica por separado del nombre largo.</summary>
    public bool HasDistinctSystemName
        => !string.IsNullOrWhiteSpace(SystemName) &&
           !string.Equals(SystemName, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Construye el campo a partir de lo que la tabla, el calificador y el sistema dicen.</summary>
    /// <param name="column">La columna de la tabla.</param>
    /// <param name="metadata">Los datos de IBM i que complementan a SQL; opcional.</param>
    /// <exception cref="ArgumentNullException"><paramref name="column" /> es nulo.</exception>
    public static EditableField FromColumn(ColumnDefinition column, PhysicalFieldMetadata? metadata = null)
    {
        // Metadata may be null. Every value taken from it then falls back to the column or to 0.
        ArgumentNullException.ThrowIfNull(column);

        // Column values take precedence. Metadata only fills CCSID, heading and text when the
        // column leaves them null. A missing BufferPosition becomes 0, meaning "at the end", and a
        // missing ByteLength becomes 0, meaning unknown.
        return new EditableField
        {
            Name = column.Name,
            SystemName = column.EffectiveSystemName,
            Ordinal = column.Ordinal,
            DataType = column.DataType,
            Length = column.Length,
            Scale = column.Scale,
            Ccsid = column.Ccsid ?? metadata?.Ccsid,
            IsNullable = column.IsNullable,
            DefaultValue = column.DefaultValue,
            UseSystemDefault = column.UseSystemDefault,
            ColumnHeading = column.ColumnHeading ?? metadata?.ColumnHeading,
            Text = column.Text ?? metadata?.Text,
            Identity = column.Identity,
            Generated = column.Generated,
            BufferPosition = metadata?.BufferPosition ?? 0,
            ByteLength = metadata?.ByteLength ?? 0
        };
    }

    /// <summary>El nombre largo seguido de la nomenclatura del tipo.</summary>
    public override string ToString() => Name + " " + TypeDescription;
}
