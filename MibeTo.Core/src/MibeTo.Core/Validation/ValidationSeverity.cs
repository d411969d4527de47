namespace MibeTo.Core.Validation;

/// <summary>
/// Declared in rising severity, so numeric comparison like &gt;= Warning works.
/// </summary>
public enum ValidationSeverity
{
    /// <summary>Dato informativo.</summary>
    Info,

    /// <summary>Advertencia.</summary>
    Warning,

    /// <summary>Error bloqueante.</summary>
    Error
}
