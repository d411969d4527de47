namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Represents the metadata of a database trigger defined for a specific table. 
/// Triggers execute automatically in response to specific events, such as INSERT, UPDATE, or DELETE operations.
/// </summary>
public sealed record TriggerInfo
{
    /// <summary>
    /// The name of the IBM Db2 for i library (schema) containing the object.
    /// </summary>
    /// <example>MYAPPLIB</example>
    public required string Library { get; init; }

    /// <summary>
    /// The name of the physical or logical file (table or view) that owns or is associated with the trigger.
    /// </summary>
    /// <example>LIBRARIAN</example>
    public required string File { get; init; }

    /// <summary>
    /// The system-assigned or user-defined name of the trigger.
    /// </summary>
    /// <example>TRG_LIB_INSERT</example>
    public required string Name { get; init; }

    /// <summary>
    /// When the trigger program executes relative to the triggering operation. 
    /// Valid values: BEFORE, AFTER, INSTEAD OF.
    /// </summary>
    /// <example>AFTER</example>
    public string? Timing { get; init; }

    /// <summary>
    /// The database modification operation that activates the trigger. 
    /// Valid values: INSERT, UPDATE, DELETE.
    /// </summary>
    /// <example>INSERT</example>
    public string? Event { get; init; }

    /// <summary>
    /// The execution frequency of the trigger body. 
    /// Valid values: ROW (executes once per affected row), STATEMENT (executes once per SQL statement).
    /// </summary>
    /// <example>ROW</example>
    public string? Granularity { get; init; }

    /// <summary>
    /// The name of the external program or SQL routine that implements the business logic executed when the trigger fires.
    /// </summary>
    /// <example>PGM_AUDIT_LOGGER</example>
    public string? Program { get; init; }

    /// <summary>
    /// Indicates whether the trigger is currently active and enforced by the database (<c>true</c>), or disabled (<c>false</c>).
    /// </summary>
    /// <example>true</example>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// The full text of the generated SQL CREATE TRIGGER command, capturing the complete condition expressions and trigger definition.
    /// </summary>
    /// <example>CREATE TRIGGER TRG_LIB_INSERT AFTER INSERT ON LIB/LIBRARIAN FOR EACH ROW CALL PGM_AUDIT_LOGGER</example>
    public string? Text { get; init; }
}
