// Stand-in for com.ibm.as400.access.ConvTableDoubleMap, the base of JTOpen's double-byte
// CCSID conversion tables (ConvTable835 in brimefen derives from it). Nothing of it is called
// beyond its constructor.
namespace com.ibm.as400.access;

public abstract class ConvTableDoubleMap
{
    /// <summary>
    /// The constructor takes no arguments, unlike JTOpen's, which takes the CCSID and both
    /// conversion maps.
    /// </summary>
    protected ConvTableDoubleMap() { }
}
