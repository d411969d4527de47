using System.Globalization;

namespace MibeTo.DataEditor.Objects;

/// <summary>Área de datos tal como la devuelve QSYS2.DATA_AREA_INFO.</summary>
public sealed class DataAreaInfo
{
    /// <summary>Biblioteca del área.</summary>
    public required string Library { get; init; }

    /// <summary>Nombre del área de datos.</summary>
    public required string Name { get; init; }

    /// <summary>Tipo tal como lo devuelve el servidor (DATA_AREA_TYPE).</summary>
    public required string RawType { get; init; }

    /// <summary>Longitud del área.</summary>
    public int Length { get; init; }

    /// <summary>Decimales del área.</summary>
    public int Decimals { get; init; }

    /// <summary>Valor devuelto por el servidor (texto, sin recomponer). Puede ser nulo.</summary>
    public string? Value { get; init; }

    /// <summary>Texto descriptivo (TEXT_DESCRIPTION).</summary>
    public string? Text { get; init; }

    /// <summary>Tipo clasificado.</summary>
    public DataAreaKind Kind => RawType.Trim().ToUpperInvariant() switch
    {
        "*CHAR" => DataAreaKind.Character,
        "*DEC" => DataAreaKind.Decimal,
        "*LGL" => DataAreaKind.Logical,
        _ => DataAreaKind.System,
    };

    /// <summary>Biblioteca/área.</summary>
    public string QualifiedName => Library + "/" + Name;

    /// <summary>Descripción legible del tipo.</summary>
    public string TypeDescription => Kind switch
    {
        DataAreaKind.Character => "*CHAR(" + Length.ToString(CultureInfo.InvariantCulture) + ")",
        DataAreaKind.Decimal => "*DEC(" + Length.ToString(CultureInfo.InvariantCulture) + "," + Decimals.ToString(CultureInfo.InvariantCulture) + ")",
        DataAreaKind.Logical => "*LGL(1)",
        _ => RawType,
    };

    /// <summary>Solo las áreas de tipo carácter, decimal o lógico son modificables desde aquí.</summary>
    public bool CanChange => Kind != DataAreaKind.System;
}
