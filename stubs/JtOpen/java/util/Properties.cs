// Stand-in for java.util.Properties: string keys and values handed to a JDBC driver.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.util;

public class Properties
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <returns>The previous value, or null.</returns>
    public object setProperty(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);
        _values.TryGetValue(key, out string previous);
        _values[key] = value;
        return previous;
    }

    public string getProperty(string key) => _values.TryGetValue(key, out string value) ? value : null;
}
