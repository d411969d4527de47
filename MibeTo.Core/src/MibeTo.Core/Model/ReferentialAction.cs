/*
 * Lists the five referential actions; NoAction is the default value 0.
 */
namespace MibeTo.Core.Model;

public enum ReferentialAction
{
    NoAction,
    Restrict,
    Cascade,
    SetNull,
    SetDefault
}
