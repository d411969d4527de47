/*
 * Immutable outcome of one trial check, including whether clock tampering was detected.
 */
namespace MibeTo.Licensing;

public sealed record TrialEvaluation(
    bool IsActive,
    int DaysRemaining,
    DateOnly EndsOn,
    bool ClockTampered);
