namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Lo que admite y no admite un servidor, del mínimo al completo.
/// </summary>
public sealed record ServerCapabilities(bool SupportsIsDistinctFrom, bool SupportsHashSha256)
{
    /// <summary>
    /// Un servidor mínimo, sin IS DISTINCT FROM ni HASH_SHA256.
    /// </summary>
    public static ServerCapabilities Minimal { get; } = new(false, false);

    /// <summary>
    /// Un servidor completo, con IS DISTINCT FROM y HASH_SHA256.
    /// </summary>
    public static ServerCapabilities Full { get; } = new(true, true);
}
