/*
 * Marks a routine as either a stored procedure or a function.
 */
namespace MibeTo.Core.Model;

public enum RoutineKind
{
    Procedure,
    Function
}
