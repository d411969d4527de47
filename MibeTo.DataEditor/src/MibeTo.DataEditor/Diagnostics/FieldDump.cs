namespace MibeTo.DataEditor.Diagnostics;

/// <summary>Los bytes de un campo de un registro, con su sitio en el buffer y su valor si es decimal.</summary>
/// <param name="Name">Nombre del campo.</param>
/// <param name="TypeDescription">El tipo para mostrar: <c>PACKED(11,2)</c>, <c>CHAR(40)</c>…</param>
/// <param name="BufferPosition">Posición en el buffer, desde 1; 0 si no se conoce.</param>
/// <param name="ByteLength">Bytes que ocupa.</param>
/// <param name="Hex">Los bytes en hexadecimal, separados de dos en dos.</param>
/// <param name="Decoded">El valor de un empacado o zoneado, o lo que le pasa; null en los demás.</param>
public sealed record FieldDump(string Name, string TypeDescription, int BufferPosition, int ByteLength, string Hex, string? Decoded);

/// <summary>Un campo cuyo nombre, texto o encabezado contiene lo buscado.</summary>
public sealed record FieldMatch(
    string Table,
    string? SystemTable,
    string Column,
    string? SystemColumn,
    string? Text,
    string? Heading,
    string? DataType);
