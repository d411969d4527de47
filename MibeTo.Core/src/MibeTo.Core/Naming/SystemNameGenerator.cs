using System.Globalization;

namespace MibeTo.Core.Naming;

/// <summary>
/// Genera nombres de sistema DB2 (columnas y object names reales) garantizando
/// unicidad dentro del alcance (tabla o library) y respetando el charset del sistema.
///
/// Por defecto emite nombres DB2-compatibles: el nombre lógico normalizado al
/// charset del sistema (hasta 10 caracteres) y, si colisiona, se mantiene la raíz
/// y se añade un sufijo numérico.
/// </summary>
public sealed class SystemNameGenerator
{
    private readonly HashSet<string> _used;
    private readonly SystemNameStrategy _strategy;

    public SystemNameGenerator(
        IEnumerable<string>? usedNames = null,
        SystemNameStrategy strategy = SystemNameStrategy.Db2Compatible)
    {
        // Blank names are dropped and lookups ignore case, so "abc" and "ABC" count as one name.
        _used = new HashSet<string>(
            (usedNames ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.OrdinalIgnoreCase);
        _strategy = strategy;
    }

    public IReadOnlyCollection<string> UsedNames => _used;

    /// <summary>Reserva un nombre existente (p.ej. al cargar un objeto del catálogo).</summary>
    public void Reserve(string name)
    {
        // Trimmed before storing, so " ABC " reserves ABC.
        if (!string.IsNullOrWhiteSpace(name)) _used.Add(name.Trim().ToUpperInvariant());
    }

    /// <summary>Libera un nombre (necesario cuando cambia el nombre lógico y se regenera).</summary>
    public void Release(string name)
    {
        if (!string.IsNullOrWhiteSpace(name)) _used.Remove(name.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Genera un nombre de sistema único a partir del lógico y lo reserva.
    /// </summary>
    public string Generate(string sqlName)
    {
        // Reserving the result makes a second call with the same logical name get a suffix, e.g.
        // CUSTO then CUSTO1.
        var baseCandidate = BuildCandidate(sqlName);
        var unique = MakeUnique(baseCandidate);
        _used.Add(unique);
        return unique;
    }

    /// <summary>Calcula el candidato sin reservarlo (para vista previa en la UI).</summary>
    public string Preview(string sqlName) => MakeUnique(BuildCandidate(sqlName));

    private string BuildCandidate(string? sqlName)
    {
        var normalized = Db2Identifier.NormalizeToSystemCharset(sqlName ?? string.Empty);
        // A name with nothing left after normalization becomes OBJ, so the candidate is never
        // empty.
        if (normalized.Length == 0) return "OBJ";
        if (normalized.Length <= 10) return normalized;

        // The 5-character root leaves room for up to five suffix digits: CUSTO, CUSTO1 ...
        // CUSTO99999 all fit in 10.
        return _strategy switch
        {
            // Raíz corta de 5 caracteres (el sufijo numérico se añade ante colisión)
            SystemNameStrategy.Db2Compatible => normalized.Substring(0, 5),
            // Más legible: abreviatura de palabras
            SystemNameStrategy.Readable => BuildReadable(normalized),
            // Siempre truncado (forzará sufijos ante colisión)
            SystemNameStrategy.Truncate => normalized.Substring(0, 10),
            _ => normalized.Substring(0, 5)
        };
    }

    private static string BuildReadable(string normalized)
    {
        // Abreviar por fragmentos separados por '_'
        var parts = normalized.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1)
        {
            const int max = 10;
            // The 10 characters are split evenly, so three parts get 3 each (9 in total). With
            // more than 10 parts perPart stays 1, the join exceeds 10, and the vowel pass runs
            // instead.
            var perPart = Math.Max(1, max / parts.Length);
            var joined = string.Concat(parts.Select(p => p.Length <= perPart ? p : p.Substring(0, perPart)));
            if (joined.Length <= 10 && joined.Length > 0) return joined;
        }
        // Quitar vocales dejando el carácter inicial
        var chars = normalized.ToCharArray().ToList();
        // Walks backwards so RemoveAt does not shift unvisited positions. It stops once 10
        // characters remain and never drops the first one.
        for (int i = chars.Count - 1; i >= 1 && chars.Count > 10; i--)
        {
            if ("AEIOU".Contains(chars[i], StringComparison.Ordinal)) chars.RemoveAt(i);
        }
        var compact = new string(chars.ToArray());
        // Plain truncation applies when removing vowels was not enough.
        return compact.Length > 10 ? compact.Substring(0, 10) : compact;
    }

    private string MakeUnique(string candidate)
    {
        // El primer carácter siempre debe ser válido en DB2
        var normalized = candidate.ToUpperInvariant();
        if (normalized.Length > 10) normalized = normalized.Substring(0, 10);
        // Only the first character is replaced, so the length is kept.
        if (normalized.Length > 0 && !Db2Identifier.IsValidFirstChar(normalized[0]))
            normalized = "X" + normalized.Substring(1);

        if (!_used.Contains(normalized) && normalized.Length > 0) return normalized;

        // Estrategia: raíz + sufijo numérico, ajustando la raíz para que quepan los dígitos.
        for (int counter = 1; counter <= 99999; counter++)
        {
            var suffix = counter.ToString(CultureInfo.InvariantCulture);
            // The stem shrinks as the suffix grows so the total never passes 10: with Truncate,
            // CUSTOMER_A collides to CUSTOMER_1, and at counter 10 becomes CUSTOMER10.
            var allowed = Math.Min(normalized.Length, 10 - suffix.Length);
            if (allowed < 1) allowed = 1;
            var stem = normalized.AsSpan(0, allowed);
            var attempt = string.Concat(stem, suffix.AsSpan());
            if (!_used.Contains(attempt)) return attempt;
        }
        throw new InvalidOperationException(
            $"No se pudo generar un nombre de sistema único para '{candidate}' tras 99.999 intentos.");
    }
}
