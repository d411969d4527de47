/*
 * Lists Db2 transaction isolation levels, from None (value 0) up to Serializable.
 */
namespace MibeTo.Core.Connections;

public enum Db2IsolationLevel
{
    None,
    ReadUncommitted,
    ReadCommitted,
    RepeatableRead,
    Serializable
}
