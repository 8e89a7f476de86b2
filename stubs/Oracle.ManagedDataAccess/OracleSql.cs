// Plain stand-in for Oracle.ManagedDataAccess (SQL rewriting) handing the work to PostgreSQL: the few Oracle forms the site uses.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Rewrites only these Oracle forms: a BEGIN call; END; block, SELECT UNIQUE, TABLE(expr) in a FROM,
    /// CURSOR(subquery), ROWID, START WITH/CONNECT BY PRIOR with SYS_CONNECT_BY_PATH and (+) outer joins.
    /// String literals, quoted names and comments are masked first and never touched.
    /// </summary>
    internal static class OracleSql
    {
        private static readonly Regex Worth = R(@"\bUNIQUE\b|\bTABLE\s*\(|\bCURSOR\s*\(|\bROWID\b|\(\s*\+\s*\)|\bCONNECT\s+BY\b|^\s*BEGIN\b");
        private static readonly Regex Masked = R("\u0001(\\d+)\u0002");
        private static readonly Regex BlockRe = R(@"^\s*BEGIN\s+(?<call>[\w$#.]+)\s*(?<args>\(.*\))?\s*;\s*END\s*;?\s*$");
        private static readonly Regex UniqueRe = R(@"\b(SELECT\s+)UNIQUE\b");
        private static readonly Regex TableRe = R(@"(\bFROM|\bJOIN|,)(\s*)TABLE\s*\(");
        private static readonly Regex CursorRe = R(@"\bCURSOR(\s*\()");
        private static readonly Regex RowIdRe = R(@"(?<![\w$#])ROWID(?![\w$#])");
        private static readonly Regex SelectRe = R(@"^\s*SELECT\s");
        private static readonly Regex StartWithRe = R(@"\bSTART\s+WITH\b");
        private static readonly Regex ConnectByRe = R(@"\GSTART\s+WITH\s+(?<start>.+?)\s+CONNECT\s+BY\s+PRIOR\s+(?<a>[\w$#.]+)\s*=\s*(?<b>[\w$#.]+)\s*;?\s*$");
        private static readonly Regex PathRe = R("\\bSYS_CONNECT_BY_PATH\\s*\\(\\s*(?<e>[^(),]+?)\\s*,\\s*(?<sep>\u0001\\d+\u0002)\\s*\\)");
        private static readonly Regex FromRe = R(@"\bFROM\b");
        private static readonly Regex WhereRe = R(@"\bWHERE\b");
        private static readonly Regex BlockEndRe = R(@"\b(UNION|INTERSECT|MINUS|EXCEPT|ORDER\s+BY|GROUP\s+BY|HAVING|START\s+WITH|CONNECT\s+BY|FOR\s+UPDATE)\b");
        private static readonly Regex AndRe = R(@"\bAND\b");
        private static readonly Regex CommaRe = R(",");
        private static readonly Regex JoinRe = R(@"\bJOIN\b");
        private static readonly Regex PlusRe = R(@"\s*\(\s*\+\s*\)");
        private static readonly Regex OuterColRe = R(@"([\w$#]+)\s*\.\s*[\w$#]+\s*\(\s*\+\s*\)");
        private static readonly Regex OpenBetweenRe = R(@"\bBETWEEN\b(?!.*\bAND\b)");

        private static Regex R(string pattern) => new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Unlike the Oracle provider, which sends command text to the server as written, this stub
        /// turns only the listed forms into PostgreSQL. Any other Oracle construct reaches the
        /// server unchanged.
        /// </summary>
        public static string Rewrite(string sql)
        {
            if (!Worth.IsMatch(sql))
            {
                return sql;
            }
            List<string> saved = new List<string>();
            string s = Mask(sql, saved);
            // Oracle runs the block as PL/SQL. Here it becomes a SELECT of the call, so the
            // routine must exist as a PostgreSQL function and its result comes back as a row. A
            // call written without arguments gets an empty ().
            s = CallBlock(s);
            s = SelectUnique(s);
            s = TableFunction(s);
            // Oracle's CURSOR expression gives a nested cursor that the reader opens row by row.
            // ARRAY(subquery) gives one array value instead, and PostgreSQL accepts only a
            // single-column subquery there.
            s = CursorToArray(s);
            // PostgreSQL's ctid changes when a row is updated, while Oracle's ROWID normally stays
            // the same. Its text is also a (block,tuple) pair rather than Oracle's 18-character
            // form.
            s = RowIdToCtid(s);
            // Only START WITH ... CONNECT BY PRIOR a = b, with PRIOR on the left, is handled;
            // Oracle also accepts a = PRIOR b, LEVEL and NOCYCLE. Oracle returns rows in
            // depth-first order and raises an error on a cycle. This CTE has no order, and its
            // UNION ALL keeps revisiting a cycle.
            s = ConnectBy(s);
            s = OuterJoins(s);
            return Masked.Replace(s, m => saved[int.Parse(m.Groups[1].Value)]);
        }

        // Replaces '...' literals, "..." names and comments by \u0001n\u0002.
        private static string Mask(string sql, List<string> saved)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sql.Length;)
            {
                char c = sql[i];
                string two = sql.Substring(i, System.Math.Min(2, sql.Length - i));
                int end = i;
                if (c == '\'' || c == '"')
                {
                    for (end = i + 1; end < sql.Length && (sql[end] != c || (end + 1 < sql.Length && sql[end + 1] == c)); end += sql[end] == c ? 2 : 1)
                    {
                    }
                    end = System.Math.Min(end + 1, sql.Length);
                }
                else if (two == "--")
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                }
                else if (two == "/*")
                {
                    end = sql.IndexOf("*/", i + 2);
                    end = end < 0 ? sql.Length : end + 2;
                }
                if (end == i)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                sb.Append('\u0001').Append(saved.Count).Append('\u0002');
                saved.Add(sql.Substring(i, end - i));
                i = end;
            }
            return sb.ToString();
        }

        // BEGIN pkg.proc(args); END;  ->  SELECT pkg.proc(args)
        private static string CallBlock(string s)
        {
            Match m = BlockRe.Match(s);
            return m.Success ? "SELECT " + m.Groups["call"].Value + (m.Groups["args"].Success ? m.Groups["args"].Value : "()") : s;
        }

        private static string SelectUnique(string s) => UniqueRe.Replace(s, "${1}DISTINCT");

        private static string CursorToArray(string s) => CursorRe.Replace(s, "ARRAY$1");

        private static string RowIdToCtid(string s) => RowIdRe.Replace(s, "ctid::text");

        // FROM TABLE(expr)  ->  FROM expr
        private static string TableFunction(string s)
        {
            for (Match m = TableRe.Match(s); m.Success; m = TableRe.Match(s, m.Index + 1))
            {
                int open = m.Index + m.Length - 1;
                int close = BlockEnd(s, open + 1);
                if (close < s.Length)
                {
                    int keep = m.Index + m.Groups[1].Length + m.Groups[2].Length;
                    s = s.Substring(0, keep) + s.Substring(open + 1, close - open - 1) + s.Substring(close + 1);
                }
            }
            return s;
        }

        // SELECT cols FROM t [WHERE w] START WITH s CONNECT BY PRIOR a = b, SYS_CONNECT_BY_PATH(e, sep) in cols
        //   ->  a recursive CTE of each row's ctid, its a value and its paths, joined back to t and filtered by w.
        private static string ConnectBy(string s)
        {
            int startWith = FindTop(s, 0, s.Length, StartWithRe);
            Match select = SelectRe.Match(s);
            Match m = startWith < 0 ? null : ConnectByRe.Match(s, startWith);
            int fromAt = m != null && m.Success && select.Success ? FindTop(s, 0, startWith, FromRe) : -1;
            if (fromAt < 0)
            {
                return s;
            }
            int whereAt = FindTop(s, fromAt, startWith, WhereRe);
            string from = s.Substring(fromAt + 4, (whereAt < 0 ? startWith : whereAt) - fromAt - 4).Trim();
            string where = whereAt < 0 ? string.Empty : " WHERE " + s.Substring(whereAt + 5, startWith - whereAt - 5).Trim();
            // System columns are only reachable qualified once the table sits in a JOIN.
            string rowId = ItemName(from) + ".ctid";
            StringBuilder anchor = new StringBuilder(rowId + ", " + m.Groups["a"].Value);
            StringBuilder step = new StringBuilder(anchor.ToString());
            List<string> paths = new List<string>();
            string cols = PathRe.Replace(s.Substring(select.Length, fromAt - select.Length), p =>
            {
                string e = p.Groups["e"].Value, sep = p.Groups["sep"].Value;
                int k = paths.IndexOf(e + "," + sep);
                if (k < 0)
                {
                    k = paths.Count;
                    paths.Add(e + "," + sep);
                    anchor.AppendFormat(", concat({0}, {1})", sep, e);
                    step.AppendFormat(", concat(cb__.cb_p{0}, {1}, {2})", k, sep, e);
                }
                return "cb__.cb_p" + k;
            });
            string names = "cb_row, cb_key" + string.Concat(paths.Select((p, k) => ", cb_p" + k));
            return string.Format(
                "WITH RECURSIVE cb__({0}) AS (SELECT {1} FROM {2} WHERE {3} UNION ALL SELECT {4} FROM {2} JOIN cb__ ON {5} = cb__.cb_key) SELECT {6} FROM {2} JOIN cb__ ON {7} = cb__.cb_row{8}",
                names, anchor, from, m.Groups["start"].Value, step, m.Groups["b"].Value, cols, rowId, where);
        }

        // FROM A, B, C WHERE x AND A.k = B.k(+) AND A.j = C.j(+)  ->  FROM A LEFT JOIN B ON A.k = B.k LEFT JOIN C ON A.j = C.j WHERE x
        private static string OuterJoins(string s)
        {
            for (int i = 0; i < s.Length;)
            {
                Match m = FromRe.Match(s, i);
                if (!m.Success)
                {
                    break;
                }
                string done = OuterJoinAt(s, m.Index + m.Length);
                s = done ?? s;
                i = done == null ? m.Index + m.Length : 0;
            }
            return s;
        }

        private static string OuterJoinAt(string s, int start)
        {
            int end = BlockEnd(s, start);
            int stop = FindTop(s, start, end, BlockEndRe);
            end = stop >= 0 ? stop : end;
            int where = FindTop(s, start, end, WhereRe);
            if (where < 0)
            {
                return null;
            }
            List<string> items = SplitTop(s.Substring(start, where - start), CommaRe);
            List<string> conds = SplitTop(s.Substring(where + 5, end - where - 5), AndRe);
            if (!conds.Any(c => PlusRe.IsMatch(c)) || items.Count < 2 || items.Any(i => JoinRe.IsMatch(i)))
            {
                return null;
            }
            Dictionary<string, List<string>> outer = new Dictionary<string, List<string>>();
            foreach (string cond in conds.Where(c => PlusRe.IsMatch(c)))
            {
                Match col = OuterColRe.Match(cond);
                if (!col.Success)
                {
                    return null;
                }
                string table = col.Groups[1].Value.ToUpperInvariant();
                if (!outer.ContainsKey(table))
                {
                    outer[table] = new List<string>();
                }
                outer[table].Add(PlusRe.Replace(cond, string.Empty));
            }
            List<string> inner = items.Where(i => !outer.ContainsKey(ItemName(i).ToUpperInvariant())).ToList();
            if (inner.Count == 0 || inner.Count + outer.Count != items.Count)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(s.Substring(0, start)).Append(' ').Append(string.Join(" CROSS JOIN ", inner));
            foreach (string item in items.Except(inner))
            {
                sb.Append(" LEFT JOIN ").Append(item).Append(" ON ").Append(string.Join(" AND ", outer[ItemName(item).ToUpperInvariant()]));
            }
            List<string> rest = conds.Where(c => !PlusRe.IsMatch(c)).ToList();
            sb.Append(rest.Count > 0 ? " WHERE " + string.Join(" AND ", rest) : string.Empty);
            return sb.Append(' ').Append(s.Substring(end)).ToString();
        }

        // The alias of a FROM item, else its table name without schema.
        private static string ItemName(string item)
        {
            string last = item.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries).Last();
            return last.Substring(last.LastIndexOf('.') + 1);
        }

        // Index of the ')' closing the level that start is in, or the end of the text.
        private static int BlockEnd(string s, int start)
        {
            for (int i = start, depth = 0; i < s.Length; i++)
            {
                depth += s[i] == '(' ? 1 : s[i] == ')' ? -1 : 0;
                if (depth < 0)
                {
                    return i;
                }
            }
            return s.Length;
        }

        private static bool AtTop(string s, int start, int pos)
        {
            string part = s.Substring(start, pos - start);
            return BlockEnd(s, start) >= pos && part.Count(c => c == '(') == part.Count(c => c == ')');
        }

        private static int FindTop(string s, int start, int end, Regex re)
        {
            Match m = re.Matches(s.Substring(start, end - start)).Cast<Match>().FirstOrDefault(x => AtTop(s, start, start + x.Index));
            return m == null ? -1 : start + m.Index;
        }

        // Splits text at separators outside parentheses; "x BETWEEN a AND b" stays whole.
        private static List<string> SplitTop(string text, Regex separator)
        {
            List<string> parts = new List<string>();
            int from = 0;
            foreach (Match m in separator.Matches(text))
            {
                string part = text.Substring(from, m.Index - from);
                if (AtTop(text, 0, m.Index) && !OpenBetweenRe.IsMatch(part))
                {
                    parts.Add(part.Trim());
                    from = m.Index + m.Length;
                }
            }
            parts.Add(text.Substring(from).Trim());
            return parts;
        }
    }
}
