/*
 * Checks a table definition model against DB2 for i limits and rules, and gathers every finding
 * into one ValidationResult as error, warning or info messages. Each message carries a target and
 * a designer section. Validate runs nine checks in a fixed order, and none of them stops the ones
 * after it, so a single result can hold messages from all of them. Key columns of the primary key,
 * unique constraints, foreign keys and indexes are resolved through the table's FindColumn by one
 * shared routine. The only field is the target release given at construction; per-call state lives
 * in local sets and counters.
 */
using MibeTo.Core.Model;
using MibeTo.Core.Naming;
using IdentityKind = MibeTo.Core.Model.IdentityGeneration;

namespace MibeTo.Core.Validation;

/// <summary>
/// Valida una <see cref="TableDefinition"/> antes de generar su DDL.
/// No accede a ningún sistema: trabaja solo sobre el modelo.
/// </summary>
public sealed class TableValidator
{
    /// <summary>Longitud máxima de la región de datos de una fila en DB2 for i (32.766 bytes).</summary>
    public const int MaxRowLengthBytes = 32766;

    /// <summary>Máximo de columnas en una tabla de DB2 for i.</summary>
    public const int MaxColumns = 8000;

    /// <summary>Máximo de columnas por llave en DB2 for i.</summary>
    public const int MaxKeyColumns = 120;

    /// <summary>
    /// Target release. Only ValidateColumnType reads it, to flag data types whose minimum release
    /// is above it.
    /// </summary>
    private readonly Db2Release _release;

    /// <summary>
    /// Without an argument the target is V7R3. Validate keeps nothing between calls, so one
    /// validator can check many tables.
    /// </summary>
    public TableValidator(Db2Release release = Db2Release.V7R3)
    {
        _release = release;
    }

    /// <summary>
    /// Valida la tabla completa y devuelve todos los mensajes encontrados.
    /// No se detiene en el primero: el usuario ve de una vez todo lo corregible.
    /// </summary>
    public ValidationResult Validate(TableDefinition table)
    {
        // A null table throws instead of producing a message, because every check below
        // dereferences it.
        ArgumentNullException.ThrowIfNull(table);

        var result = new ValidationResult();

        // Messages are appended in call order, so table identity and column messages come before
        // key, index, row size and journaling messages.
        ValidateTableIdentity(table, result);
        ValidateColumns(table, result);
        ValidatePrimaryKey(table, result);
        ValidateUniqueConstraints(table, result);
        ValidateForeignKeys(table, result);
        ValidateCheckConstraints(table, result);
        ValidateIndexes(table, result);
        ValidateRowSize(table, result);
        ValidateJournaling(table, result);

        return result;
    }

    // ------------------------------------------------------------------
    // Identidad de la tabla
    // ------------------------------------------------------------------

    private static void ValidateTableIdentity(TableDefinition table, ValidationResult result)
    {
        // A blank library gives one error; the else-if keeps it from also being reported as an
        // invalid system name.
        if (string.IsNullOrWhiteSpace(table.Library))
        {
            result.Add(ValidationMessage.Error("Debe indicar la biblioteca de la tabla.",
                section: DesignerSection.General));
        }
        else if (!Db2Identifier.IsValidSystemName(table.Library, out var libraryError))
        {
            result.Add(ValidationMessage.Error($"La biblioteca no es válida. {libraryError}",
                section: DesignerSection.General));
        }

        // The SQL name is checked even when the library failed, and the helper's error text
        // becomes the message itself.
        if (!Db2Identifier.IsValidSqlName(table.Name, out var nameError))
        {
            result.Add(ValidationMessage.Error(nameError!, target: table.Name, section: DesignerSection.General));
        }

        // An explicit system name is validated only when one is present; a blank one is handled by
        // the warning below.
        if (!string.IsNullOrWhiteSpace(table.SystemName)
            && !Db2Identifier.IsValidSystemName(table.SystemName, out var systemError))
        {
            result.Add(ValidationMessage.Error(systemError!, target: table.Name, section: DesignerSection.General));
        }

        // For example, 'CUSTOMER_ORDERS' (15 characters) with no system name gets this warning; a
        // name of 10 characters or fewer does not.
        if (string.IsNullOrWhiteSpace(table.SystemName) && table.Name.Length > 10)
        {
            result.Add(ValidationMessage.Warning(
                $"El nombre SQL '{table.Name}' tiene más de 10 caracteres y no se " +
                "indicó nombre de sistema. DB2 generará uno automáticamente (poco legible); conviene especificarlo con FOR SYSTEM NAME.",
                target: table.Name, section: DesignerSection.General));
        }

        // The null-conditional makes a null text compare as false, so a missing text passes; 51
        // characters or more is an error.
        if (table.Text?.Length > 50)
        {
            result.Add(ValidationMessage.Error($"El texto de la tabla tiene {table.Text.Length} caracteres; el máximo es 50.",
                target: table.Name, section: DesignerSection.General));
        }

        // The empty check and the MaxColumns check below cannot both fire for the same table.
        if (table.Columns.Count == 0)
        {
            result.Add(ValidationMessage.Error("La tabla debe tener al menos una columna.",
                target: table.Name, section: DesignerSection.Columns));
        }

        if (table.Columns.Count > MaxColumns)
        {
            result.Add(ValidationMessage.Error(
                $"La tabla tiene {table.Columns.Count} columnas; el máximo en DB2 for i es {MaxColumns}.",
                target: table.Name, section: DesignerSection.Columns));
        }
    }

    // ------------------------------------------------------------------
    // Columnas
    // ------------------------------------------------------------------

    private void ValidateColumns(TableDefinition table, ValidationResult result)
    {
        // Comparison ignores case, so columns 'Id' and 'ID' count as a repeat.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared by explicit system names and by short SQL names used as implicit system names, so
        // the two kinds can clash with each other.
        var systemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both counters are passed by ref to ValidateColumnDefaultAndIdentity and checked after
        // the loop. Three IDENTITY columns therefore yield one table-level error, not two.
        var identityCount = 0;
        var rowChangeTimestampCount = 0;

        foreach (var column in table.Columns)
        {
            // A column with a blank name is identified by position, e.g. "columna #3", so its
            // messages still point somewhere.
            var target = string.IsNullOrWhiteSpace(column.Name) ? $"columna #{column.Ordinal}" : column.Name;

            if (!Db2Identifier.IsValidSqlName(column.Name, out var nameError))
            {
                result.Add(ValidationMessage.Error(nameError!, target: target, section: DesignerSection.Columns));
            }
            else if (!names.Add(column.Name))
            {
                result.Add(ValidationMessage.Error(
                    $"El nombre de columna '{column.Name}' está repetido.", target: target, section: DesignerSection.Columns));
            }

            if (!string.IsNullOrWhiteSpace(column.SystemName))
            {
                if (!Db2Identifier.IsValidSystemName(column.SystemName, out var systemError))
                {
                    result.Add(ValidationMessage.Error(systemError!, target: target, section: DesignerSection.Columns));
                }
                else if (!systemNames.Add(column.SystemName))
                {
                    result.Add(ValidationMessage.Error(
                        $"El nombre de sistema '{column.SystemName}' está repetido en otra columna.",
                        target: target, section: DesignerSection.Columns));
                }
            }
            else if (column.Name.Length <= 10 && !systemNames.Add(column.Name))
            {
                // Sin nombre de sistema explícito, DB2 usará el SQL: si ese SQL queda dentro del
                // límite de 10 caracteres actúa como nombre de sistema y puede chocar con otro.
                result.Add(ValidationMessage.Error(
                    $"El nombre de sistema '{column.Name}' está repetido en otra columna.",
                    target: target, section: DesignerSection.Columns));
            }

            // The type, text and default checks run for every column, even when its name was
            // rejected above.
            ValidateColumnType(column, target, result);
            ValidateColumnTexts(column, target, result);
            ValidateColumnDefaultAndIdentity(column, target, result, ref identityCount, ref rowChangeTimestampCount);
        }

        // Reported once against the table rather than against each extra column.
        if (identityCount > 1)
        {
            result.Add(ValidationMessage.Error("Una tabla solo puede tener una columna IDENTITY.",
                target: table.Name, section: DesignerSection.Columns));
        }

        if (rowChangeTimestampCount > 1)
        {
            result.Add(ValidationMessage.Error("Una tabla solo puede tener una columna ROW CHANGE TIMESTAMP.",
                target: table.Name, section: DesignerSection.Columns));
        }
    }

    private void ValidateColumnType(ColumnDefinition column, string target, ValidationResult result)
    {
        var typeInfo = column.TypeInfo;

        // Added on top of any length or scale errors below; the type is still checked against its
        // other rules.
        if (!_release.IsAtLeast(typeInfo.MinimumRelease))
        {
            result.Add(ValidationMessage.Error(
                $"El tipo {typeInfo.SqlName} requiere {typeInfo.MinimumRelease.ToDisplayString()} o superior; " +
                $"el sistema destino es {_release.ToDisplayString()}.",
                target: target, section: DesignerSection.Columns));
        }

        // Length kinds not listed in this switch get no check here.
        switch (typeInfo.LengthKind)
        {
            case Db2LengthKind.None:
                // The pattern is null-safe: a null, zero or negative length is silently accepted
                // for types without a length.
                if (column.Length is > 0)
                {
                    result.Add(ValidationMessage.Warning(
                        $"El tipo {typeInfo.SqlName} no admite longitud; el valor {column.Length} se ignorará.",
                        target: target, section: DesignerSection.Columns));
                }

                break;

            case Db2LengthKind.Required:
                if (column.Length is null or <= 0)
                {
                    result.Add(ValidationMessage.Error(
                        $"El tipo {typeInfo.SqlName} requiere una longitud mayor que cero.",
                        target: target, section: DesignerSection.Columns));
                }

                break;

            case Db2LengthKind.Precision:
                // A null precision matches neither bound and passes; 0 through 12 inclusive are
                // accepted.
                if (column.Length is < 0 or > 12)
                {
                    result.Add(ValidationMessage.Error(
                        "La precisión de TIMESTAMP debe estar entre 0 y 12.",
                        target: target, section: DesignerSection.Columns));
                }

                break;

            case Db2LengthKind.DigitPrecision:
                // Accepts no value, 16 or 34; for example, 20 is an error.
                if (column.Length is not (null or 16 or 34))
                {
                    result.Add(ValidationMessage.Error(
                        "DECFLOAT solo admite precisión 16 o 34.",
                        target: target, section: DesignerSection.Columns));
                }

                break;
        }

        // The upper bound applies only to Required and Precision kinds, so an out-of-range
        // precision may get this message in addition to the one above.
        if (column.Length is int length
            && typeInfo.LengthKind is Db2LengthKind.Required or Db2LengthKind.Precision
            && length > typeInfo.MaxLength)
        {
            result.Add(ValidationMessage.Error(
                $"La longitud {length} supera el máximo de {typeInfo.MaxLength} para {typeInfo.SqlName}.",
                target: target, section: DesignerSection.Columns));
        }

        if (column.Scale is int scale)
        {
            // On types without scale only a positive value is flagged; zero or a negative scale
            // passes silently.
            if (!typeInfo.SupportsScale && scale > 0)
            {
                result.Add(ValidationMessage.Error($"El tipo {typeInfo.SqlName} no admite decimales.",
                    target: target, section: DesignerSection.Columns));
            }
            else if (typeInfo.SupportsScale)
            {
                // Without an explicit length the type's default is the digit count. For example,
                // DECIMAL(5) with scale 7 reports 7 over 5 digits.
                var digits = column.Length ?? typeInfo.DefaultLength;
                if (scale < 0)
                {
                    result.Add(ValidationMessage.Error("La cantidad de decimales no puede ser negativa.",
                        target: target, section: DesignerSection.Columns));
                }
                else if (scale > digits)
                {
                    result.Add(ValidationMessage.Error(
                        $"Los decimales ({scale}) no pueden superar la cantidad total de dígitos ({digits}).",
                        target: target, section: DesignerSection.Columns));
                }
            }
        }

        if (column.Ccsid is int ccsid)
        {
            // A CCSID on a type that does not use one is only a warning; the value is ignored
            // rather than rejected.
            if (!typeInfo.SupportsCcsid)
            {
                result.Add(ValidationMessage.Warning($"El tipo {typeInfo.SqlName} no admite CCSID; el valor {ccsid} se ignorará.",
                    target: target, section: DesignerSection.Columns));
            }
            else
            {
                // Rango válido de un CCSID en DB2 for i: 0 a 65.535.
                if (ccsid is < 0 or > 65535)
                {
                    result.Add(ValidationMessage.Error($"El CCSID {ccsid} está fuera del rango válido (0 a 65535).",
                        target: target, section: DesignerSection.Columns));
                }
                else if (ccsid == 65535 && typeInfo.IsCharacter)
                {
                    result.Add(ValidationMessage.Warning(
                        "El CCSID 65535 (datos binarios) impide la conversión de caracteres: los datos se verán incorrectamente desde clientes con otra codificación.",
                        target: target, section: DesignerSection.Columns));
                }
            }
        }

        if (column.Allocate is int allocate)
        {
            // ALLOCATE is compared to the length only when a length is set. For example,
            // VARCHAR(100) with ALLOCATE(200) is an error, and with no length it passes.
            if (!typeInfo.SupportsAllocate)
            {
                result.Add(ValidationMessage.Warning($"El tipo {typeInfo.SqlName} no admite ALLOCATE; el valor se ignorará.",
                    target: target, section: DesignerSection.Columns));
            }
            else if (column.Length is int maxLength && allocate > maxLength)
            {
                result.Add(ValidationMessage.Error(
                    $"ALLOCATE ({allocate}) no puede superar la longitud máxima de la columna ({maxLength}).",
                    target: target, section: DesignerSection.Columns));
            }
        }
    }

    private static void ValidateColumnTexts(ColumnDefinition column, string target, ValidationResult result)
    {
        // The property pattern skips a null heading; 61 characters or more is an error.
        if (column.ColumnHeading is { Length: > 60 } heading)
        {
            result.Add(ValidationMessage.Error(
                $"El encabezado de columna tiene {heading.Length} caracteres; el máximo es 60 (3 líneas de 20).",
                target: target, section: DesignerSection.Columns));
        }

        // Same rule as the table text: null passes, more than 50 characters is an error.
        if (column.Text is { Length: > 50 } text)
        {
            result.Add(ValidationMessage.Error($"El texto de la columna tiene {text.Length} caracteres; el máximo es 50.",
                target: target, section: DesignerSection.Columns));
        }
    }

    private void ValidateColumnDefaultAndIdentity(
        ColumnDefinition column,
        string target,
        ValidationResult result,
        ref int identityCount,
        ref int rowChangeTimestampCount)
    {
        // Every non-None identity kind is counted, even one that fails the checks below, so the
        // table-level limit sees it.
        if (column.Identity != IdentityKind.None)
        {
            identityCount++;

            // Exact numeric means any numeric type other than REAL, DOUBLE and DECFLOAT; the scale
            // of DECIMAL or NUMERIC is checked separately below.
            if (!column.TypeInfo.IsNumeric
                || column.TypeInfo.Type is Db2DataType.Real or Db2DataType.Double or Db2DataType.DecFloat)
            {
                result.Add(ValidationMessage.Error(
                    "Una columna IDENTITY debe ser de un tipo numérico exacto (SMALLINT, INTEGER, BIGINT, DECIMAL o NUMERIC con 0 decimales).",
                    target: target, section: DesignerSection.Columns));
            }

            if (column.Scale is > 0)
            {
                result.Add(ValidationMessage.Error("Una columna IDENTITY no puede tener decimales.",
                    target: target, section: DesignerSection.Columns));
            }

            if (column.IsNullable)
            {
                result.Add(ValidationMessage.Error("Una columna IDENTITY debe ser NOT NULL.",
                    target: target, section: DesignerSection.Columns));
            }

            // Only an explicit zero is an error; a null increment passes.
            if (column.IdentityIncrement == 0)
            {
                result.Add(ValidationMessage.Error("El incremento de una columna IDENTITY no puede ser cero.",
                    target: target, section: DesignerSection.Columns));
            }

            // Compared only when both bounds are set; equal bounds are accepted.
            if (column.IdentityMinValue is { } min && column.IdentityMaxValue is { } max && min > max)
            {
                result.Add(ValidationMessage.Error(
                    $"El valor mínimo ({min}) de la identidad no puede ser mayor que el máximo ({max}).",
                    target: target, section: DesignerSection.Columns));
            }

            // Any non-null default counts, including an empty string.
            if (column.DefaultValue is not null)
            {
                result.Add(ValidationMessage.Error("Una columna IDENTITY no puede tener además una cláusula DEFAULT.",
                    target: target, section: DesignerSection.Columns));
            }
        }

        // The counter rises before the type checks, so an invalid ROW CHANGE TIMESTAMP column
        // still counts toward the one-per-table limit.
        if (column.Generated == GeneratedColumnKind.RowChangeTimestamp)
        {
            rowChangeTimestampCount++;

            if (column.DataType != Db2DataType.Timestamp)
            {
                result.Add(ValidationMessage.Error("Una columna ROW CHANGE TIMESTAMP debe ser de tipo TIMESTAMP.",
                    target: target, section: DesignerSection.Columns));
            }

            if (column.IsNullable)
            {
                result.Add(ValidationMessage.Error("Una columna ROW CHANGE TIMESTAMP debe ser NOT NULL.",
                    target: target, section: DesignerSection.Columns));
            }
        }

        if (column.Generated == GeneratedColumnKind.Expression && string.IsNullOrWhiteSpace(column.GeneratedExpression))
        {
            result.Add(ValidationMessage.Error("Falta la expresión de la columna GENERATED ALWAYS AS (...).",
                target: target, section: DesignerSection.Columns));
        }

        // Info only when a NOT NULL column has no source of a value: no explicit default, no
        // system default, no identity and no generated kind. For example, a plain NOT NULL
        // INTEGER.
        if (!column.IsNullable && column.DefaultValue is null && !column.UseSystemDefault && column.Identity == IdentityKind.None && column.Generated == GeneratedColumnKind.None)
        {
            result.Add(ValidationMessage.Info(
                "Columna NOT NULL sin valor por defecto: los INSERT deberán indicarla siempre, y si la tabla ya tiene datos el ALTER fallará.",
                target: target, section: DesignerSection.Columns));
        }

        // The trim and case-insensitive comparison make " null " match too; nullable columns may
        // keep DEFAULT NULL.
        if (string.Equals(column.DefaultValue?.Trim(), "NULL", StringComparison.OrdinalIgnoreCase) && !column.IsNullable)
        {
            result.Add(ValidationMessage.Error("No se puede poner DEFAULT NULL en una columna NOT NULL.",
                target: target, section: DesignerSection.Columns));
        }
    }

    // ------------------------------------------------------------------
    // Llave primaria
    // ------------------------------------------------------------------

    private static void ValidatePrimaryKey(TableDefinition table, ValidationResult result)
    {
        var key = table.PrimaryKey;
        // Without a key, one info message is added and nothing else about keys is validated.
        if (key is null)
        {
            // Sin PRIMARY KEY pero con una vía de acceso con clave (DDS): se informa de ella
            // en vez de decir que no hay llave.
            if (table.KeyedAccessPath is { Columns.Count: > 0 } accessPath)
            {
                var columns = string.Join(", ", accessPath.Columns.Select(static c => c.ColumnName));
                // The uniqueness of the access path only changes the wording of the message.
                var kind = accessPath.Uniqueness == IndexUniqueness.Unique ? "única" : "no única (admite duplicados)";
                result.Add(ValidationMessage.Info(
                    $"La tabla no tiene una restricción PRIMARY KEY, pero sí una vía de acceso " +
                    $"con clave {kind} por DDS: {columns}. Para poder referenciarla desde una " +
                    $"llave foránea hace falta añadir la restricción.",
                    target: table.Name, section: DesignerSection.PrimaryKey));
            }
            else
            {
                result.Add(ValidationMessage.Info("La tabla no tiene llave primaria. Es válido, pero sin ella no se pueden crear llaves foráneas que la referencien.",
                    target: table.Name, section: DesignerSection.PrimaryKey));
            }

            return;
        }

        // An empty key returns early, so neither the key-column checks nor the name check run.
        if (key.Columns.Count == 0)
        {
            result.Add(ValidationMessage.Error("La llave primaria no tiene columnas.",
                target: key.Name, section: DesignerSection.PrimaryKey));
            return;
        }

        // An unnamed key uses the literal text "llave primaria" as its target here and in the
        // messages below.
        ValidateKeyColumns(table, key.Columns, key.Name ?? "llave primaria", DesignerSection.PrimaryKey, result);

        foreach (var keyColumn in key.Columns)
        {
            // Columns missing from the table get a null here and are skipped by the pattern, since
            // ValidateKeyColumns already reported them.
            var column = table.FindColumn(keyColumn.ColumnName);
            if (column is { IsNullable: true })
            {
                result.Add(ValidationMessage.Error(
                    $"La columna '{keyColumn.ColumnName}' forma parte de la llave primaria y por tanto debe ser NOT NULL.",
                    target: key.Name ?? "llave primaria", section: DesignerSection.PrimaryKey));
            }
        }

        // A null constraint name is allowed; only a given name is validated.
        if (key.Name is not null && !Db2Identifier.IsValidSqlName(key.Name, out var nameError))
        {
            result.Add(ValidationMessage.Error(nameError!, target: key.Name, section: DesignerSection.PrimaryKey));
        }
    }

    // ------------------------------------------------------------------
    // Restricciones únicas
    // ------------------------------------------------------------------

    private static void ValidateUniqueConstraints(TableDefinition table, ValidationResult result)
    {
        // The name set covers unique constraints only, so a clash with a primary key or index name
        // is not detected here.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var constraint in table.UniqueConstraints)
        {
            var target = constraint.Name ?? "restricción única";

            // An empty constraint skips the rest, including its name check.
            if (constraint.Columns.Count == 0)
            {
                result.Add(ValidationMessage.Error("La restricción única no tiene columnas.",
                    target: target, section: DesignerSection.Unique));
                continue;
            }

            ValidateKeyColumns(table, constraint.Columns, target, DesignerSection.Unique, result);

            if (constraint.Name is not null)
            {
                if (!Db2Identifier.IsValidSqlName(constraint.Name, out var nameError))
                {
                    result.Add(ValidationMessage.Error(nameError!, target: target, section: DesignerSection.Unique));
                }
                else if (!names.Add(constraint.Name))
                {
                    result.Add(ValidationMessage.Error(
                        $"El nombre de restricción '{constraint.Name}' está repetido.",
                        target: target, section: DesignerSection.Unique));
                }
            }

            // The nullable warning is raised once per column and per constraint, so a column in
            // two constraints warns twice.
            foreach (var keyColumn in constraint.Columns)
            {
                var column = table.FindColumn(keyColumn.ColumnName);
                if (column is { IsNullable: true })
                {
                    result.Add(ValidationMessage.Warning(
                        $"La columna '{keyColumn.ColumnName}' admite nulos dentro de una restricción UNIQUE: " +
                        "DB2 for i considera dos valores nulos como iguales, así que solo se permitirá una fila con nulo.",
                        target: target, section: DesignerSection.Unique));
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Llaves foráneas
    // ------------------------------------------------------------------

    private static void ValidateForeignKeys(TableDefinition table, ValidationResult result)
    {
        foreach (var foreignKey in table.ForeignKeys)
        {
            // An unnamed foreign key is identified by the table it references.
            var target = foreignKey.Name ?? $"FK hacia {foreignKey.ReferencedTable}";

            // An empty foreign key skips the rest, including the referenced-table check.
            if (foreignKey.Columns.Count == 0)
            {
                result.Add(ValidationMessage.Error("La llave foránea no tiene columnas.",
                    target: target, section: DesignerSection.ForeignKeys));
                continue;
            }

            if (string.IsNullOrWhiteSpace(foreignKey.ReferencedTable))
            {
                result.Add(ValidationMessage.Error("Debe indicar la tabla referenciada por la llave foránea.",
                    target: target, section: DesignerSection.ForeignKeys));
            }

            ValidateKeyColumns(table, foreignKey.Columns, target, DesignerSection.ForeignKeys, result);

            // An empty referenced-column list is accepted. Otherwise the counts must match; for
            // example, 2 local and 3 referenced columns is an error.
            if (foreignKey.ReferencedColumns.Count > 0
                && foreignKey.ReferencedColumns.Count != foreignKey.Columns.Count)
            {
                result.Add(ValidationMessage.Error(
                    $"La llave foránea tiene {foreignKey.Columns.Count} columnas pero referencia " +
                    $"{foreignKey.ReferencedColumns.Count}. Deben coincidir.",
                    target: target, section: DesignerSection.ForeignKeys));
            }

            if (foreignKey.OnDelete == ReferentialAction.SetNull)
            {
                // FindColumn returns null for unknown columns, and the pattern drops them, so only
                // existing NOT NULL columns are listed.
                var notNullColumns = foreignKey.Columns
                    .Select(c => table.FindColumn(c.ColumnName))
                    .Where(c => c is { IsNullable: false })
                    .Select(c => c!.Name)
                    .ToList();

                if (notNullColumns.Count > 0)
                {
                    result.Add(ValidationMessage.Error(
                        $"ON DELETE SET NULL exige que las columnas de la llave foránea admitan nulos, pero " +
                        $"{string.Join(", ", notNullColumns)} son NOT NULL.",
                        target: target, section: DesignerSection.ForeignKeys));
                }
            }

            // Only NO ACTION and RESTRICT pass for ON UPDATE; the message text comes from
            // DescribeAction.
            if (foreignKey.OnUpdate is ReferentialAction.SetNull or ReferentialAction.SetDefault or ReferentialAction.Cascade)
            {
                result.Add(ValidationMessage.Error(
                    $"DB2 for i solo admite NO ACTION y RESTRICT en ON UPDATE; '{DescribeAction(foreignKey.OnUpdate)}' no es válido.",
                    target: target, section: DesignerSection.ForeignKeys));
            }
        }
    }

    private static void ValidateCheckConstraints(TableDefinition table, ValidationResult result)
    {
        foreach (var check in table.CheckConstraints)
        {
            var target = check.Name ?? "restricción CHECK";

            // A blank expression skips the balance checks.
            if (string.IsNullOrWhiteSpace(check.Expression))
            {
                result.Add(ValidationMessage.Error("La restricción CHECK no tiene expresión.",
                    target: target, section: DesignerSection.Checks));
                continue;
            }

            // Comprobación superficial del equilibrio de paréntesis: atrapa el caso frecuente
            // de pegar la expresión cortada sin validarlo antes de compilar.
            var open = check.Expression.Count(c => c == '(');
            var close = check.Expression.Count(c => c == ')');
            // For example, "A > 0 AND (B < 5" counts 1 opening and 0 closing parentheses. The
            // counts include characters inside quoted literals.
            if (open != close)
            {
                result.Add(ValidationMessage.Error(
                    $"Los paréntesis de la expresión CHECK no están balanceados ({open} de apertura, {close} de cierre).",
                    target: target, section: DesignerSection.Checks));
            }

            // A doubled quote adds two to the count, so 'O''BRIEN' (four quotes) passes; only an
            // odd total is an error.
            if (check.Expression.Count(c => c == '\'') % 2 != 0)
            {
                result.Add(ValidationMessage.Error(
                    "Las comillas simples de la expresión CHECK no están balanceadas.",
                    target: target, section: DesignerSection.Checks));
            }
        }
    }

    // ------------------------------------------------------------------
    // Índices
    // ------------------------------------------------------------------

    private static void ValidateIndexes(TableDefinition table, ValidationResult result)
    {
        // The name set covers indexes only, separately from constraint names.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var index in table.Indexes)
        {
            var target = index.Name;

            // Unlike unique constraints, names are checked before the column count, so an empty
            // index still gets name errors.
            if (!Db2Identifier.IsValidSqlName(index.Name, out var nameError))
            {
                result.Add(ValidationMessage.Error(nameError!, target: target, section: DesignerSection.Indexes));
            }
            else if (!names.Add(index.Name))
            {
                result.Add(ValidationMessage.Error($"El nombre de índice '{index.Name}' está repetido.",
                    target: target, section: DesignerSection.Indexes));
            }

            if (!string.IsNullOrWhiteSpace(index.SystemName)
                && !Db2Identifier.IsValidSystemName(index.SystemName, out var systemError))
            {
                result.Add(ValidationMessage.Error(systemError!, target: target, section: DesignerSection.Indexes));
            }

            if (index.Columns.Count == 0)
            {
                result.Add(ValidationMessage.Error("El índice no tiene columnas.",
                    target: target, section: DesignerSection.Indexes));
                continue;
            }

            ValidateKeyColumns(table, index.Columns, target, DesignerSection.Indexes, result);

            // Any uniqueness other than NonUnique on an encoded vector index is an error.
            if (index.IsEncodedVector && index.Uniqueness != IndexUniqueness.NonUnique)
            {
                result.Add(ValidationMessage.Error("Un índice EVI (Encoded Vector Index) no puede ser único.",
                    target: target, section: DesignerSection.Indexes));
            }
        }
    }

    // ------------------------------------------------------------------
    // Validaciones comunes
    // ------------------------------------------------------------------

    private static void ValidateKeyColumns(
        TableDefinition table,
        IReadOnlyList<KeyColumn> columns,
        string target,
        DesignerSection section,
        ValidationResult result)
    {
        // Checked once for the whole list; for example, 121 key columns give one message.
        if (columns.Count > MaxKeyColumns)
        {
            result.Add(ValidationMessage.Error(
                $"La llave tiene {columns.Count} columnas; el máximo en DB2 for i es {MaxKeyColumns}.",
                target: target, section: section));
        }

        // The set is new on each call, so the same column may appear in different keys.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var keyColumn in columns)
        {
            // A repeated column is still looked up below, so a repeated unknown column reports
            // both problems.
            if (!seen.Add(keyColumn.ColumnName))
            {
                result.Add(ValidationMessage.Error($"La columna '{keyColumn.ColumnName}' aparece más de una vez en la llave.",
                    target: target, section: section));
            }

            var column = table.FindColumn(keyColumn.ColumnName);
            // An unknown column is reported as missing; only existing columns get the type check.
            if (column is null)
            {
                result.Add(ValidationMessage.Error($"La columna '{keyColumn.ColumnName}' no existe en la tabla.",
                    target: target, section: section));
            }
            else if (!column.TypeInfo.CanBeKey)
            {
                result.Add(ValidationMessage.Error(
                    $"La columna '{keyColumn.ColumnName}' es de tipo {column.TypeInfo.SqlName} y no puede formar parte de una llave.",
                    target: target, section: section));
            }
        }
    }

    // ------------------------------------------------------------------
    // Tamaño de fila y diario
    // ------------------------------------------------------------------

    private static void ValidateRowSize(TableDefinition table, ValidationResult result)
    {
        // The sum uses EstimateColumnBytes for each column, including its null-indicator byte.
        var totalBytes = table.Columns.Sum(EstimateColumnBytes);

        // The warning threshold is 90% of 32,766, which is 29,489.4 bytes. A total of 29,490
        // warns, and 32,767 or more is an error.
        if (totalBytes > MaxRowLengthBytes)
        {
            result.Add(ValidationMessage.Error(
                $"La longitud estimada de la fila es de {totalBytes:N0} bytes y supera el máximo de " +
                $"{MaxRowLengthBytes:N0} bytes de DB2 for i. Reduzca longitudes o mueva columnas grandes a un LOB.",
                target: table.Name, section: DesignerSection.Columns));
        }
        else if (totalBytes > MaxRowLengthBytes * 0.9)
        {
            result.Add(ValidationMessage.Warning(
                $"La longitud estimada de la fila es de {totalBytes:N0} bytes, cerca del máximo de " +
                $"{MaxRowLengthBytes:N0}. Quedan pocas posibilidades de añadir columnas.",
                target: table.Name, section: DesignerSection.Columns));
        }
    }

    private static void ValidateJournaling(TableDefinition table, ValidationResult result)
    {
        // Only a value equal to false raises the warning.
        if (table.IsJournaled == false)
        {
            result.Add(ValidationMessage.Warning(
                "La tabla no está registrada en diario (journaling). Sin diario no hay control de compromiso ni " +
                "posibilidad de deshacer cambios con ROLLBACK. Puede journalizarla con STRJRNPF desde el diseñador.",
                target: table.Name, section: DesignerSection.General));
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Estima los bytes que una columna ocupa en la fila según su tipo y longitud.
    /// Es una estimación razonable: la longitud real depende del CCSID y del interno de DB2.
    /// </summary>
    internal static int EstimateColumnBytes(ColumnDefinition column)
    {
        var typeInfo = column.TypeInfo;
        // Without an explicit length the type's default length feeds every formula below.
        var length = column.Length ?? typeInfo.DefaultLength;
        // A nullable column adds one byte to the estimate.
        var nullByte = column.IsNullable ? 1 : 0;

        // For example, DECIMAL(9) gives 9/2+1 = 5 bytes. TIMESTAMP(6) gives 7+(7/2) = 10, and
        // VARGRAPHIC(50) with ALLOCATE(20) gives 2+20*2 = 42. Types not listed fall back to their
        // length.
        var dataBytes = typeInfo.Type switch
        {
            Db2DataType.Char => length,
            Db2DataType.Varchar => 2 + (column.Allocate ?? length),
            Db2DataType.Graphic => length * 2,
            Db2DataType.VarGraphic => 2 + (column.Allocate ?? length) * 2,
            Db2DataType.Binary => length,
            Db2DataType.VarBinary => 2 + (column.Allocate ?? length),
            Db2DataType.Clob or Db2DataType.DbClob or Db2DataType.Blob => 29 + (column.Allocate ?? 0),
            Db2DataType.SmallInt => 2,
            Db2DataType.Integer => 4,
            Db2DataType.BigInt => 8,
            Db2DataType.Decimal => length / 2 + 1,
            Db2DataType.Numeric => length,
            Db2DataType.DecFloat => length == 16 ? 8 : 16,
            Db2DataType.Real => 4,
            Db2DataType.Double => 8,
            Db2DataType.Date => 4,
            Db2DataType.Time => 3,
            Db2DataType.Timestamp => 7 + (length + 1) / 2,
            Db2DataType.RowId => 40,
            Db2DataType.Xml => 29,
            Db2DataType.Boolean => 1,
            Db2DataType.DataLink => length + 24,
            _ => length
        };

        // For example, a nullable VARCHAR(100) without ALLOCATE estimates 2+100+1 = 103 bytes.
        return dataBytes + nullByte;
    }

    /// <summary>
    /// Values not listed fall back to the enum member name.
    /// </summary>
    private static string DescribeAction(ReferentialAction action) => action switch
    {
        ReferentialAction.NoAction => "NO ACTION",
        ReferentialAction.Restrict => "RESTRICT",
        ReferentialAction.Cascade => "CASCADE",
        ReferentialAction.SetNull => "SET NULL",
        ReferentialAction.SetDefault => "SET DEFAULT",
        _ => action.ToString()
    };
}
