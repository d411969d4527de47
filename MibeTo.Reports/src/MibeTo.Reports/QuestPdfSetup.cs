using QuestPDF.Infrastructure;

namespace MibeTo.Reports;

/// <summary>
/// Registers the QuestPDF license mode.
/// </summary>
public static class QuestPdfSetup
{
    private static readonly Lock Gate = new();
    private static bool _registered;

    /// <summary>Idempotent: register once per process.</summary>
    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        lock (Gate)
        {
            if (_registered)
            {
                return;
            }

            QuestPDF.Settings.License = LicenseType.Professional;
            _registered = true;
        }
    }
}
