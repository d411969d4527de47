/*
 * Chooses Db2 SQL naming or system naming; Sql is the default value 0.
 */
namespace MibeTo.Core.Connections;

public enum Db2NamingConvention
{
    Sql,
    System
}
