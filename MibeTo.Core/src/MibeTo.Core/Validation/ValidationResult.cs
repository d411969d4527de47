namespace MibeTo.Core.Validation;

/// <summary>
/// Sección del diseñador visual a la que pertenece una advertencia de validación.
/// </summary>
public enum DesignerSection
{
    General,
    Columns,
    PrimaryKey,
    Unique,
    ForeignKeys,
    Checks,

    /// <summary>Índices.</summary>
    Indexes
}

/// <summary>Un aviso de validación: gravedad, texto, elemento al que se refiere y sección del diseñador.</summary>
public sealed record ValidationMessage(
    ValidationSeverity Severity,
    string Text,
    string? Target,
    DesignerSection Section)
{
    public static ValidationMessage Error(string text, string? target = null, DesignerSection section = DesignerSection.General) =>
        new(ValidationSeverity.Error, text, target, section);

    public static ValidationMessage Warning(string text, string? target = null, DesignerSection section = DesignerSection.General) =>
        new(ValidationSeverity.Warning, text, target, section);

    public static ValidationMessage Info(string text, string? target = null, DesignerSection section = DesignerSection.General) =>
        new(ValidationSeverity.Info, text, target, section);

    /// <summary>
    /// Without a target the brackets are left out: "Error: text" versus "Error [COL1]: text".
    /// </summary>
    public override string ToString() => Target is null ? $"{Severity}: {Text}" : $"{Severity} [{Target}]: {Text}";
}

/// <summary>Todos los avisos de una validación, en el orden en que se encontraron.</summary>
public sealed class ValidationResult
{
    private readonly List<ValidationMessage> _messages = [];

    /// <summary>
    /// This is the live list seen read-only, so callers see later additions but can only add
    /// through Add.
    /// </summary>
    public IReadOnlyList<ValidationMessage> Messages => _messages;

    /// <summary>Hay al menos un error bloqueante.</summary>
    public bool HasErrors => _messages.Any(m => m.Severity == ValidationSeverity.Error);

    public void Add(ValidationMessage message)
    {
        // Null is rejected, so Messages never holds a null entry and HasErrors can read Severity
        // without checks.
        ArgumentNullException.ThrowIfNull(message);
        _messages.Add(message);
    }
}
