using MibeTo.AppAnalysis.Model;

namespace MibeTo.Reports;

/// <summary>
/// Textos en español de las reglas y restricciones del diccionario DB2, con
/// una única redacción para todos los que los muestran.
/// </summary>
internal static class DictionaryRuleText
{
    /// <summary>Clase legible de una restricción.</summary>
    internal static string Clase(ConstraintKind kind) => kind switch
    {
        ConstraintKind.PrimaryKey => "Llave primaria",
        ConstraintKind.Unique => "Única",
        ConstraintKind.ForeignKey => "Llave foránea",
        ConstraintKind.Check => "Comprobación",
        _ => "Otra",
    };

    /// <summary>
    /// Qué controla la restricción: para una llave foránea, la relación
    /// completa (columnas, tabla referenciada y reglas de borrado y
    /// actualización); para otras, las columnas o la cláusula CHECK.
    /// </summary>
    internal static string Detalle(ConstraintInfo constraint)
    {
        ArgumentNullException.ThrowIfNull(constraint);

        // A CHECK constraint shows only its clause, and a null clause gives an empty text.
        if (constraint.Kind == ConstraintKind.Check)
        {
            return constraint.CheckClause ?? string.Empty;
        }

        // Primary key, unique and unknown kinds show just their column list.
        if (constraint.Kind != ConstraintKind.ForeignKey)
        {
            return constraint.Columns ?? string.Empty;
        }

        var partes = new List<string>(4);
        // Empty parts are left out so no stray separator or arrow appears. Columns "A" and table
        // "T" alone give "A → T".
        if (!string.IsNullOrEmpty(constraint.Columns))
        {
            partes.Add(constraint.Columns);
        }

        if (!string.IsNullOrEmpty(constraint.ReferencedTable))
        {
            partes.Add($"→ {constraint.ReferencedTable}");
        }

        if (!string.IsNullOrEmpty(constraint.DeleteRule))
        {
            partes.Add($"ON DELETE {constraint.DeleteRule}");
        }

        if (!string.IsNullOrEmpty(constraint.UpdateRule))
        {
            partes.Add($"ON UPDATE {constraint.UpdateRule}");
        }

        return string.Join(" · ", partes);
    }

    /// <summary>Cuándo se ejecuta un disparador, ya compuesto: «BEFORE UPDATE FOR EACH ROW».</summary>
    internal static string Cuando(TriggerInfo trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);

        // Empty parts are skipped so no double spaces appear. If every part is empty, the result
        // is an empty string.
        return string.Join(
            " ",
            new[] { trigger.Timing, trigger.Event, trigger.Granularity }
                .Where(p => !string.IsNullOrEmpty(p)));
    }

    /// <summary>Sí/No.</summary>
    internal static string SiNo(bool valor) => valor ? "Sí" : "No";
}
