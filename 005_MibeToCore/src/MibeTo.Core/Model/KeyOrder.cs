namespace MibeTo.Core.Model;

public enum KeyOrder
{
    Ascending,
    Descending
}
