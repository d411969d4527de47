using System.Collections.Generic;
using MibeTo.Core.Localization;
using MibeTo.DataEditor.Model;

namespace MibeTo.DataEditor.Sql;

/// <summary>
/// De d&#xF3;nde ha le&#xED;do el editor: librer&#xED;a, fichero y miembro, campos y clave.
/// </summary>
public sealed record RecordSource(
    string Library,
    string File,
    string Member,
    IReadOnlyList<EditableField> Fields,
    RowIdentity Identity);
