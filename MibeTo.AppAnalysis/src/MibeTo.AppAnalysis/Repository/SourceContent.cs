using System.Security.Cryptography;
using System.Text;

namespace MibeTo.AppAnalysis.Repository;

/// <summary>
/// El texto de un miembro fuente tal como se guarda en la capa de contenido: indexado por su hash,
/// de modo que el mismo texto en dos bibliotecas o en dos instantáneas es una sola fila.
/// </summary>
public sealed record SourceContent
{
    /// <summary>SHA-256 del texto, en hexadecimal.</summary>
    public required string Hash { get; init; }

    public required string Text { get; init; }

    public int Lines { get; init; }

    public int? Ccsid { get; init; }

    /// <summary>El contenido de un texto con sus líneas separadas por <c>\n</c>.</summary>
    public static SourceContent From(string text, int? ccsid = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new SourceContent
        {
            Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
            Text = text,
            Lines = text.Length == 0 ? 0 : text.Count(c => c == '\n') + 1,
            Ccsid = ccsid,
        };
    }
}
