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
}
