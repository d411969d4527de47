using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MibeTo.Core.Naming;
using MibeTo.Core.Localization;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Validation;

namespace MibeTo.DataEditor.Sql;

/// <summary>
/// Filtro del editor con dos modos combinables: condiciones por campo y
/// texto libre con par&#xE1;metros, traducido aquí a DB2 SQL con
/// marcadores posicionales.
/// </summary>
public sealed class DataFilter
{
    /// <summary>Condiciones estructuradas, combinadas con <c>AND</c>.</summary>
    public List<FilterCondition> Conditions { get; } = [];

    /// <summary>
    /// Condici&#xF3;n libre en SQL (texto libre). Los marcadores <c>?</c> toman sus
    /// valores de <see cref="FreeTextValues"/>.
    /// </summary>
    public string? FreeText { get; set; }

    /// <summary>Valores de los marcadores <c>?</c> de <see cref="FreeText"/>, en orden.</summary>
    public List<string> FreeTextValues { get; } = [];

    /// <summary><c>true</c> cuando no hay ninguna condici&#xF3;n que aplicar.</summary>
    public bool IsEmpty =>
        !Conditions.Any(c => c.IsEnabled) && string.IsNullOrWhiteSpace(FreeText);

    // ---- generaci&#xF3;n ------------------------------------------------------------------------

    /// <summary>Genera el WHERE con sus par&#xE1;metros y los errores encontrados.</summary>
    public FilterBuildResult Build(string? alias = null)
    {
        if (IsEmpty) return FilterBuildResult.None;

        var errores = new List<string>();
        var parametros = new List<object?>();
        var fragmentos = new List<string>();

        foreach (var condicion in Conditions.Where(c => c.IsEnabled))
        {
            var fragmento = BuildCondition(condicion, alias, parametros, errores);
            if (fragmento is not null) fragmentos.Add(fragmento);
        }

        if (!string.IsNullOrWhiteSpace(FreeText))
        {
            // Free text is built after the structured conditions so its parameters are appended
            // after theirs, matching the order of the `?` markers in the joined string.
            var fragmento = BuildFreeText(parametros, errores);
            if (fragmento is not null) fragmentos.Add(fragmento);
        }

        // A single error discards the whole filter: no partial WHERE and no parameters are
        // returned, so the caller never runs a weaker query than the one requested.
        if (errores.Count > 0)
            return new FilterBuildResult(false, null, [], errores);

        // Cada fragmento lleva sus propios par&#xE9;ntesis &#x2014;o es un predicado at&#xF3;mico&#x2014;:
        // AND no ata con OR y los par&#xE1;metros siguen su orden en la cadena.
        return fragmentos.Count == 0
            ? FilterBuildResult.None
            : new FilterBuildResult(true, string.Join(" AND ", fragmentos), parametros, []);
    }

    private static string? BuildCondition(
        FilterCondition condicion, string? alias, List<object?> parametros, List<string> errores)
    {
        var field = condicion.Field;
        var column = Column(field.Name, alias);

        // Los operadores de nulidad se evalúan antes que las comparaciones con valor:
        // sustituyen al valor (incluso si llegara informado) y no necesitan conversión.
        switch (condicion.Operator)
        {
            case FilterOperator.IsNull:
            case FilterOperator.IsNotNull:
                // A non-nullable column is reported as an error instead of producing a predicate
                // that can never match.
                if (!field.IsNullable)
                {
                    errores.Add(Textos.T("Ed.Filtro.NoAdmiteNulos", field.Name));
                    return null;
                }
                return condicion.Operator == FilterOperator.IsNull
                    ? $"{column} IS NULL" : $"{column} IS NOT NULL";
        }

        // This check runs after the null operators, so IS NULL and IS NOT NULL are still allowed
        // on LOB columns.
        if (field.Category == FieldEditCategory.LargeObject)
        {
            errores.Add(Textos.T("Ed.Filtro.NoSobreLob", field.Name, field.TypeDescription));
            return null;
        }

        switch (condicion.Operator)
        {
            case FilterOperator.Contains:
            case FilterOperator.StartsWith:
            case FilterOperator.EndsWith:
                if (field.Category != FieldEditCategory.Text)
                {
                    errores.Add(Textos.T("Ed.Filtro.SoloTexto", field.Name, field.TypeDescription));
                    return null;
                }
                // `*` becomes the LIKE wildcard and the operator adds the outer `%`. For example,
                // StartsWith "ab*c" gives "ab%c%". A null value gives "%%" for Contains.
                var raw = (condicion.Value ?? string.Empty).Replace('*', '%');
                parametros.Add(condicion.Operator switch
                {
                    FilterOperator.Contains => "%" + raw + "%",
                    FilterOperator.StartsWith => raw + "%",
                    _ => "%" + raw,
                });
                // LIKE sobre CHAR(n) compara por su longitud completa y los espacios
                // de relleno rompen un '*abcd': para "termina en" se recorta la columna.
                return condicion.Operator == FilterOperator.EndsWith
                    ? $"RTRIM({column}) LIKE ?" : $"{column} LIKE ?";

            case FilterOperator.Between:
                var desde = ParseValue(field, condicion.Value, errores);
                if (desde is null) return null;
                var hasta = ParseValue(field, condicion.Value2, errores);
                if (hasta is null) return null;
                // Both limits are parsed before either is added, so the two parameters always go
                // in the same order as `BETWEEN ? AND ?`. If the first limit fails, the second is
                // not parsed and only one error is reported.
                parametros.Add(desde.Value.Value);
                parametros.Add(hasta.Value.Value);
                return $"{column} BETWEEN ? AND ?";

            default:
                var valor = ParseValue(field, condicion.Value, errores);
                if (valor is null) return null;
                parametros.Add(valor.Value.Value);
                var simbolo = condicion.Operator switch
                {
                    FilterOperator.Equals => "=",
                    FilterOperator.NotEquals => "<>",
                    FilterOperator.Greater => ">",
                    FilterOperator.GreaterOrEqual => ">=",
                    FilterOperator.Less => "<",
                    _ => "<=",
                };
                return $"{column} {simbolo} ?";
        }
    }

    /// <summary>
    /// Returns null only when parsing fails. A successful parse that yields a null value still
    /// comes back in a box, so callers can tell the two cases apart.
    /// </summary>
    private static ValueBox? ParseValue(EditableField field, string text, List<string> errores)
    {
        // Se reutiliza la conversión de edición: mismas reglas (decimales con coma,
        // longitud, números con signo...) y el mismo texto de error.
        var parse = FieldValueParser.Parse(new EditableField
        {
            Name = field.Name, SystemName = field.SystemName, DataType = field.DataType,
            Length = field.Length, Scale = field.Scale, Ccsid = field.Ccsid,
            IsNullable = field.IsNullable, UppercaseInput = field.UppercaseInput,
        }, text, false);

        if (!parse.Ok)
        {
            // Falls back to a generic message when the parser gives no error text.
            errores.Add(parse.Error ?? Textos.T("Ed.Filtro.ValorInvalido", field.Name));
            return null;
        }
        return new ValueBox(parse.Value);
    }

    private string? BuildFreeText(List<object?> parametros, List<string> errores)
    {
        var sql = FreeText!.Trim();

        // No es un parser de SQL: vale para avisar de los errores tontos, no para
        // defender la base de un administrador que decide escribir DROP TABLE.
        if (sql.Contains(';', StringComparison.Ordinal) ||
            sql.Contains("--", StringComparison.Ordinal) ||
            sql.Contains("/*", StringComparison.Ordinal))
        {
            errores.Add(Textos.T("Ed.Filtro.TextoPeligroso"));
            return null;
        }

        var marcadores = sql.Count(c => c == '?');
        // The count covers every `?` in the text, and each one must have exactly one value in
        // FreeTextValues.
        if (marcadores != FreeTextValues.Count)
        {
            errores.Add(Textos.T("Ed.Filtro.MarcadoresDescuadran", marcadores, FreeTextValues.Count));
            return null;
        }

        // Sin contexto de columna no se puede caracterizar el valor: se infiere su natural.
        foreach (var valor in FreeTextValues) parametros.Add(InferValue(valor));

        // Par&#xE9;ntesis propios: el texto libre puede ser un <c>OR</c>, que sin ellos
        // romper&#xED;a todo lo que viene detr&#xE1;s.
        return $"({sql})";
    }

    /// <summary>
    /// Infiere el tipo natural de un texto libre: entero, decimal o fecha
    /// (<c>yyyy-MM-dd</c>); en otro caso, cadena.
    /// </summary>
    public static object InferValue(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var trimmed = text.Trim();
        // A blank value becomes an empty string, never null.
        if (trimmed.Length == 0) return string.Empty;

        // The order matters. Integers are tried first, so "42" stays a long. A value too large for
        // long, or "12.5", falls through to decimal. With the invariant culture, "1,000" is read
        // as the decimal 1000.
        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var entero))
            return entero;
        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var decimal_))
            return decimal_;
        if (DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var fecha))
            return fecha;

        return trimmed;
    }

    /// <summary>Descripci&#xF3;n humana del filtro, para mostrar al DBA.</summary>
    public string Describe()
    {
        // Shows the raw texts as typed, without conversion, and leaves out FreeTextValues.
        if (IsEmpty) return Textos.T("Ed.Filtro.Vacio");

        var sb = new StringBuilder();
        foreach (var c in Conditions.Where(c => c.IsEnabled))
        {
            if (sb.Length > 0) sb.Append(" AND ");
            sb.Append(c.Field.Name).Append(' ').Append(Symbol(c.Operator));
            if (c.NeedsValue)
            {
                sb.Append(' ').Append(c.Value);
                if (c.NeedsSecondValue) sb.Append(" AND ").Append(c.Value2);
            }
        }
        if (!string.IsNullOrWhiteSpace(FreeText))
        {
            if (sb.Length > 0) sb.Append(" AND ");
            sb.Append('(').Append(FreeText.Trim()).Append(')');
        }
        return sb.ToString();
    }

    private static string Symbol(FilterOperator op) => op switch
    {
        FilterOperator.Equals => "=",
        FilterOperator.NotEquals => "<>",
        FilterOperator.Greater => ">",
        FilterOperator.GreaterOrEqual => ">=",
        FilterOperator.Less => "<",
        FilterOperator.LessOrEqual => "<=",
        FilterOperator.Contains => "CONTIENE",
        FilterOperator.StartsWith => "EMPIEZA POR",
        FilterOperator.EndsWith => "TERMINA EN",
        FilterOperator.IsNull => "ES NULO",
        FilterOperator.IsNotNull => "NO ES NULO",
        _ => "ENTRE",
    };

    /// <summary>
    /// The column name is quoted but the alias is used exactly as given.
    /// </summary>
    private static string Column(string name, string? alias) =>
        alias is null ? Db2Identifier.Quote(name) : $"{alias}.{Db2Identifier.Quote(name)}";

    /// <summary>
    /// Wraps the parsed value so that null can mean "parse failed" while a parsed null stays valid.
    /// </summary>
    private readonly record struct ValueBox(object? Value);
}

/// <summary>Criterio de ordenaci&#xF3;n.</summary>
public sealed record SortColumn(string Field, bool Descending = false);
