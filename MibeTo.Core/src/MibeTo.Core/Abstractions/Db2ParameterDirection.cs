/*
 * Says whether a procedure parameter is sent, returned, or both.
 */
namespace MibeTo.Core.Abstractions;

public enum Db2ParameterDirection
{
    Input,
    Output,
    InputOutput
}
