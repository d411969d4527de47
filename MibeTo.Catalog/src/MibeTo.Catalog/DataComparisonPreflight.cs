/*
 * Holds a comparison plan with both record counts, server capabilities and an optional block
 * reason.
 */
using MibeTo.Compare.DataComparison;

namespace MibeTo.Catalog;

/// <summary>
/// CanRun needs a null Blocked and a runnable plan.
/// </summary>
public sealed record DataComparisonPreflight(DataComparisonPlan Plan, long SourceRecords, long TargetRecords, ServerCapabilities Capabilities, string? Blocked = null) { public bool CanRun => Blocked is null && Plan.CanRun; }
