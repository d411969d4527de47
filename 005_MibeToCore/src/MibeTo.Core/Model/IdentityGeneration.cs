namespace MibeTo.Core.Model;

public enum IdentityGeneration
{
    None,
    Always,
    ByDefault
}
