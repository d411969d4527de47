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
        FoldQuotedNames(tokens);
        tokens = RewriteQtemp(tokens);
        tokens = RewriteSpecialRegisters(tokens);
        tokens = RewriteDataTypes(tokens);
        tokens = RewriteSqlProcedure(tokens);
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
