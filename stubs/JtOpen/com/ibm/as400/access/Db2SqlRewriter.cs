// Stand-in for the SQL dialect of Db2 for i on the IBM i stand-in (PostgreSQL): the one
// place where Db2-for-i spellings that PostgreSQL lacks are rewritten, only those the
// project's SQL uses. Each rule below names the spelling it handles.
using System.Text.RegularExpressions;

namespace com.ibm.as400.access;

internal static partial class Db2SqlRewriter
{
    internal enum Kind { Word, QuotedName, Literal, Number, Symbol, Space, Comment, Parameter }

    internal sealed record Token(Kind Kind, string Text)
    {
        public bool Is(string word) => Kind == Kind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The statement in PostgreSQL's spelling, and how many parameter markers it has.</summary>
    public static (string Sql, int ParameterCount) Rewrite(string sql)
    {
        List<Token> tokens = Tokenize(sql);
        int parameters = NumberParameters(tokens);
        if (RewriteAlias(tokens) is { } alias)
            return (alias, parameters);
        FoldQuotedNames(tokens);
        tokens = RewriteQtemp(tokens);
        tokens = RewriteSpecialRegisters(tokens);
        tokens = RewriteDataTypes(tokens);
        tokens = RewriteIndexName(tokens);
        tokens = RewriteSqlProcedure(tokens);
        tokens = RewriteTableFunctions(tokens);
        tokens = RewriteReadOnly(tokens);
        tokens = RewriteCcsidCasts(tokens);
        tokens = RewriteFunctions(tokens);
        tokens = RewriteConcat(tokens);
        tokens = RewriteExceptionJoins(tokens);
        return (string.Concat(tokens.Select(t => t.Text)), parameters);
    }

    /// <summary>Parameter markers <c>?</c> become PostgreSQL's positional <c>$1</c>, <c>$2</c>...</summary>
    private static int NumberParameters(List<Token> tokens)
    {
        int count = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Kind == Kind.Parameter)
                tokens[i] = tokens[i] with { Text = "$" + ++count };
        }
        return count;
    }

    /// <summary>
    /// A delimited name in upper case ("CLIENTES") is the ordinary name CLIENTES in Db2;
    /// PostgreSQL folds ordinary names to lower case, so it becomes "clientes".
    /// </summary>
    private static void FoldQuotedNames(List<Token> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Kind == Kind.QuotedName && OrdinaryUpperName().IsMatch(tokens[i].Text))
                tokens[i] = tokens[i] with { Text = tokens[i].Text.ToLowerInvariant() };
        }
    }

    /// <summary>QTEMP, the job's own library, is the session's temporary schema.</summary>
    private static List<Token> RewriteQtemp(List<Token> tokens)
    {
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            bool qtemp = tokens[i].Is("QTEMP") || (tokens[i].Kind == Kind.QuotedName && tokens[i].Text == "\"qtemp\"");
            if (qtemp && tokens[i + 1].Kind == Kind.Symbol && tokens[i + 1].Text == ".")
                tokens[i] = new Token(Kind.Word, "pg_temp");
        }
        return tokens;
    }

    /// <summary>CURRENT SERVER (the system's name) is a function of the stand-in.</summary>
    private static List<Token> RewriteSpecialRegisters(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Is("CURRENT") && NextWord(tokens, i, out int next) && tokens[next].Is("SERVER"))
            {
                output.Add(new Token(Kind.Word, "sysibm.current_server()"));
                i = next;
                continue;
            }
            output.Add(tokens[i]);
        }
        return output;
    }

    /// <summary>Data types PostgreSQL spells otherwise: DOUBLE (DOUBLE PRECISION), CLOB(n) (text), BLOB(n) (bytea).</summary>
    private static List<Token> RewriteDataTypes(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            if (token.Is("DOUBLE") && !(NextWord(tokens, i, out int after) && tokens[after].Is("PRECISION")))
            {
                output.Add(new Token(Kind.Word, "DOUBLE PRECISION"));
                continue;
            }

            string? replacement = token.Is("CLOB") ? "text" : token.Is("BLOB") ? "bytea" : null;
            if (replacement is not null && SkipLength(tokens, i, out int end))
            {
                output.Add(new Token(Kind.Word, replacement));
                i = end;
                continue;
            }
            output.Add(token);
        }
        return output;
    }

    /// <summary>
    /// CREATE [UNIQUE] INDEX lib.name ON lib.table (...): PostgreSQL makes an index in the schema
    /// of its table and takes no library before its name, so the library goes.
    /// </summary>
    private static List<Token> RewriteIndexName(List<Token> tokens)
    {
        int k = Skip(tokens, 0);
        if (k >= tokens.Count || !tokens[k].Is("CREATE"))
            return tokens;
        k = Skip(tokens, k + 1);
        if (k < tokens.Count && tokens[k].Is("UNIQUE"))
            k = Skip(tokens, k + 1);
        if (k >= tokens.Count || !tokens[k].Is("INDEX") || !NextSignificant(tokens, k, out int library)
            || !NextSignificant(tokens, library, out int dot) || tokens[dot].Text != ".")
            return tokens;
        tokens.RemoveRange(library, dot - library + 1);
        return tokens;
    }

    /// <summary>A length in parentheses after a type name: (n), (nK), (nM), (nG).</summary>
    private static bool SkipLength(List<Token> tokens, int i, out int end)
    {
        end = i;
        if (!NextSignificant(tokens, i, out int open) || tokens[open].Text != "(")
            return false;
        int j = open + 1;
        while (j < tokens.Count && tokens[j].Kind == Kind.Space) j++;
        if (j >= tokens.Count || tokens[j].Kind != Kind.Number && !LobLength().IsMatch(tokens[j].Text))
            return false;
        j++;
        if (j < tokens.Count && tokens[j].Kind == Kind.Word && LobUnit().IsMatch(tokens[j].Text)) j++;
        while (j < tokens.Count && tokens[j].Kind == Kind.Space) j++;
        if (j >= tokens.Count || tokens[j].Text != ")")
            return false;
        end = j;
        return true;
    }

    /// <summary>
    /// An SQL procedure of Db2 (LANGUAGE SQL, a BEGIN ... END body or a single statement,
    /// SET v = expr) becomes a PL/pgSQL procedure; the options PostgreSQL lacks between
    /// the parameter list and the body are left out.
    /// </summary>
    private static List<Token> RewriteSqlProcedure(List<Token> tokens)
    {
        int k = Skip(tokens, 0);
        if (k >= tokens.Count || !tokens[k].Is("CREATE"))
            return tokens;
        k = Skip(tokens, k + 1);
        if (k < tokens.Count && tokens[k].Is("OR"))
            k = Skip(tokens, Skip(tokens, k + 1) + 1);
        if (k >= tokens.Count || !tokens[k].Is("PROCEDURE"))
            return tokens;

        // The parameter list ends the header.
        int open = k;
        while (open < tokens.Count && tokens[open].Text != "(") open++;
        if (open >= tokens.Count)
            return tokens;
        int depth = 0, close = open;
        for (; close < tokens.Count; close++)
        {
            if (tokens[close].Text == "(") depth++;
            else if (tokens[close].Text == ")" && --depth == 0) break;
        }
        if (close >= tokens.Count)
            return tokens;

        // Options until the body: the body starts at BEGIN or at the single statement.
        string[] statementStarts = ["BEGIN", "SET", "INSERT", "UPDATE", "DELETE", "SELECT", "CALL", "VALUES", "IF", "MERGE"];
        int body = close + 1;
        bool sqlLanguage = true;
        for (; body < tokens.Count; body++)
        {
            Token token = tokens[body];
            if (token.Is("LANGUAGE") && NextWord(tokens, body, out int language))
            {
                sqlLanguage = tokens[language].Is("SQL");
                body = language;
                continue;
            }
            if (token.Kind == Kind.Word && statementStarts.Any(token.Is))
                break;
        }
        if (!sqlLanguage || body >= tokens.Count)
            return tokens;

        var bodyTokens = tokens.Skip(body).ToList();
        while (bodyTokens.Count > 0 && (bodyTokens[^1].Kind is Kind.Space or Kind.Comment || bodyTokens[^1].Text == ";"))
            bodyTokens.RemoveAt(bodyTokens.Count - 1);
        if (!bodyTokens[0].Is("BEGIN"))
        {
            bodyTokens.Insert(0, new Token(Kind.Word, "BEGIN "));
            bodyTokens.Add(new Token(Kind.Symbol, "; END"));
        }

        var output = tokens.Take(close + 1).ToList();
        output.Add(new Token(Kind.Space, " LANGUAGE plpgsql AS $mibeto$ "));
        output.AddRange(AssignmentsOf(bodyTokens));
        output.Add(new Token(Kind.Space, " $mibeto$"));
        return output;
    }

    /// <summary>SET v = expr at the start of a statement is v := expr in PL/pgSQL.</summary>
    private static IEnumerable<Token> AssignmentsOf(List<Token> body)
    {
        bool statementStart = true;
        for (int i = 0; i < body.Count; i++)
        {
            Token token = body[i];
            if (statementStart && token.Is("SET") && NextSignificant(body, i, out int target)
                && NextSignificant(body, target, out int equals) && body[equals].Text == "=")
            {
                yield return body[target];
                yield return new Token(Kind.Symbol, " :=");
                i = equals;
                statementStart = false;
                continue;
            }
            if (token.Kind is not (Kind.Space or Kind.Comment))
                statementStart = token.Text == ";" || token.Is("BEGIN") || token.Is("THEN") || token.Is("ELSE") || token.Is("DO");
            yield return token;
        }
    }

    /// <summary>
    /// CREATE ALIAS lib.alias FOR lib.file [(member)] and DROP ALIAS lib.alias call the
    /// stand-in's procedures (stubs/ibmi/60_functions.sql), with the names as Db2 reads them.
    /// </summary>
    private static string? RewriteAlias(List<Token> tokens)
    {
        var words = tokens.Where(t => t.Kind is not (Kind.Space or Kind.Comment) && t.Text != ";").ToList();
        bool create = words.Count > 2 && words[0].Is("CREATE") && words[1].Is("ALIAS");
        bool drop = words.Count > 2 && words[0].Is("DROP") && words[1].Is("ALIAS");
        if (!create && !drop)
            return null;

        int i = 2;
        (string aliasLibrary, string aliasName) = QualifiedName(words, ref i);
        if (drop)
            return $"CALL qsys2.drop_alias({Literal(aliasLibrary)}, {Literal(aliasName)})";

        if (i >= words.Count || !words[i].Is("FOR"))
            return null;
        i++;
        (string fileLibrary, string fileName) = QualifiedName(words, ref i);
        string member = "NULL";
        if (i + 2 < words.Count && words[i].Text == "(" && words[i + 2].Text == ")")
            member = Literal(Db2Name(words[i + 1]));
        return $"CALL qsys2.create_alias({Literal(aliasLibrary)}, {Literal(aliasName)}, " +
               $"{Literal(fileLibrary)}, {Literal(fileName)}, {member})";
    }

    /// <summary>[library.]name, as Db2 reads it; no library is the first of the path (*LIBL).</summary>
    private static (string Library, string Name) QualifiedName(List<Token> words, ref int i)
    {
        string first = Db2Name(words[i]);
        if (i + 2 < words.Count && words[i + 1].Text == ".")
        {
            string name = Db2Name(words[i + 2]);
            i += 3;
            return (first, name);
        }
        i++;
        return ("*LIBL", first);
    }

    /// <summary>An ordinary name folds to upper case; a delimited name keeps its spelling.</summary>
    private static string Db2Name(Token token) => token.Kind == Kind.QuotedName
        ? token.Text[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal)
        : token.Text.ToUpperInvariant();

    private static string Literal(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>TABLE(f(...)) X in a FROM clause is the table function f(...) X.</summary>
    private static List<Token> RewriteTableFunctions(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        var dropClose = new HashSet<int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (dropClose.Contains(i))
                continue;
            if (tokens[i].Is("TABLE") && NextSignificant(tokens, i, out int open) && tokens[open].Text == "("
                && PreviousSignificant(output) is { } before
                && (before.Is("FROM") || before.Is("JOIN") || before.Is("LATERAL") || before.Text == ","))
            {
                dropClose.Add(Matching(tokens, open));
                i = open;
                continue;
            }
            output.Add(tokens[i]);
        }
        return output;
    }

    /// <summary>FOR READ ONLY / FOR FETCH ONLY and the isolation clause WITH NC (UR, CS, RS, RR) go.</summary>
    private static List<Token> RewriteReadOnly(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Is("FOR") && NextWord(tokens, i, out int second) && (tokens[second].Is("READ") || tokens[second].Is("FETCH"))
                && NextWord(tokens, second, out int third) && tokens[third].Is("ONLY"))
            {
                i = third;
                continue;
            }
            if (tokens[i].Is("WITH") && NextWord(tokens, i, out int level) && IsolationLevels.Any(tokens[level].Is)
                && (!NextSignificant(tokens, level, out int after) || tokens[after].Text is ")" or ";"))
            {
                i = level;
                continue;
            }
            output.Add(tokens[i]);
        }
        return output;
    }

    private static readonly string[] IsolationLevels = ["NC", "UR", "CS", "RS", "RR"];

    /// <summary>
    /// CAST(x AS CHAR(n) CCSID c): the stand-in keeps character data in one CCSID (UTF-8), so
    /// the CCSID clause goes; binary data cast to character is read in it (stubs/ibmi).
    /// </summary>
    private static List<Token> RewriteCcsidCasts(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Is("CCSID") && PreviousSignificant(output) is { Text: ")" }
                && NextSignificant(tokens, i, out int number) && tokens[number].Kind == Kind.Number)
            {
                i = number;
                continue;
            }
            output.Add(tokens[i]);
        }
        return output;
    }

    /// <summary>
    /// Functions of Db2 that PostgreSQL lacks or spells otherwise: RRN(a) (the row's position),
    /// HEX, HASH_SHA256, CHAR(x [, ISO]), DECFLOAT(n) (numeric) and INTERPRET(x AS SMALLINT).
    /// </summary>
    private static List<Token> RewriteFunctions(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            bool call = NextSignificant(tokens, i, out int open) && tokens[open].Text == "(";
            bool qualified = output.Count > 0 && output[^1].Text == ".";
            if (token.Kind != Kind.Word || qualified)
            {
                output.Add(token);
                continue;
            }
            if (token.Is("RRN") && call && NextSignificant(tokens, open, out int alias) && NextSignificant(tokens, alias, out int close)
                && tokens[close].Text == ")")
            {
                output.Add(new Token(Kind.Word, $"qsys2.rrn({tokens[alias].Text}.ctid)"));
                i = close;
            }
            else if (token.Is("HEX") && call && ColumnOfRow(tokens, open, out int row, out int column, out int last))
            {
                // HEX(a.COLUMN): the field's bytes in the record, which the row tells (60_functions.sql).
                string name = tokens[column].Kind == Kind.QuotedName
                    ? tokens[column].Text[1..^1].Replace("\"\"", "\"") : tokens[column].Text.ToLowerInvariant();
                output.Add(new Token(Kind.Word, $"qsys2.hex({tokens[row].Text}.{tokens[column].Text}, {tokens[row].Text}.*, " +
                                                $"{tokens[row].Text}.ctid, '{name.Replace("'", "''")}')"));
                i = last;
            }
            else if ((token.Is("HEX") || token.Is("HASH_SHA256")) && call)
                output.Add(new Token(Kind.Word, "qsys2." + token.Text.ToLowerInvariant()));
            else if (token.Is("CHAR") && call && !IsLength(tokens, open))
            {
                output.Add(new Token(Kind.Word, "qsys2.char"));
                int end = Matching(tokens, open);
                for (int j = open; j <= end; j++)
                {
                    bool format = DateFormats.Any(tokens[j].Is) && PreviousSignificant(tokens, j) is { Text: "," };
                    output.Add(format ? new Token(Kind.Literal, "'" + tokens[j].Text.ToUpperInvariant() + "'") : tokens[j]);
                }
                i = end;
            }
            else if (token.Is("INTERPRET") && call)
            {
                // INTERPRET(x AS type): the bytes x read as the type (60_functions.sql).
                int end = Matching(tokens, open), at = end;
                while (!tokens[at].Is("AS")) at--;
                output.Add(new Token(Kind.Word, "qsys2.interpret_" + tokens[Skip(tokens, at + 1)].Text.ToLowerInvariant()));
                output.AddRange(tokens.GetRange(open, at - open));
                output.Add(new Token(Kind.Symbol, ")"));
                i = end;
            }
            else if (token.Is("DECFLOAT"))
            {
                output.Add(new Token(Kind.Word, "numeric"));
                if (call && SkipLength(tokens, i, out int end))
                    i = end;
            }
            else
                output.Add(token);
        }
        return output;
    }

    private static readonly string[] DateFormats = ["ISO", "USA", "EUR", "JIS", "LOCAL"];

    /// <summary>(q.c): a column c of the row q, up to the closing parenthesis.</summary>
    private static bool ColumnOfRow(List<Token> tokens, int open, out int row, out int column, out int close)
    {
        column = close = -1;
        return NextSignificant(tokens, open, out row) && tokens[row].Kind is Kind.Word or Kind.QuotedName
            && NextSignificant(tokens, row, out int dot) && tokens[dot].Text == "."
            && NextSignificant(tokens, dot, out column) && tokens[column].Kind is Kind.Word or Kind.QuotedName
            && NextSignificant(tokens, column, out close) && tokens[close].Text == ")";
    }

    /// <summary>(n) after a type name: a length, not an argument list.</summary>
    private static bool IsLength(List<Token> tokens, int open)
        => NextSignificant(tokens, open, out int first) && tokens[first].Kind == Kind.Number
           && NextSignificant(tokens, first, out int after) && tokens[after].Text == ")";

    /// <summary>The infix operator CONCAT is ||; CONCAT(a, b) stays a function.</summary>
    private static List<Token> RewriteConcat(List<Token> tokens)
    {
        var output = new List<Token>(tokens.Count);
        foreach (Token token in tokens)
        {
            if (token.Is("CONCAT") && PreviousSignificant(output) is { } before
                && (before.Kind is Kind.Literal or Kind.Number or Kind.QuotedName or Kind.Parameter || before.Text == ")"
                    || before.Kind == Kind.Word && !Keywords.Any(before.Is)))
            {
                output.Add(new Token(Kind.Symbol, "||"));
                continue;
            }
            output.Add(token);
        }
        return output;
    }

    private static readonly string[] Keywords =
        ["SELECT", "WHERE", "AND", "OR", "ON", "BY", "SET", "WHEN", "THEN", "ELSE", "VALUES", "NOT", "IN", "AS", "FROM",
         "RETURN", "CASE", "HAVING", "DISTINCT", "ALL"];

    /// <summary>
    /// A LEFT EXCEPTION JOIN b keeps the rows of the left side that have no match in b: a
    /// LEFT JOIN with b.ctid IS NULL added to the WHERE clause of its query.
    /// </summary>
    private static List<Token> RewriteExceptionJoins(List<Token> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (!tokens[i].Is("LEFT") || !NextWord(tokens, i, out int exception) || !tokens[exception].Is("EXCEPTION")
                || !NextWord(tokens, exception, out int join) || !tokens[join].Is("JOIN"))
                continue;

            // The right side's correlation name: the word before its ON.
            int depth = 0, on = -1;
            for (int j = join + 1; j < tokens.Count && on < 0; j++)
            {
                if (tokens[j].Text == "(") depth++;
                else if (tokens[j].Text == ")") depth--;
                else if (depth == 0 && tokens[j].Is("ON")) on = j;
            }
            if (on < 0 || PreviousSignificant(tokens, on) is not { } correlation)
                continue;

            // The WHERE clause of this query, or where it would start.
            int where = -1, end = tokens.Count;
            depth = 0;
            for (int j = on + 1; j < tokens.Count; j++)
            {
                if (tokens[j].Text == "(") depth++;
                else if (tokens[j].Text == ")" && --depth < 0) { end = j; break; }
                else if (depth == 0 && tokens[j].Is("WHERE") && where < 0) where = j;
                else if (depth == 0 && (ClauseEnds.Any(tokens[j].Is) || tokens[j].Text == ";")) { end = j; break; }
            }

            string missing = correlation.Text + ".ctid IS NULL";
            if (where >= 0)
            {
                tokens.Insert(end, new Token(Kind.Symbol, ")"));
                tokens.Insert(where + 1, new Token(Kind.Space, $" {missing} AND ("));
            }
            else
                tokens.Insert(end, new Token(Kind.Space, $" WHERE {missing} "));
            tokens[exception] = new Token(Kind.Space, string.Empty);
        }
        return tokens;
    }

    private static readonly string[] ClauseEnds =
        ["GROUP", "HAVING", "ORDER", "FETCH", "OFFSET", "LIMIT", "UNION", "EXCEPT", "INTERSECT", "FOR", "WITH"];

    /// <summary>The index of the parenthesis that closes the one at <paramref name="open"/>.</summary>
    private static int Matching(List<Token> tokens, int open)
    {
        int depth = 0;
        for (int j = open; j < tokens.Count; j++)
        {
            if (tokens[j].Text == "(") depth++;
            else if (tokens[j].Text == ")" && --depth == 0) return j;
        }
        return tokens.Count - 1;
    }

    private static Token? PreviousSignificant(List<Token> tokens, int i = -1)
    {
        for (int j = (i < 0 ? tokens.Count : i) - 1; j >= 0; j--)
        {
            if (tokens[j].Kind is not (Kind.Space or Kind.Comment))
                return tokens[j];
        }
        return null;
    }

    private static int Skip(List<Token> tokens, int i)
    {
        while (i < tokens.Count && tokens[i].Kind is Kind.Space or Kind.Comment) i++;
        return i;
    }

    private static bool NextSignificant(List<Token> tokens, int i, out int next)
    {
        next = Skip(tokens, i + 1);
        return next < tokens.Count;
    }

    private static bool NextWord(List<Token> tokens, int i, out int next)
        => NextSignificant(tokens, i, out next) && tokens[next].Kind == Kind.Word;

    /// <summary>Words, delimited names, literals, numbers, comments, markers and symbols.</summary>
    internal static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                tokens.Add(new Token(Kind.Space, sql[start..i]));
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                tokens.Add(new Token(Kind.Comment, sql[start..i]));
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                tokens.Add(new Token(Kind.Comment, sql[start..i]));
            }
            else if (c is '\'' or '"')
            {
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == c && i + 1 < sql.Length && sql[i + 1] == c) i += 2;
                    else if (sql[i] == c) { i++; break; }
                    else i++;
                }
                tokens.Add(new Token(c == '"' ? Kind.QuotedName : Kind.Literal, sql[start..i]));
            }
            else if (char.IsLetter(c) || c is '_' or '#' or '@' or '$')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '@' or '$')) i++;
                tokens.Add(new Token(Kind.Word, sql[start..i]));
            }
            else if (char.IsDigit(c))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                tokens.Add(new Token(Kind.Number, sql[start..i]));
            }
            else if (c == '?')
            {
                i++;
                tokens.Add(new Token(Kind.Parameter, "?"));
            }
            else
            {
                i++;
                tokens.Add(new Token(Kind.Symbol, sql[start..i]));
            }
        }
        return tokens;
    }

    [GeneratedRegex("^\"[A-Z_#@$][A-Z0-9_#@$]*\"$")]
    private static partial Regex OrdinaryUpperName();

    [GeneratedRegex("^[0-9]+[KMG]?$", RegexOptions.IgnoreCase)]
    private static partial Regex LobLength();

    [GeneratedRegex("^[KMG]$", RegexOptions.IgnoreCase)]
    private static partial Regex LobUnit();
}
