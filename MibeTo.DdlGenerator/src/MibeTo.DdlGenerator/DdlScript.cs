using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MibeTo.DdlGenerator;

/// <summary>
/// Colección ordenada de sentencias DDL generadas, con el riesgo global de la
/// operación y un punto único de renderizado hacia texto.
/// </summary>
public sealed class DdlScript
{
    /// <summary>
    /// List order is execution order. Add and AddRange only append, so statements keep the order in
    /// which generators emit them.
    /// </summary>
    private readonly List<DdlStatement> _statements = new();

    /// <summary>Sentencias en el orden en que deben ejecutarse.</summary>
    public IReadOnlyList<DdlStatement> Statements => _statements;

    /// <summary>Riesgo máximo entre todas las sentencias, el que determina la advertencia global.</summary>
    public DdlRisk MaxRisk => _statements.Count == 0 ? DdlRisk.Safe : _statements.Max(s => s.Risk);

    /// <summary>Indica si el script no contiene ninguna sentencia ejecutable.</summary>
    public bool IsEmpty => _statements.All(s => s.IsComment);

    /// <summary>Número de sentencias ejecutables (excluye comentarios informativos).</summary>
    public int ExecutableCount => _statements.Count(s => !s.IsComment);

    /// <summary>Avisos únicos del script completo, agregando los de cada sentencia.</summary>
    public IReadOnlyList<string> AllWarnings =>
        [.. _statements.SelectMany(s => s.Warnings).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Returns this instance so calls can be chained.
    /// </summary>
    public DdlScript Add(DdlStatement statement)
    {
        _statements.Add(statement);
        return this;
    }

    /// <summary>
    /// A null warnings list becomes an empty array, so statements built here never expose a null
    /// Warnings.
    /// </summary>
    public DdlScript Add(
        string sql,
        DdlStatementKind kind,
        DdlRisk risk = DdlRisk.Safe,
        string? description = null,
        string? targetObject = null,
        IReadOnlyList<string>? warnings = null,
        IReadOnlyList<object?>? parameters = null)
        => Add(new DdlStatement(sql, kind, risk, description)
        {
            TargetObject = targetObject,
            Warnings = warnings ?? Array.Empty<string>(),
            Parameters = parameters,
        });

    /// <summary>
    /// Comment statements are rendered as "-- " lines and count neither as executable nor towards
    /// IsEmpty.
    /// </summary>
    public DdlScript AddComment(string text) => Add(new DdlStatement(text, DdlStatementKind.Comment));

    /// <summary>
    /// Appends the other script's statements after the current ones. The other script is left
    /// unchanged.
    /// </summary>
    public DdlScript AddRange(DdlScript other)
    {
        _statements.AddRange(other._statements);
        return this;
    }

    public DdlScript AddRange(IEnumerable<DdlStatement> statements)
    {
        _statements.AddRange(statements);
        return this;
    }

    /// <summary>Renderiza el script a un texto SQL listo para ejecutar, sentencia por sentencia.</summary>
    public string ToScript(DdlGeneratorOptions? options = null)
    {
        var opts = options ?? DdlGeneratorOptions.Default;
        var sb = new StringBuilder();
        foreach (var s in _statements)
        {
            if (s.IsComment)
            {
                // Blank lines are dropped, and comment lines get neither a terminator nor a
                // separating blank line.
                foreach (var line in SplitLines(s.Sql)) sb.Append("-- ").Append(line).Append(opts.NewLine);
                continue;
            }

            // Wrapping applies only to executable statements. Comments are never wrapped.
            var sql = opts.WrapAt80Columns
                ? SqlFormatting.WrapLines(s.Sql, opts.MaxLineLength, opts.NewLine)
                : s.Sql;

            // Each statement ends with the terminator and an empty line, e.g. "DROP INDEX X"
            // becomes "DROP INDEX X;\n\n" with default options.
            sb.Append(sql).Append(opts.StatementTerminator).Append(opts.NewLine).Append(opts.NewLine);
        }
        // TrimEnd removes the trailing blank line and any trailing whitespace, then exactly one
        // NewLine is added. Statements "A" and "B" give "A;\n\nB;\n". An empty script gives "".
        return sb.ToString().TrimEnd() + (sb.Length > 0 ? opts.NewLine : string.Empty);
    }

    /// <summary>
    /// Renderiza el script en modo revisión: cada sentencia seguida de sus
    /// parámetros ODBC, en comentarios justo debajo, con el literal de cada valor.
    /// Pensado para inspección visual.
    /// </summary>
    public string ToReviewText(DdlGeneratorOptions? options = null)
    {
        var opts = options ?? DdlGeneratorOptions.Default;
        var sb = new StringBuilder();
        foreach (var s in _statements)
        {
            if (s.IsComment)
            {
                foreach (var line in SplitLines(s.Sql)) sb.Append("-- ").Append(line).Append(opts.NewLine);
                continue;
            }

            // Review text is never wrapped, so the parameter lines below match the statement
            // exactly as it is sent.
            sb.Append(s.Sql).Append(opts.StatementTerminator).Append(opts.NewLine);

            if (s.Parameters is { Count: > 0 } parameters)
            {
                // Markers are numbered from 1 in list order, e.g. "--   ?1 = 'ABC'".
                for (var i = 0; i < parameters.Count; i++)
                    sb.Append("--   ?").Append((i + 1).ToString(CultureInfo.InvariantCulture))
                      .Append(" = ").Append(DescribeParameter(parameters[i])).Append(opts.NewLine);
            }
            // The blank line comes after the parameter lines, keeping them attached to their
            // statement.
            sb.Append(opts.NewLine);
        }
        return sb.ToString().TrimEnd() + (sb.Length > 0 ? opts.NewLine : string.Empty);
    }

    /// <summary>
    /// Representa un valor de parámetro como literal SQL, solo para la revisión
    /// visual: los tipos no enumerados caen al formato culture-invariant de su
    /// <see cref="IFormattable"/> o a su <c>ToString</c>.
    /// </summary>
    public static string DescribeParameter(object? value) => value switch
    {
        null => "NULL",
        string s => "'" + s + "'",
        byte[] bytes => "X'" + Convert.ToHexString(bytes) + "'",
        bool b => b ? "TRUE" : "FALSE",
        DateOnly d => "DATE '" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'",
        TimeOnly t => "TIME '" + t.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "'",
        DateTime dt => "TIMESTAMP '" + dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Separa <paramref name="text"/> en sus líneas, tratando <c>\r</c> y
    /// <c>\n</c> como separadores y descartando las líneas vacías.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Renders with default options, so no wrapping.
    /// </summary>
    public override string ToString() => ToScript();
}
