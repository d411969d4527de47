namespace MibeTo.AppAnalysis.Graph;

/// <summary>
/// The shape of the library function graph.
/// </summary>
public enum GraphShape
{
    /// <summary>
    /// Physical file, its logical files and everything that uses them.
    /// </summary>
    FileHierarchy,

    /// <summary>
    /// Starting program, calls and logical or physical files it uses.
    /// </summary>
    CallTree,

    /// <summary>
    /// Physical files and their connecting logical files.
    /// </summary>
    EntityRelationship,
}
