// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the licence setting that QuestPdfSetup makes. It only stores the value.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings: the licence type the caller declares.</summary>
public static class Settings
{
    /// <summary>The licence type declared by the application; stored, nothing more.</summary>
    public static LicenseType? License { get; set; }
}
