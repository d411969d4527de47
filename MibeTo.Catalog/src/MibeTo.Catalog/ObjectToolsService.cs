using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Localization;
using MibeTo.Core.Naming;
using MibeTo.DataEditor.Objects;

namespace MibeTo.Catalog;

/// <summary>
/// Un fragmento de un espacio de usuario.
/// </summary>
public sealed record UserSpaceChunk(long Offset, string Hex, string Text);

/// <summary>
/// Utilidades de objetos: las áreas de datos —leídas de
/// <c>DATA_AREA_INFO</c>— y los espacios de usuario con su visor hexadecimal.
/// </summary>
public sealed class ObjectToolsService(IDb2Connection connection,
    ILogger? logger = null)
{
    private readonly IDb2Connection _connection = connection
        ?? throw new ArgumentNullException(nameof(connection));
    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    /// <summary>
    /// Áreas de datos de una biblioteca.
    /// </summary>
    public async Task<IReadOnlyList<DataAreaInfo>> ListDataAreasAsync(
        string library, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        const string sql = """
            SELECT * FROM QSYS2.DATA_AREA_INFO
             WHERE DATA_AREA_LIBRARY = ?
             ORDER BY DATA_AREA_NAME
            """;
        // The library is trimmed and upper-cased, so " qgpl " and "QGPL" give the same list.
        var result = await _connection.QueryAsync(
            sql, [library.Trim().ToUpperInvariant()], cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var onces = new List<DataAreaInfo>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            // A missing type is treated as *CHAR.
            var tipo = row.TryGetString("DATA_AREA_TYPE") ?? "*CHAR";
            // The first non-null column among character, decimal and logical values is used.
            var value = row.TryGetString("DATA_AREA_VALUE")
                ?? row.TryGetString("DECIMAL_DATA_AREA_VALUE")
                ?? row.TryGetString("LOGICAL_DATA_AREA_VALUE");
            onces.Add(new DataAreaInfo
            {
                Library = row.TryGetString("DATA_AREA_LIBRARY") ?? library,
                Name = row.TryGetString("DATA_AREA_NAME") ?? "?",
                RawType = tipo,
                Length = row.TryGetInt("LENGTH") ?? 0,
                Decimals = row.TryGetInt("DECIMAL_POSITIONS") ?? 0,
                Value = value,
                Text = row.TryGetString("TEXT_DESCRIPTION"),
            });
        }

        return onces;
    }

    /// <summary>
    /// Asigna valor a un área de datos ejecutando el mandato indicado.
    /// </summary>
    public async Task ChangeDataAreaAsync(string command,
        CancellationToken cancellationToken = default)
    {
        // The command text is executed as supplied, with no further checks.
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        await _connection.ExecuteCommandAsync(command, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Espacios de usuario (USRSPC) de una biblioteca, con su tamaño.
    /// </summary>
    public async Task<IReadOnlyList<UserSpaceInfo>> ListUserSpacesAsync(
        string library, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        const string sql = """
            SELECT OBJNAME, OBJSIZE, OBJTEXT
              FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*USRSPC')) X
             ORDER BY OBJNAME
            """;
        var result = await _connection.QueryAsync(
            sql, [library.Trim().ToUpperInvariant()], cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Every entry carries the normalised library name rather than the catalog's value.
        return [.. result.Rows.Select(row => new UserSpaceInfo(
            library.Trim().ToUpperInvariant(),
            row.TryGetString("OBJNAME") ?? "?",
            row.TryGetLong("OBJSIZE") ?? 0L,
            row.TryGetString("OBJTEXT")))];
    }

    /// <summary>
    /// Lee un tramo del espacio de usuario. El espacio puede superar 2 GB, por
    /// lo que no se materializa completo: se lee una ventana y se pagina.
    /// </summary>
    public async Task<IReadOnlyList<UserSpaceChunk>> ReadUserSpaceAsync(
        UserSpaceInfo space, long offset, int length,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(space);
        // The offset must be at least 0 and the length at least 1.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        // SUBSTR en HEX: el visor pide la ventana en hexadecimal, y leerla ya
        // transformada evita traer hasta 2 GB a memoria para mostrar una página.
        var sql = $"""
            SELECT HEX(SUBSTR(DATA_BINARY, {(offset + 1).ToString(CultureInfo.InvariantCulture)},
                              {length.ToString(CultureInfo.InvariantCulture)})) AS ODBHEX
              FROM TABLE(QSYS2.USER_SPACE(USER_SPACE => ?, USER_SPACE_LIBRARY => ?)) X
            """;
        try
        {
            var result = await _connection.QueryAsync(
                sql, [space.Name, space.Library],
                maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
            // No row returned means an empty page, not an error.
            if (result.Rows.Count == 0)
            {
                return [];
            }

            // A null HEX result becomes an empty string, and Split then returns no chunks.
            return Split(result.Rows[0].TryGetString("ODBHEX") ?? string.Empty, offset);
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudo leer el espacio de usuario {Espacio}",
                space.QualifiedName);
            // The exception is rethrown with a localised message, and the original is kept as the
            // inner exception.
            throw new Db2Exception(Textos.T("Obj.Usr.NoDisponible", ex.Message), ex);
        }
    }

    /// <summary>
    /// Divide bytes hexadecimales en filas de 16 bytes con su vista en texto
    /// EBCDIC. Separación pura para probarla sin base de datos.
    /// </summary>
    public static IReadOnlyList<UserSpaceChunk> Split(string hex, long baseOffset = 0)
    {
        ArgumentNullException.ThrowIfNull(hex);

        const int fila = 16;
        List<UserSpaceChunk> chunks = new();
        // Each row covers 32 hex digits, which is 16 bytes. Its offset is baseOffset plus i/2. For
        // example, 40 digits from base 32 give rows at 32 (16 bytes) and 48 (4 bytes). The last
        // row may be shorter.
        for (var i = 0; i < hex.Length; i += fila * 2)
        {
            var cifra = hex.Substring(i, Math.Min(fila * 2, hex.Length - i));
            chunks.Add(new UserSpaceChunk(
                baseOffset + i / 2, Espaciar(cifra), ComoTexto(cifra)));
        }

        return chunks;
    }

    private static string Espaciar(string hex)
    {
        var sb = new StringBuilder(hex.Length + hex.Length / 2);
        for (var i = 0; i < hex.Length; i += 2)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            // An odd trailing digit is still shown, on its own.
            sb.Append(hex, i, Math.Min(2, hex.Length - i));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Convierte pares hexadecimales en texto. Un espacio de usuario guarda lo
    /// que sus dueños meten, nunca un tipo conocido: se pinta EBCDIC de carácter
    /// y lo irrepresentable como '.'.
    /// </summary>
    private static string ComoTexto(string hex)
    {
        var sb = new StringBuilder(hex.Length / 2);
        // The loop stops before an odd trailing digit, so the text can be one character shorter
        // than the hex row.
        for (var i = 0; i + 1 < hex.Length; i += 2)
        {
            if (!byte.TryParse(hex.AsSpan(i, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var b))
            {
                // A pair that is not valid hex is shown as '.' instead of failing the whole row.
                sb.Append('.');
                continue;
            }

            sb.Append(EbcdicChar(b));
        }

        return sb.ToString();
    }

    /// <summary>
    /// EBCDIC letters are not contiguous, so each alphabet is mapped in three ranges. For example,
    /// 0xC1 is 'A', 0xD1 is 'J' and 0xE2 is 'S'. Any byte not listed, such as 0xE1, shows as '.'.
    /// </summary>
    private static char EbcdicChar(byte b) => b switch
    {
        >= 0x81 and <= 0x89 => (char)('a' + (b - 0x81)),
        >= 0x91 and <= 0x99 => (char)('j' + (b - 0x91)),
        >= 0xA2 and <= 0xA9 => (char)('s' + (b - 0xA2)),
        >= 0xC1 and <= 0xC9 => (char)('A' + (b - 0xC1)),
        >= 0xD1 and <= 0xD9 => (char)('J' + (b - 0xD1)),
        >= 0xE2 and <= 0xE9 => (char)('S' + (b - 0xE2)),
        >= 0xF0 and <= 0xF9 => (char)('0' + (b - 0xF0)),
        0x40 => ' ',
        0x4B => '.',
        0x4C => '<',
        0x4D => '(',
        0x4E => '+',
        0x50 => '&',
        0x5A => '!',
        0x5B => '$',
        0x5C => '*',
        0x5D => ')',
        0x5E => ';',
        0x60 => '-',
        0x61 => '/',
        0x6B => ',',
        0x6C => '%',
        0x6D => '_',
        0x6E => '>',
        0x6F => '?',
        0x7A => ':',
        0x7D => '\'',
        0x7E => '=',
        _ => '.',
    };

    /// <summary>
    /// Entrecomilla un identificador Db2.
    /// </summary>
    public static string Quote(string name) => Db2Identifier.Quote(name);
}
