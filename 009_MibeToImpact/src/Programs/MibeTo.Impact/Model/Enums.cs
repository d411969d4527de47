using System;

namespace MibeTo.Impact.Model;

[Flags]
public enum FileUsage
{
    Unknown = 0,
    Input   = 1,
    Output  = 2,
    Update  = 4,
}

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

public enum ProgramAction
{
    None,
    Recompile,
    Review,
    CannotRecompile,
    AlreadyBroken,
}

public enum SourceState
{
    Exact,
    Modified,
    Candidates,
    Missing,
}
