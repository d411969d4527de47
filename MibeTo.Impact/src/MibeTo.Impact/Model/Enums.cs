/*
 * Defines two impact scales with explicit values 0 to 2, so members can be compared by number.
 */
using System;

namespace MibeTo.Impact.Model;

public enum ImpactSeverity
{
    None          = 0,
    FormatChange  = 1,
    Destructive   = 2,
}

public enum ImpactLevel
{
    Green  = 0,
    Yellow = 1,
    Red    = 2,
}
