using System;

namespace MibeTo.Core.Model;

/// <summary>Tipo de objeto DB2.</summary>
public enum Db2ObjectType
{
    /// <summary>Biblioteca (schema).</summary>
    Library = 0,

    /// <summary>
    /// Values are explicit. PhysicalFile equals Table and LogicalView equals View, so a physical
    /// file and a table cannot be told apart by this value.
    /// </summary>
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
    Variable = 10,

    /// <summary>Archivo físico: en Db2 for i, una tabla.</summary>
    PhysicalFile = Table,

    /// <summary>Archivo lógico o vista.</summary>
    LogicalView = View,

    /// <summary>Otro nombre de <see cref="Procedure"/>.</summary>
    StoredProcedure = Procedure,

    /// <summary>Archivo físico descrito por programa.</summary>
    ProgramPf = 11,

    /// <summary>Archivo lógico descrito por programa.</summary>
    ProgramLf = 12,

    /// <summary>Mandato CL (*CMD).</summary>
    Command = 13,

    /// <summary>Paquete SQL (*SQLPKG).</summary>
    Package = 14,

    /// <summary>Archivo de mensajes (*MSGF).</summary>
    Message = 15
}
