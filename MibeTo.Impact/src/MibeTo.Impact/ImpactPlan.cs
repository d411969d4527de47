using MibeTo.DdlGenerator;
using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Options for building an <see cref="ImpactPlan"/>.
/// </summary>
public sealed class ImpactPlanOptions
{
    /// <summary>Library the previous object is saved in.</summary>
    public string BackupLibrary { get; init; } = "IARES";

    /// <summary>The <c>QDDSSRC</c>-style source file that carries the DDS.</summary>
    public string DdsSourceFile { get; init; } = "QDDSSRC";

    /// <summary>Date of the backup; today by default.</summary>
    public DateOnly BackupDate { get; init; } = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Whether the plan includes the substitute logical file.</summary>
    public bool IncludeSubstitute { get; init; }
}

/// <summary>
/// One step of the plan, in the order it has to run.
/// </summary>
/// <param name="Number">
/// The step's number, or <c>null</c> when the step is only information.
/// </param>
/// <param name="Title">What the step does, as a short sentence.</param>
/// <param name="Detail">Why it is necessary and, for the risky ones, what can go with it.</param>
/// <param name="Severity">How severe the risk this step addresses is.</param>
public sealed record ImpactPlanStep(
    int? Number,
    string Title,
    string Detail,
    ImpactSeverity Severity = ImpactSeverity.None)
{
    /// <summary>Resource key of the brush that marks the step's severity.</summary>
    public string BrushKey => Severity switch
    {
        ImpactSeverity.Destructive => "DravonixRojo",
        ImpactSeverity.FormatChange => "DravonixAmbar",
        _ => "DravonixTextoTenue"
    };

    /// <summary>
    /// The step's number as text.
    /// </summary>
    /// <returns><c>"!"</c> when <see cref="Number"/> is null.</returns>
    public string NumberText => Number?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "!";
}

/// <summary>
/// The plan that applies an impacting change, as something a person can act on.
/// </summary>
/// <param name="Steps">The steps, in the order they have to be carried out.</param>
/// <param name="Script">The backup and data-movement statements.</param>
/// <param name="Substitute">The substitute logical file, or <c>null</c> when there is none.</param>
/// <param name="Recompiles">
/// One step per program the report found depending on the file, with the exact command to
/// give on the IBM i host. Empty when the change touches no programs.
/// </param>
public sealed record ImpactPlan(
    IReadOnlyList<ImpactPlanStep> Steps,
    DdlScript Script,
    SubstituteLogical? Substitute,
    IReadOnlyList<RecompileStep> Recompiles);
