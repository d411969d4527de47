namespace MibeTo.DataEditor.Journal;

/// <summary>Una entrada del diario de un archivo, con la imagen del registro desarmada por campos.</summary>
public sealed class JournalEntry
{
    /// <summary>Número de secuencia de la entrada (JOSEQN).</summary>
    public long Sequence { get; init; }

    /// <summary>Cuándo se hizo (JOTSTP), en hora local.</summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Tipo de entrada tal como lo da el diario (JOENTT): DL, DR, PT, UB, UP…</summary>
    public required string RawType { get; init; }

    /// <summary>
    /// User, job and member are kept as given. Only RawType is trimmed and uppercased, and only
    /// when it is mapped to Type.
    /// </summary>
    public string? User { get; init; }

    public string? Job { get; init; }

    /// <summary>Número relativo del registro (JOCTRR).</summary>
    public long? Rrn { get; init; }

    public string? Member { get; init; }

    /// <summary>Los campos de la imagen del registro, en el orden de la disposición.</summary>
    public IReadOnlyList<JournalField> Fields { get; init; } = [];

    /// <summary>Qué dice la entrada que pasó.</summary>
    public JournalEntryType Type => RawType.Trim().ToUpperInvariant() switch
    {
        "DL" or "DR" => JournalEntryType.Delete,
        "PT" or "PX" => JournalEntryType.Insert,
        "UB" or "BR" => JournalEntryType.UpdateBefore,
        "UP" or "UR" => JournalEntryType.UpdateAfter,
        _ => JournalEntryType.Other,
    };
}

/// <summary>Un campo de la imagen del registro: su texto, sus bytes en hexadecimal o por qué no se leyó.</summary>
public sealed record JournalField(string Name, string? Text, string? Hex, string? Problem)
{
    /// <summary>Si el campo se pudo leer.</summary>
    public bool Ok => Problem is null;
}
