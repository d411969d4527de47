namespace MibeTo.AppAnalysis.Model;

public enum ObjectUsage
{
    Unknown,
    Input,
    Output,
    InputOutput,
    Update,
}
