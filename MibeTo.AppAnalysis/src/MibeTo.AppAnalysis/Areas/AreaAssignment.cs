using MibeTo.AppAnalysis.Model;

namespace MibeTo.AppAnalysis.Areas;

/// <summary>
/// Assignment of the objects to the application areas. It is deterministic: the same universe of
/// objects and the same areas produce the objects in the same order.
/// </summary>
public static class AreaAssignment
{
    /// <summary>
    /// Name of the record of the objects that no area covers.
    /// </summary>
    public const string Unassigned = "(sin área)";

    /// <summary>
    /// Assigns the objects to the areas. The dictionary contains one record by area, in the
    /// defined order and, at the end, the unassigned ones; an object attached to several areas
    /// appears in the record of each of them.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<AnalyzedObject>> Assign(
        IReadOnlyList<ApplicationArea> areas,
        IReadOnlyList<AnalyzedObject> objects)
    {
        ArgumentNullException.ThrowIfNull(areas);
        ArgumentNullException.ThrowIfNull(objects);

        Dictionary<string, List<AnalyzedObject>> result =
            new(StringComparer.OrdinalIgnoreCase);

        // Records are created in Order, then Name. Names ignore case, so areas whose names differ
        // only in case share one record.
        foreach (ApplicationArea area in areas.OrderBy(a => a.Order).ThenBy(a => a.Name, StringComparer.Ordinal))
        {
            result[area.Name] = new List<AnalyzedObject>();
        }

        // An area named like Unassigned, ignoring case, shares this record, and this line empties
        // it.
        result[Unassigned] = new List<AnalyzedObject>();

        foreach (AnalyzedObject objet in objects)
        {
            bool anyone = false;
            // This loop uses the given order, not the sorted one. An object matching several areas
            // is added to each of them.
            foreach (ApplicationArea area in areas)
            {
                if (!area.Contains(objet.Library, objet.Name))
                {
                    continue;
                }

                result[area.Name].Add(objet);
                anyone = true;
            }

            if (!anyone)
            {
                result[Unassigned].Add(objet);
            }
        }

        // The copy exposes the lists as read-only while keeping the case-insensitive lookup.
        return result.ToDictionary(p => p.Key, p => (IReadOnlyList<AnalyzedObject>)p.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the areas to which an object belongs, sorted by the order of definition. When it
    /// belongs to none, it returns the unassigned area.
    /// </summary>
    public static IReadOnlyList<string> AreasOf(
        IReadOnlyList<ApplicationArea> areas,
        string library,
        string name)
    {
        // OrderBy is stable, so areas with equal Order keep their input order, with no tie-break
        // by Name.
        List<string> result = areas
            .Where(a => a.Contains(library, name))
            .OrderBy(a => a.Order)
            .Select(a => a.Name)
            .ToList();

        // The result is never empty.
        return result.Count > 0 ? result : [Unassigned];
    }
}
