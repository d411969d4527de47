using System;

namespace MibeTo.Core.Model;

/// <summary>Tipo de objeto DB2.</summary>
public enum Db2ObjectType
{
    /// <summary>Biblioteca (schema).</summary>
    Library = 0,

    Table = 1,
    View = 2,
    Index = 3,
    /// <summary>Procedimiento almacenado.</summary>
    Procedure = 4,
    /// <summary>Función.</summary>
    Function = 5,
    Trigger = 6,
    Sequence = 7,
    Alias = 8,
    /// <summary>Tipo de datos definido por el usuario.</summary>
    UserDefinedType = 9,
    /// <summary>Variable global.</summary>
    Variable = 10
}
