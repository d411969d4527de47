using System.Collections.Generic;

namespace MibeTo.DdlGenerator;

/// <summary>Valoración del riesgo de un cambio de tipo concreto sobre una columna.</summary>
/// <param name="Risk">Clasificación del cambio.</param>
/// <param name="Warnings">Mensajes a mostrar al usuario (vacío cuando el cambio no requiere aviso).</param>
public sealed record TypeChangeAnalysis(DdlRisk Risk, IReadOnlyList<string> Warnings);
