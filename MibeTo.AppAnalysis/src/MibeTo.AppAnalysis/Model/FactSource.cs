namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Origin of a fact of the model.
/// </summary>
public enum FactSource
{
    ProgramObject,
    Catalog,
    Source,
    EmbeddedSql,
    Inferred,

    /// <summary>
    /// The output file of a CL command (DSPPGMREF, DSPDBR, DSPFD).
    /// </summary>
    Command,
}
