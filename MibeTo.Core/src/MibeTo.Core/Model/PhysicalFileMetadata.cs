using System.Globalization;

namespace MibeTo.Core.Model;

/// <summary>
/// Descripción de un archivo físico leída de sus outfiles (DSPFFD, DSPFD *ACCPTH y *ATR):
/// formato de registro, campos y vía de acceso.
/// </summary>
public sealed class PhysicalFileMetadata
{
    /// <summary>
    /// QualifiedName joins Library and Name with a slash; neither is trimmed or upper-cased.
    /// </summary>
    public string Library { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre del formato de registro.</summary>
    public string? RecordFormat { get; set; }

    /// <summary>Identificador de nivel del formato.</summary>
    public string? FormatLevelId { get; set; }

    /// <summary>Longitud del registro en bytes.</summary>
    public int RecordLength { get; set; }

    public int? Ccsid { get; set; }

    public string? Text { get; set; }

    /// <summary>Creado con SQL (CREATE TABLE) y no con DDS.</summary>
    public bool CreatedWithSql { get; set; }

    /// <summary>REUSEDLT; null si no se ha leído.</summary>
    public bool? ReuseDeleted { get; set; }

    /// <summary>MAXMBRS tal como lo da el sistema (p. ej. <c>1</c> o <c>*NOMAX</c>).</summary>
    public string? MaxMembers { get; set; }

    /// <summary>SIZE tal como lo da el sistema.</summary>
    public string? Size { get; set; }

    /// <summary>
    /// FindField checks every Name before any Alias, so a field whose Name equals another field's
    /// Alias wins.
    /// </summary>
    public List<PhysicalFieldMetadata> Fields { get; set; } = [];

    /// <summary>Vía de acceso; sin clave si el archivo no la tiene.</summary>
    public AccessPathMetadata AccessPath { get; set; } = new();

    /// <summary>
    /// Counts the Fields list; RecordLength is set on its own and is not recomputed from the
    /// fields.
    /// </summary>
    public int FieldCount => Fields.Count;

    /// <summary>Origen de la definición: <c>SQL TABLE</c> o <c>DDS</c>.</summary>
    public string OriginText => CreatedWithSql ? "SQL TABLE" : "DDS";

    /// <summary>Cadena <c>BIBLIOTECA/ARCHIVO</c>.</summary>
    public string QualifiedName => $"{Library}/{Name}";

    /// <summary>Campo por nombre o por alias (sin distinguir mayúsculas); null si no existe.</summary>
    public PhysicalFieldMetadata? FindField(string name) =>
        Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? Fields.FirstOrDefault(f => string.Equals(f.Alias, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Un campo del formato de registro (una fila del outfile de DSPFFD).</summary>
public sealed class PhysicalFieldMetadata
{
    /// <summary>
    /// FindField matches this ignoring case.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Posición del campo en el formato, desde 1.</summary>
    public int Ordinal { get; set; }

    /// <summary>Posición en el buffer de entrada (WHIBO), desde 1.</summary>
    public int BufferPosition { get; set; }

    /// <summary>Código DDS del tipo: A, P, S, B, F, L, T, Z, G, J, E, O…</summary>
    public string DataType { get; set; } = "A";

    /// <summary>Dígitos de un numérico o longitud de un carácter.</summary>
    public int Length { get; set; }

    /// <summary>
    /// Shown only for P, S and B. For example, P with Length 11 and Decimals 2 reads PACKED(11,2).
    /// </summary>
    public int Decimals { get; set; }

    /// <summary>Bytes que ocupa en el buffer.</summary>
    public int ByteLength { get; set; }

    /// <summary>
    /// Field-level CCSID, separate from the file's own Ccsid; null when not given.
    /// </summary>
    public int? Ccsid { get; set; }

    public bool IsNullable { get; set; }

    public string? DefaultValue { get; set; }

    /// <summary>Nombre largo (ALIAS).</summary>
    public string? Alias { get; set; }

    public string? Text { get; set; }

    public string? ColumnHeading { get; set; }

    /// <summary>Uso: I (entrada), O (salida) o B (ambos).</summary>
    public string? Usage { get; set; }

    /// <summary>El tipo para mensajes: <c>CHAR(40)</c>, <c>PACKED(11,2)</c>, <c>DATE</c>…</summary>
    public string TypeDescription => DataType.ToUpperInvariant() switch
    {
        "A" => $"CHAR({N(Length)})",
        "E" => $"VARCHAR({N(Length)})",
        "G" => $"GRAPHIC({N(Length)})",
        "J" => $"VARGRAPHIC({N(Length)})",
        "O" => $"DBCLOB({N(Length)})",
        "P" => $"PACKED({N(Length)},{N(Decimals)})",
        "S" => $"ZONED({N(Length)},{N(Decimals)})",
        "B" => $"BINARY({N(Length)},{N(Decimals)})",
        "F" => $"FLOAT({N(Length)})",
        "L" => "DATE",
        "T" => "TIME",
        "Z" => "TIMESTAMP",
        _ => $"{DataType}({N(Length)})"
    };

    /// <summary>
    /// Invariant culture keeps the text independent of the user's regional settings.
    /// </summary>
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: CLICOD with DataType "p", Length 7 and Decimals 0 gives "CLICOD PACKED(7,0)", since
    /// the code is upper-cased before matching. An unlisted code such as "H" with Length 8 gives
    /// "H(8)".
    /// </summary>
    public override string ToString() => $"{Name} {TypeDescription}";
}

/// <summary>Miembro de un archivo físico con sus registros activos y borrados.</summary>
public sealed record PhysicalFileMember(string Name, long Records, long DeletedRecords, string? Text);

/// <summary>Vía de acceso de un archivo físico (DSPFD TYPE(*ACCPTH)).</summary>
public sealed class AccessPathMetadata
{
    /// <summary>
    /// Starts empty; an empty list means the file has no key, and HasKey is false.
    /// </summary>
    public List<KeyFieldMetadata> KeyFields { get; set; } = [];

    /// <summary>Clave UNIQUE.</summary>
    public bool IsUnique { get; set; }

    /// <summary>Orden de los duplicados: <c>*FIFO</c>, <c>*LIFO</c> o <c>*FCFO</c>.</summary>
    public string? DuplicateOrder { get; set; }

    /// <summary>Secuencia alternativa (ALTSEQ), si la hay.</summary>
    public string? AlternateSequence { get; set; }

    /// <summary>
    /// KeyText sorts by Position, not by list order, so fields added at positions 2 then 1 still
    /// print in position order.
    /// </summary>
    public bool HasKey => KeyFields.Count > 0;

    /// <summary>Campos de la clave por orden, separados por comas: <c>CLICOD, CLIPAI</c>.</summary>
    public string KeyText => string.Join(", ", KeyFields.OrderBy(k => k.Position).Select(k => k.ToString()));
}

/// <summary>Un campo de la clave con su posición, su orden y su tratamiento del signo.</summary>
/// <param name="Signedness"><c>SIGNED</c>, <c>ABSVAL</c> o null si no se indica.</param>
public sealed record KeyFieldMetadata(string Name, int Position, bool Descending = false, string? Signedness = null)
{
    /// <summary>
    /// Example: ("CLIFEC", 1, true, "ABSVAL") prints "CLIFEC DESC ABSVAL", and with no options only
    /// the name is printed.
    /// </summary>
    public override string ToString() =>
        Name + (Descending ? " DESC" : string.Empty) + (Signedness is null ? string.Empty : " " + Signedness);
}
