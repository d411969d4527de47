namespace MibeTo.DataEditor.Diagnostics;

/// <summary>Resultado de revisar los datos decimales de un archivo entero.</summary>
/// <param name="File">El archivo revisado, <c>BIBLIOTECA/ARCHIVO</c>.</param>
/// <param name="RowsRead">Registros leídos.</param>
/// <param name="Errors">Campos con datos inválidos, en el orden en que aparecieron.</param>
/// <param name="Stopped">Si la revisión se detuvo antes del final porque una página no se pudo leer.</param>
public sealed record ScanResult(string File, long RowsRead, IReadOnlyList<DecimalError> Errors, bool Stopped);

/// <summary>Avance de la revisión: registros leídos, total si se conoce y errores hasta ahora.</summary>
public sealed record ScanProgress(long Read, long? Total, int Errors);
