/*
 * Origin of an object: DDS, SQL, or Unknown, the default zero value.
 */
namespace MibeTo.AppAnalysis.Model;

public enum ObjectOrigin
{
    Unknown,
    Dds,
    Sql,
}
