namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Kind of a relationship observed between two programs.
/// </summary>
public enum ProgramLinkKind
{
    Call,
    ServiceProgram,
    ProcedureExport,
    ProcedureImport,
    Program = Call,
    Procedure = ProcedureImport,
    ExportedProcedure = ProcedureExport,
}
