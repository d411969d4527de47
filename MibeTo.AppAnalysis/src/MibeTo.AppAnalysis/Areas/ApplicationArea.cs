namespace MibeTo.AppAnalysis.Areas;

/// <summary>
/// Rule that attaches an object to an application area. The value is compared without
/// distinguishing case, against the library or against the name of the object depending on
/// the kind of rule.
/// </summary>
public sealed record AreaRule
{
    public AreaRule(AreaRuleKind Kind, string Value)
    {
        this.Kind = Kind;
        this.Value = Value;
    }

    public AreaRuleKind Kind { get; init; }

    public string Value { get; init; }

    public void Deconstruct(out AreaRuleKind Kind, out string Value)
    {
        Kind = this.Kind;
        Value = this.Value;
    }
    
    /// <summary>
    /// Establishes if an object is attached to the area.
    /// </summary>
    public bool Matches(string library, string name) =>
        Kind switch
        {
            AreaRuleKind.NamePrefix => name.StartsWith(Value, StringComparison.OrdinalIgnoreCase),
            AreaRuleKind.Library => library.Equals(Value, StringComparison.OrdinalIgnoreCase),
            AreaRuleKind.ExactName => name.Equals(Value, StringComparison.OrdinalIgnoreCase),
            AreaRuleKind.Wildcard => Comodin(name, Value),
            _ => false,
        };

    /// <summary>
    /// Only the asterisk is special. "PGM*X" becomes "^PGM.*X$" and "*" alone becomes "^.*$", which
    /// matches any name. Matching ignores case, and after one second it throws
    /// RegexMatchTimeoutException instead of returning.
    /// </summary>
    private static bool Comodin(string nombre, string patron)
    {
        // Only the asterisk acts as a wildcard; the rest of the pattern is escaped.
        string regex = "^" + string.Join(".*", patron.Split('*').Select(System.Text.RegularExpressions.Regex.Escape)) + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(
            nombre, regex,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));
    }
}

/// <summary>
/// An application area: a unit of the analysis defined by the user, with the rules that
/// assign each object to it.
/// </summary>
public sealed record ApplicationArea
{
    /// <summary>
    /// Gets the name of the application area.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the description of the application area.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the color of the application area.
    /// </summary>
    public string? Color { get; init; }

    /// <summary>
    /// Gets the order of the area.
    /// </summary>
    public int Order { get; init; }

    /// <summary>
    /// Gets the rules that attach objects to the application area.
    /// </summary>
    public IReadOnlyList<AreaRule> Rules { get; init; } = [];

    /// <summary>
    /// True when any rule matches. An area with no rules never contains an object, so its objects
    /// land in the unassigned record.
    /// </summary>
    public bool Contains(string library, string name) =>
        Rules.Any(r => r.Matches(library, name));
}
