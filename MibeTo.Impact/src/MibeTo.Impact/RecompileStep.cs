using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>Un programa a recompilar y el comando CL que lo hace.</summary>
public sealed record RecompileStep(AffectedProgram Program, string Command, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Always read from the program, so a step never holds its own name.
    /// </summary>
    public string QualifiedName => Program.QualifiedName;
}
