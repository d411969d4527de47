using MibeTo.Core.Model;

namespace MibeTo.Compare;

/// <summary>
/// Ordena tablas por sus llaves foráneas: cada tabla padre antes que sus hijas. Las
/// referencias a tablas fuera del conjunto, a sí misma o en ciclo no imponen orden;
/// por lo demás se conserva el orden de entrada.
/// </summary>
public static class DependencySorter
{
    /// <summary>
    /// Depth-first walk that adds each table after its parents. For example, input [B, A] where B
    /// has a foreign key to A gives [A, B]. With no foreign keys, the input order is kept.
    /// </summary>
    public static List<TableDefinition> Sort(IEnumerable<TableDefinition> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);

        var list = tables.ToList();
        var sorted = new List<TableDefinition>(list.Count);
        var seen = new HashSet<TableDefinition>();

        foreach (var table in list)
        {
            Visit(table);
        }
        return sorted;

        void Visit(TableDefinition table)
        {
            // Una tabla ya vista está colocada o en curso (ciclo): no se vuelve a visitar.
            if (!seen.Add(table))
            {
                return;
            }
            foreach (var fk in table.ForeignKeys)
            {
                // A self-reference is skipped here, so a table never waits on itself.
                foreach (var parent in list.Where(p => !ReferenceEquals(p, table) && References(fk, table, p)))
                {
                    Visit(parent);
                }
            }
            sorted.Add(table);
        }
    }

    /// <summary>
    /// An empty ReferencedLibrary means the child's own library. Table and library names compare
    /// ignoring case.
    /// </summary>
    private static bool References(ForeignKeyDefinition fk, TableDefinition child, TableDefinition parent) =>
        string.Equals(fk.ReferencedTable, parent.Name, StringComparison.OrdinalIgnoreCase)
        && string.Equals(string.IsNullOrWhiteSpace(fk.ReferencedLibrary) ? child.Library : fk.ReferencedLibrary,
                         parent.Library, StringComparison.OrdinalIgnoreCase);
}
