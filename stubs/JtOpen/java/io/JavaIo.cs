// Stand-in for java.io as IKVM exposes it: IOException and the byte streams of a socket.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.io;

public class IOException : java.lang.Exception
{
    public IOException(string message, System.Exception cause = null) : base(message, cause) { }
}

public abstract class InputStream
{
    /// <summary>Reads up to <paramref name="len"/> bytes; -1 at the end of the stream.</summary>
    public abstract int read(byte[] b, int off, int len);
}

public abstract class OutputStream
{
    public abstract void write(byte[] b);

    public virtual void flush() { }
}

/// <summary>The streams of a .NET stream (a socket's).</summary>
internal sealed class StreamInput(Stream stream) : InputStream
{
    public override int read(byte[] b, int off, int len)
    {
        try
        {
            int n = stream.Read(b, off, len);
            return n == 0 && len > 0 ? -1 : n;
        }
        catch (System.IO.IOException ex)
        {
            throw new IOException(ex.Message, ex);
        }
    }
}

internal sealed class StreamOutput(Stream stream) : OutputStream
{
    public override void write(byte[] b)
    {
        try
        {
            stream.Write(b, 0, b.Length);
        }
        catch (System.IO.IOException ex)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    public override void flush() => stream.Flush();
}
