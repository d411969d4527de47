namespace MibeTo.AppAnalysis.Model;

public enum ObjectUsage
{
    Unknown,
    Input,
    Output,
    InputOutput,
    Update,

    /// <summary>
    /// A usage the compiler marks beyond input, output and update.
    /// </summary>
    Other,
}
