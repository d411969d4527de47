namespace MibeTo.Core.Model;

/// <summary>
/// Release de IBM i del sistema destino.
/// </summary>
public enum Db2Release
{
    Unknown,

    /// <summary>IBM i 7.3.</summary>
    V7R3 = 703,

    /// <summary>
    /// Values are version×100+release, so 7.4 is 704; numeric comparison orders releases.
    /// </summary>
    V7R4 = 704,
    V7R5 = 705,

    /// <summary>IBM i 7.6.</summary>
    V7R6 = 706
}
