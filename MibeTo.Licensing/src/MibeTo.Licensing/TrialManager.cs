using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Security;

namespace MibeTo.Licensing;

/// <summary>
/// Gestiona el periodo de prueba: <see cref="TrialDays"/> días a partir
/// de la primera ejecución, el registro cifrado en disco y la detección
/// de manipulación del reloj.
/// </summary>
public sealed class TrialManager
{
    /// <summary>
    /// Example: if the first run is day D, the trial ends on D+14. On D+13 one day remains and it
    /// is active; on D+14 it is not.
    /// </summary>
    public const int TrialDays = 14;

    private readonly string _filePath;
    private readonly ISecretProtector _protector;
    private readonly IClock _clock;

    public TrialManager(ISecretProtector protector, IClock? clock = null, string? filePath = null)
    {
        _protector = protector;
        _clock = clock ?? new SystemClock();
        _filePath = filePath ?? AppPaths.TrialFile;
    }

    /// <summary>
    /// Evalúa la prueba. La primera llamada registra la fecha de inicio y
    /// devuelve la prueba por completo.
    /// </summary>
    public TrialEvaluation Evaluate(string machineId)
    {
        DateOnly today = _clock.Today;
        TrialRecord? record = Load();

        // A missing, unreadable or undecryptable record starts a new trial with all TrialDays.
        if (record is null)
        {
            record = new TrialRecord { FirstRun = today, LastSeen = today, MachineId = machineId };
            Save(record);
            return new TrialEvaluation(IsActive: true, DaysRemaining: TrialDays,
                EndsOn: today.AddDays(TrialDays), ClockTampered: false);
        }

        // Detección de manipulación del reloj.
        if (today < record.LastSeen)
        {
            // Going back even one day before LastSeen sets the flag and saves it. Correcting the
            // clock later does not clear it.
            record.ClockTampered = true;
            Save(record);
            return new TrialEvaluation(IsActive: false, DaysRemaining: 0,
                EndsOn: record.FirstRun.AddDays(TrialDays), ClockTampered: true);
        }

        // Once set, the flag stays until the file is deleted, for example through Reset.
        if (record.ClockTampered)
        {
            return new TrialEvaluation(IsActive: false, DaysRemaining: 0,
                EndsOn: record.FirstRun.AddDays(TrialDays), ClockTampered: true);
        }

        // LastSeen only moves forward here, because earlier dates returned above.
        record.LastSeen = today;
        Save(record);

        DateOnly endsOn = record.FirstRun.AddDays(TrialDays);
        // This can be negative after the end date, which is why DaysRemaining is clamped to zero.
        int remaining = endsOn.DayNumber - today.DayNumber;
        return new TrialEvaluation(IsActive: remaining > 0,
            DaysRemaining: Math.Max(0, remaining), EndsOn: endsOn, ClockTampered: false);
    }

    /// <summary>Reinicia la prueba. Solo se usa en desarrollo y tests.</summary>
    public void Reset()
    {
        // After this, the next Evaluate starts a fresh trial.
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }

    private TrialRecord? Load()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            string protectedJson = File.ReadAllText(_filePath);
            string? json = _protector.Unprotect(protectedJson);
            // A null from Unprotect is treated the same as a missing record.
            return json is null ? null : JsonSerializer.Deserialize<TrialRecord>(json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException)
        {
            // Registro corrupto o ilegible: se trata como reinicio de la prueba.
            return null;
        }
    }

    private void Save(TrialRecord record)
    {
        try
        {
            string json = JsonSerializer.Serialize(record);
            // If Protect returns null, nothing is written, and the next run starts without a
            // record.
            string? protectedJson = _protector.Protect(json);
            if (protectedJson is null)
            {
                return;
            }

            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_filePath, protectedJson);
            AppPaths.RestrictToCurrentUser(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin permisos de escritura la prueba arrancaría siempre —
            // prefiero eso a bloquear la aplicación en arranque.
        }
    }
}
