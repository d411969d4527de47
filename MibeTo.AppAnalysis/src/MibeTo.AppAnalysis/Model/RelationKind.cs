/*
 * Kinds of relation; DependentFile is an alias sharing DatabaseDependent's value.
 */
namespace MibeTo.AppAnalysis.Model;

public enum RelationKind
{
    DatabaseDependent,
    View,
    Index,
    ForeignKey,
    SharedFormat,
    Trigger,
    Inferred,
    DependentFile = DatabaseDependent,
}
