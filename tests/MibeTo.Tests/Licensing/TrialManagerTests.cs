/*
 * Tests the trial period. Each simulated day builds a fresh TrialManager with a fixed clock over
 * the same protected file in a temporary folder. The first evaluation starts the trial, later ones
 * count days from it, and a day earlier than one already seen ends the trial permanently.
 */
using MibeTo.Licensing;
using Xunit;

namespace MibeTo.Tests.Licensing;

public sealed class TrialManagerTests : IDisposable
{
    /// <summary>
    /// Start day of the trial; every test measures its days from here.
    /// </summary>
    private static readonly DateOnly Day0 = new(2025, 3, 1);
    private readonly TempDir _dir = new();
    private readonly Base64Protector _protector = new();

    public void Dispose() => _dir.Dispose();

    // Cada arranque de la aplicación es un TrialManager nuevo sobre el mismo fichero.
    private TrialEvaluation EvaluateOn(DateOnly today) =>
        new TrialManager(_protector, new FixedClock(today), _dir.File("trial.dat")).Evaluate("EQUIPO-1");

    [Fact]
    public void Trial_starts_on_first_run_and_counts_days_left()
    {
        TrialEvaluation first = EvaluateOn(Day0);
        // Day 0 reports all TrialDays remaining and an end of Day0 plus 14. On day 5 the test
        // expects 9 left, so 14 − 5 = 9 and TrialDays is 14.
        Assert.Equal(new TrialEvaluation(true, TrialManager.TrialDays, Day0.AddDays(14), false), first);

        TrialEvaluation later = EvaluateOn(Day0.AddDays(5));
        Assert.Equal(new TrialEvaluation(true, 9, Day0.AddDays(14), false), later);
        // The stored file must not show its field names as plain text.
        Assert.DoesNotContain("FirstRun", File.ReadAllText(_dir.File("trial.dat")));
    }

    /// <summary>
    /// Day 13 leaves 1 day; on day 14 and any later day the trial is inactive with 0 left, and no
    /// tampering is flagged.
    /// </summary>
    [Theory]
    [InlineData(13, true, 1)]
    [InlineData(14, false, 0)]
    [InlineData(40, false, 0)]
    public void Trial_expires_after_its_days(int day, bool active, int left)
    {
        EvaluateOn(Day0);

        TrialEvaluation result = EvaluateOn(Day0.AddDays(day));

        Assert.Equal(active, result.IsActive);
        Assert.Equal(left, result.DaysRemaining);
        Assert.False(result.ClockTampered);
    }

    [Fact]
    public void Clock_set_back_ends_the_trial_for_good()
    {
        EvaluateOn(Day0);
        EvaluateOn(Day0.AddDays(3));

        // The file has already seen day 3, so evaluating on day 1 counts as the clock going back.
        TrialEvaluation setBack = EvaluateOn(Day0.AddDays(1));
        Assert.False(setBack.IsActive);
        Assert.True(setBack.ClockTampered);

        // Volver a poner la fecha buena no devuelve la prueba.
        TrialEvaluation restored = EvaluateOn(Day0.AddDays(4));
        Assert.False(restored.IsActive);
        Assert.True(restored.ClockTampered);
        Assert.Equal(0, restored.DaysRemaining);
    }
}
