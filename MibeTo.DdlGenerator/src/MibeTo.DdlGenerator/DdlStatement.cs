using System;
using System.Collections.Generic;

namespace MibeTo.DdlGenerator;

/// <summary>Una sentencia DDL generada, con su clasificación de riesgo.</summary>
/// <param name="Sql">Sentencia tal como se ejecutaría, sin punto y coma final.</param>
/// <param name="Kind">Naturaleza de la sentencia, para decidir la operación a realizar.</param>
/// <param name="Risk">Valoración de impacto de la sentencia.</param>
/// <param name="Description">
/// Explicación breve, en castellano, orientada a quien va a aprobar ejecutar el
/// cambio — no a quien escribe la sentencia.
/// </param>
public sealed record DdlStatement(
    string Sql,
    DdlStatementKind Kind,
    DdlRisk Risk = DdlRisk.Safe,
    string? Description = null)
{
    /// <summary>Objeto afectado, solo para mostrarlo en la revisión.</summary>
    public string? TargetObject { get; init; }

    /// <summary>Avisos adicionales ligados a esta concreta sentencia.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Valores de los marcadores <c>?</c> de <see cref="Sql"/>, en el orden en
    /// que deben enviarse a ODBC. Null en una sentencia que no parametriza ninguno.
    /// </summary>
    public IReadOnlyList<object?>? Parameters { get; init; }

    /// <summary>Indica si la sentencia lleva parámetros ODBC, de modo que la revisión sabe que no es autocontenida.</summary>
    public bool HasParameters => Parameters is { Count: > 0 };

    /// <summary>Indica si la sentencia se emite como comentario y no debe ejecutarse nunca, ni tras una confirmación explícita.</summary>
    public bool IsComment => Kind == DdlStatementKind.Comment;

    /// <summary>
    /// Returns the raw SQL, with no terminator and no wrapping. Use DdlScript.ToScript for
    /// executable text.
    /// </summary>
    public override string ToString() => Sql;
}
