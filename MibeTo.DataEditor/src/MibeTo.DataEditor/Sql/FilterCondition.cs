using MibeTo.DataEditor.Model;

namespace MibeTo.DataEditor.Sql;

/// <summary>Una condición del filtro: campo + operador + valor(es).
///
/// Los valores llegan SIEMPRE como cadena de texto, tal como los teclea el
/// usuario. Aquí no hay conversión a tipos DB2.</summary>
public sealed class FilterCondition
{
    /// <summary>Campo de la tabla sobre el que se aplica la condición.</summary>
    public required EditableField Field { get; set; }

    /// <summary>Operador elegido.</summary>
    public FilterOperator Operator { get; set; }

    /// <summary>Valor principal (o límite inferior con <see cref="FilterOperator.Between"/>).</summary>
    public string? Value { get; set; }

    /// <summary>Valor superior. Solo se usa con <see cref="FilterOperator.Between"/>.</summary>
    public string? Value2 { get; set; }

    /// <summary>Si la condición participa en el filtro. Permite desactivarla sin
    /// borrarla de la lista.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary><c>true</c> si el operador requiere valor principal.</summary>
    public bool NeedsValue => Operator is not (FilterOperator.IsNull or FilterOperator.IsNotNull);

    /// <summary><c>true</c> si el operador requiere un valor superior.</summary>
    public bool NeedsSecondValue => Operator == FilterOperator.Between;
}
