namespace MibeTo.DataEditor.Diagnostics;

/// <summary>Un campo empacado o zoneado cuyos bytes no forman un número.</summary>
/// <param name="Rrn">Número relativo del registro.</param>
/// <param name="Field">Nombre del campo.</param>
/// <param name="Hex">Los bytes del campo en hexadecimal, tal como los devolvió el servidor.</param>
/// <param name="Problem">Qué pasa con esos bytes.</param>
public sealed record DecimalError(long Rrn, string Field, string Hex, string Problem);
