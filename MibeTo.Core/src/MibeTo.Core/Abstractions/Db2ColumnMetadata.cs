namespace MibeTo.Core.Abstractions;

/// <summary>Descripción de una columna de un resultado.</summary>
/// <param name="Name">Nombre (o etiqueta) de la columna.</param>
/// <param name="TypeName">Nombre del tipo según el proveedor (p. ej. <c>DECIMAL</c>).</param>
/// <param name="ClrType">Tipo .NET con que llegan los valores.</param>
public sealed record Db2ColumnMetadata(
    string Name,
    string TypeName,
    Type ClrType,
    int Precision,
    int Scale,
    bool IsNullable);
