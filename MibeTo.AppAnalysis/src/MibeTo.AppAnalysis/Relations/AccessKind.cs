/*
 * Combinable bit flags of access kinds; None, zero, means no access.
 */
namespace MibeTo.AppAnalysis.Relations;

[Flags]
public enum AccessKind
{
    None = 0,
    Input = 1,
    Output = 2,
    Update = 4,
    Delete = 8,
}
