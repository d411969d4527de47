/*
 * Distinguishes four table constraint kinds: primary key, unique, foreign key and check.
 */
namespace MibeTo.Core.Model;

public enum ConstraintKind
{
    PrimaryKey,
    Unique,
    ForeignKey,
    Check
}
