/*
 * Reformats T-SQL by tokenizing it with ScriptDom and deriving statement starts, forced breaks and
 * nesting indents from the parse tree in StructuralLayout. It then walks the tokens once, emitting
 * them through LayoutWriter with clause, list and condition rules layered on top. Each line's
 * indent is the paren depth (baseIndent) plus the structural indent for that token. Afterwards the
 * output is re-tokenized and compared with the input, so any change beyond whitespace and keyword
 * case throws instead of returning altered SQL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlFormatter.Core
{
    public sealed class SqlFormattingService
    {
        /// <summary>
        /// Options are validated before the empty check, so invalid options throw even for blank
        /// input. Blank or whitespace-only SQL is returned unchanged.
        /// </summary>
        public string Format(string sql, FormattingOptions options)
        {
            if (sql == null) throw new ArgumentNullException("sql");
            if (options == null) throw new ArgumentNullException("options");
            options.Validate();
            if (string.IsNullOrWhiteSpace(sql)) return sql;
            // With (?m), ^ matches after every line break, so any line whose first non-whitespace
            // character is ':' or '!' rejects the whole input.
            if (Regex.IsMatch(sql, @"(?m)^\s*[:!]")) throw new InvalidOperationException("SQLCMD-команды пока не поддерживаются. Выделите обычный T-SQL.");
            var tokens = Tokenize(sql);
            var layout = StructuralLayout.Create(sql, tokens);
            // A single CRLF anywhere in the input makes every emitted break CRLF; otherwise LF is
            // used.
            var newline = sql.Contains("\r\n") ? "\r\n" : "\n";
            var writer = new LayoutWriter(newline, options.IndentSize, options.UseTabs);
            var baseIndent = 0;
            // Each set holds paren depths (baseIndent values): clauseIndents marks a
            // comma-separated list open at that depth, conditionIndents a WHERE/HAVING/ON
            // condition, betweenIndents a pending BETWEEN whose AND must stay on the line.
            var clauseIndents = new HashSet<int>();
            var conditionIndents = new HashSet<int>();
            var betweenIndents = new HashSet<int>();
            // Holds the source line of the last GO. The first token on a later line emits the
            // batch break and clears it.
            int? batchLine = null;
            TSqlParserToken previous = null;
            for (var i = 0; i < tokens.Count; i++) {
                var token = tokens[i];
                var text = token.Text.ToUpperInvariant();
                var previousText = previous == null ? null : previous.Text.ToUpperInvariant();
                var nextText = i + 1 < tokens.Count ? tokens[i + 1].Text.ToUpperInvariant() : "";
                // A structural statement start ends any list or condition open at this depth, so a
                // comma in the next statement is not treated as a column separator.
                if (layout.StatementBefore(token.Offset)) { clauseIndents.Remove(baseIndent); conditionIndents.Remove(baseIndent); betweenIndents.Remove(baseIndent); }
                if (layout.NewLineBefore(token.Offset)) writer.NewLine();
                // Example: a token inside one '(' within a BEGIN…END body has baseIndent 1 and
                // layout indent 1, so blockIndent is 2. If a SELECT list is open at depth 1,
                // subjectIndent becomes 3.
                var blockIndent = baseIndent + layout.Indents[i];
                var subjectIndent = blockIndent + (clauseIndents.Contains(baseIndent) || conditionIndents.Contains(baseIndent) ? 1 : 0);
                if (batchLine.HasValue && token.Line != batchLine.Value) { writer.NewLine(options.BlankLineBetweenBatches); batchLine = null; }
                if (token.TokenType == TSqlTokenType.SingleLineComment) {
                    // A comment that starts on a later line than the previous token ended stays on
                    // its own line; otherwise it trails the code. The break after it is required,
                    // because a following token on the same line would become part of the comment.
                    if (previous != null && token.Line > EndLine(previous)) writer.NewLine();
                    writer.Write(token.Text, subjectIndent, true);
                    writer.NewLine();
                }
                else if (token.TokenType == TSqlTokenType.MultilineComment) {
                    if (previous != null && token.Line > EndLine(previous)) writer.NewLine();
                    writer.Write(token.Text, subjectIndent, true);
                    // A block comment only keeps a break after it when the next token started on a
                    // later line than the comment ends.
                    if (i + 1 < tokens.Count && tokens[i + 1].Line > EndLine(token)) writer.NewLine();
                }
                else if (token.TokenType == TSqlTokenType.Go) {
                    // GO ends the batch, so all nesting and list state is reset and GO is written
                    // at column zero.
                    clauseIndents.Clear(); conditionIndents.Clear(); betweenIndents.Clear(); baseIndent = 0;
                    writer.NewLine(options.BlankLineBetweenBatches);
                    writer.Write(Case(token, options), 0, false);
                    batchLine = token.Line;
                }
                else if (text == "(") {
                    // Decides whether a space precedes the parenthesis: after these keywords, a
                    // comma and operators it does, while after a name such as a function it
                    // attaches directly.
                    var spaced = previousText == "IN" || previousText == "EXISTS" || previousText == "VALUES" ||
                        previousText == "AS" || previousText == "FROM" || previousText == "JOIN" ||
                        previousText == "APPLY" || previousText == "OVER" || previousText == "WITH" ||
                        previousText == "AND" || previousText == "OR" || previousText == "ON" || previousText == "WHERE" ||
                        previousText == "NOT" || previousText == "IF" || previousText == "WHILE" || previousText == "SELECT" ||
                        previousText == "WHEN" || previousText == "THEN" || previousText == "ELSE" || previousText == "RETURN" ||
                        previousText == "," || (previous != null && IsOperator(previous.Text));
                    writer.Write("(", subjectIndent, spaced);
                    baseIndent++;
                    // A subquery or CTE inside parentheses starts on its own line after the '('.
                    if (nextText == "SELECT" || nextText == "WITH") writer.NewLine();
                }
                else if (text == ")") {
                    // Only a group that held an open list or condition closes on a new line. The
                    // inner depth's state is cleared before the depth drops, and Math.Max keeps a
                    // stray ')' from making the depth negative.
                    var multiline = clauseIndents.Contains(baseIndent) || conditionIndents.Contains(baseIndent);
                    clauseIndents.Remove(baseIndent);
                    conditionIndents.Remove(baseIndent);
                    betweenIndents.Remove(baseIndent);
                    baseIndent = Math.Max(0, baseIndent - 1);
                    if (multiline && options.NewLineBeforeClauses) writer.NewLine();
                    writer.Write(")", baseIndent + layout.Indents[i], false);
                }
                else if (text == ",") {
                    // Only commas of a SELECT, GROUP BY or ORDER BY list at this exact depth break
                    // lines. Commas inside function arguments or VALUES tuples sit one depth
                    // deeper and stay inline.
                    if (clauseIndents.Contains(baseIndent) && options.OneColumnPerLine) {
                        if (options.LeadingCommas) { writer.NewLine(); writer.Write(",", subjectIndent, false); }
                        else { writer.Write(",", subjectIndent, false); writer.NewLine(); }
                    } else writer.Write(",", subjectIndent, false);
                }
                else if (text == ";") {
                    writer.Write(";", blockIndent, false);
                    clauseIndents.Remove(baseIndent); conditionIndents.Remove(baseIndent); betweenIndents.Remove(baseIndent);
                    // The line breaks after ';' unless a comment starts on the same source line,
                    // in which case the comment stays attached after it.
                    if (i + 1 >= tokens.Count || !IsComment(tokens[i + 1]) || tokens[i + 1].Line != token.Line) writer.NewLine();
                }
                else {
                    var keyword = token.IsKeyword();
                    var typedJoin = text == "LEFT" || text == "RIGHT" || text == "FULL" || text == "INNER" || text == "CROSS";
                    // A join type (LEFT, RIGHT, FULL, INNER, CROSS) starts a clause only when
                    // followed by JOIN, OUTER or APPLY. A bare JOIN starts one only when no join
                    // type precedes it, so 'LEFT OUTER JOIN' breaks once, before LEFT.
                    var newClause = keyword && (text == "SELECT" || text == "FROM" || text == "WHERE" || text == "HAVING" ||
                        text == "UNION" || text == "EXCEPT" || text == "INTERSECT" || text == "SET" || text == "VALUES" ||
                        text == "UPDATE" || text == "INSERT" || text == "DELETE" || text == "MERGE" ||
                        (text == "GROUP" && nextText == "BY") || (text == "ORDER" && nextText == "BY") ||
                        (typedJoin && (nextText == "JOIN" || nextText == "OUTER" || nextText == "APPLY")) ||
                        (text == "JOIN" && previousText != "LEFT" && previousText != "RIGHT" && previousText != "INNER" && previousText != "FULL" && previousText != "OUTER" && previousText != "CROSS"));
                    if (newClause) {
                        clauseIndents.Remove(baseIndent); conditionIndents.Remove(baseIndent); betweenIndents.Remove(baseIndent);
                        // subjectIndent was computed before the list state was removed, so it is
                        // reset here and clause keywords sit at block indent.
                        subjectIndent = blockIndent;
                        if (options.NewLineBeforeClauses) writer.NewLine();
                    }
                    // WHERE, HAVING and ON add one indent level to the following tokens at this
                    // depth. The level lasts until a clause keyword, ';', a statement start or the
                    // closing ')' removes it.
                    if (keyword && (text == "WHERE" || text == "HAVING" || text == "ON")) conditionIndents.Add(baseIndent);
                    if (keyword && text == "BETWEEN") betweenIndents.Add(baseIndent);
                    // The AND that pairs with a pending BETWEEN stays on the line and consumes the
                    // marker. For example, 'WHERE a BETWEEN 1 AND 2 AND b = 3' breaks only before
                    // the second AND. AND and OR outside a condition never break.
                    if (keyword && (text == "AND" || text == "OR") && conditionIndents.Contains(baseIndent)) {
                        if (text == "AND" && betweenIndents.Contains(baseIndent)) betweenIndents.Remove(baseIndent);
                        else if (options.NewLineBeforeLogicalOperators) writer.NewLine();
                    }
                    // No space is written before or after '.', so multipart names stay joined, and
                    // none is written right after '('.
                    var spaced = text != "." && previousText != "." && previousText != "(";
                    writer.Write(Case(token, options), subjectIndent, spaced);
                    // The list opens only after the keyword is written, so the keyword itself is
                    // not indented as a list item.
                    if (keyword && (text == "SELECT" || (text == "BY" && (previousText == "ORDER" || previousText == "GROUP")))) clauseIndents.Add(baseIndent);
                }
                previous = token;
            }
            var result = writer.ToString();
            // ToString drops everything after the last written value, including any trailing
            // break. A final newline is restored when the input ended with one or ends in a line
            // comment.
            if (sql.EndsWith("\n", StringComparison.Ordinal) || (tokens.Count > 0 && tokens[tokens.Count - 1].TokenType == TSqlTokenType.SingleLineComment)) result += newline;
            Verify(tokens, Tokenize(result));
            return result;
        }
        /// <summary>
        /// Indents only the first value on a line and puts a single space between other values.
        /// Breaks written after the last value are cut off by ToString.
        /// </summary>
        private sealed class LayoutWriter
        {
            private readonly StringBuilder text = new StringBuilder();
            private readonly string newline;
            private readonly int indentSize;
            private readonly bool useTabs;
            private int contentLength;
            private bool startOfLine = true;
            public LayoutWriter(string newline, int indentSize, bool useTabs) { this.newline = newline; this.indentSize = indentSize; this.useTabs = useTabs; }
            public void Write(string value, int indent, bool space)
            {
                // The indent level is repeated as tabs, or as indentSize spaces; for example,
                // level 3 with size 4 gives 12 spaces.
                if (startOfLine) { text.Append(useTabs ? '\t' : ' ', useTabs ? indent : indent * indentSize); startOfLine = false; }
                else if (space && text.Length > 0 && !char.IsWhiteSpace(text[text.Length - 1])) text.Append(' ');
                text.Append(value);
                contentLength = text.Length;
            }
            public void NewLine(bool blank = false)
            {
                // Breaks requested before any content are ignored, so output never starts with
                // empty lines.
                if (text.Length == 0) return;
                // Because of startOfLine, several rules requesting a break at the same token yield
                // a single break.
                if (!startOfLine) text.Append(newline);
                // A blank line is added only if the text does not already end in two breaks, so
                // repeated batch separators leave at most one blank line.
                if (blank && !text.ToString().EndsWith(newline + newline, StringComparison.Ordinal)) text.Append(newline);
                startOfLine = true;
            }
            public override string ToString() => text.ToString(0, contentLength);
        }
        private static string Case(TSqlParserToken token, FormattingOptions options)
        {
            // Only keywords are recased; identifiers, literals and comments keep their text, as
            // does Preserve.
            if (!token.IsKeyword()) return token.Text;
            if (options.KeywordCase == KeywordCase.Upper) return token.Text.ToUpperInvariant();
            if (options.KeywordCase == KeywordCase.Lower) return token.Text.ToLowerInvariant();
            return token.Text;
        }
        private static bool IsComment(TSqlParserToken token) => token.TokenType == TSqlTokenType.SingleLineComment || token.TokenType == TSqlTokenType.MultilineComment;
        /// <summary>
        /// Returns the last source line a token spans, counting the '\n' characters inside
        /// multi-line comments or strings.
        /// </summary>
        private static int EndLine(TSqlParserToken token) => token.Line + token.Text.Count(c => c == '\n');
        private static bool IsOperator(string text) { return new[] { "=", "<", ">", "<=", ">=", "<>", "!=", "+", "-", "*", "/", "%", "&", "|", "^" }.Contains(text); }
        private static List<TSqlParserToken> Tokenize(string sql)
        {
            // The true argument enables quoted identifiers. The first tokenizer error is reported,
            // and whitespace and end-of-file tokens are dropped so formatting and verification see
            // only significant tokens.
            var parser = new TSql160Parser(true); IList<ParseError> errors;
            var tokens = parser.GetTokenStream(new StringReader(sql), out errors);
            if (errors.Count > 0) throw new InvalidOperationException(string.Format("Ошибка SQL в строке {0}: {1}", errors[0].Line, errors[0].Message));
            return tokens.Where(t => t.TokenType != TSqlTokenType.WhiteSpace && t.TokenType != TSqlTokenType.EndOfFile).ToList();
        }
        private static void Verify(List<TSqlParserToken> before, List<TSqlParserToken> after)
        {
            if (before.Count != after.Count) throw UnsafeChange();
            for (var i = 0; i < before.Count; i++) {
                // Keywords compare case-insensitively because Case may recase them. Everything
                // else compares ordinally, so any edit to identifiers, literals or comments fails.
                if (before[i].TokenType != after[i].TokenType || !string.Equals(before[i].Text, after[i].Text, before[i].IsKeyword() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw UnsafeChange();
            }
        }
        private static Exception UnsafeChange() => new InvalidOperationException("Форматирование отменено: проверка обнаружила изменение SQL-токенов. Исходный текст сохранён.");

        /// <summary>
        /// Throws on a tokenizer error or when the two texts differ beyond whitespace and keyword
        /// case.
        /// </summary>
        public void VerifyEquivalent(string before, string after) => Verify(Tokenize(before), Tokenize(after));
    }
    /// <summary>
    /// Visits the parse tree to record offsets where a statement or line break must start, plus
    /// ranges that gain one indent level. Ranges are stored as +1/-1 deltas per token index, which
    /// Create sums into Indents.
    /// </summary>
    sealed class StructuralLayout : TSqlFragmentVisitor
    {
        private readonly IList<TSqlParserToken> tokens;
        public int[] Indents { get; }
        /// <summary>
        /// Maps a token index to its net indent delta; ranges that start or end at the same token
        /// accumulate.
        /// </summary>
        private readonly Dictionary<int, int> changes = new Dictionary<int, int>();
        private readonly HashSet<int> newLines = new HashSet<int>();
        private readonly HashSet<int> statements = new HashSet<int>();
        /// <summary>
        /// Holds the offsets of IF statements that directly follow ELSE; StartStatement skips them
        /// so 'ELSE IF' stays on one line.
        /// </summary>
        private readonly HashSet<int> elseIfContinuations = new HashSet<int>();
        private StructuralLayout(IList<TSqlParserToken> tokens) { this.tokens = tokens; Indents = new int[tokens.Count]; }
        public static StructuralLayout Create(string sql, IList<TSqlParserToken> tokens)
        {
            var layout = new StructuralLayout(tokens); IList<ParseError> errors;
            var fragment = new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            // If the full parse fails, nothing structural is recorded, every Indents entry stays
            // zero, and Format relies on its keyword rules alone.
            if (errors.Count == 0) fragment.Accept(layout);
            var indent = 0;
            // Running sum of the deltas: a +1 at token 3 and a -1 at token 7 give tokens 3 to 6
            // indent 1 and return token 7 to 0.
            for (var i = 0; i < tokens.Count; i++) {
                int change; if (layout.changes.TryGetValue(i, out change)) indent += change; layout.Indents[i] = indent;
            }
            return layout;
        }
        public bool NewLineBefore(int offset) { return newLines.Contains(offset); }
        public bool StatementBefore(int offset) { return statements.Contains(offset); }
        public override void ExplicitVisit(IfStatement node)
        {
            // The else-branch IF is registered in Body before base.ExplicitVisit descends into it,
            // so its own StartStatement is suppressed.
            StartStatement(node); Body(node.ThenStatement);
            if (node.ElseStatement != null) {
                var token = FindBefore(node.ElseStatement, "ELSE");
                if (token != null) StartStatement(token.Offset);
                Body(node.ElseStatement, true);
            }
            After(node); base.ExplicitVisit(node);
        }
        public override void ExplicitVisit(BeginEndBlockStatement node)
        {
            StartStatement(node);
            var begin = node.ScriptTokenStream[node.FirstTokenIndex];
            var end = FindLast(node, "END");
            // Indents from the token after BEGIN up to END, so END returns to the outer level. END
            // and each inner statement start their own lines.
            if (end != null) { Indent(begin.Offset + begin.Text.Length, end.Offset); StartStatement(end.Offset); }
            foreach (var statement in node.StatementList.Statements) StartStatement(statement);
            After(node); base.ExplicitVisit(node);
        }
        public override void ExplicitVisit(SearchedCaseExpression node) { Case(node, node.WhenClauses); base.ExplicitVisit(node); }
        public override void ExplicitVisit(SimpleCaseExpression node) { Case(node, node.WhenClauses); base.ExplicitVisit(node); }
        /// <summary>
        /// Puts END and each WHEN and ELSE on their own lines with the body one level in. Each THEN
        /// or ELSE result starts a line one level deeper still. Nothing is recorded if END is not
        /// found.
        /// </summary>
        private void Case<T>(CaseExpression node, IList<T> clauses) where T : WhenClause
        {
            var begin = node.ScriptTokenStream[node.FirstTokenIndex];
            var end = FindLast(node, "END");
            if (end == null) return;
            Indent(begin.Offset + begin.Text.Length, end.Offset);
            newLines.Add(end.Offset);
            foreach (var clause in clauses) { newLines.Add(clause.StartOffset); Expression(clause.ThenExpression); }
            if (node.ElseExpression != null) { var token = FindBefore(node.ElseExpression, "ELSE"); if (token != null) newLines.Add(token.Offset); Expression(node.ElseExpression); }
        }
        private void Expression(TSqlFragment node)
        {
            if (node == null) return;
            // The range ends at the first token at or after the fragment's end offset, which is
            // where the -1 delta lands.
            Indent(node.StartOffset, node.StartOffset + node.FragmentLength);
            newLines.Add(node.StartOffset);
        }
        private void Body(TSqlStatement node, bool elseBranch = false)
        {
            if (node == null) return;
            // An IF directly under ELSE is neither indented nor started on a new line.
            if (elseBranch && node is IfStatement) { elseIfContinuations.Add(node.StartOffset); return; }
            StartStatement(node);
            // BEGIN…END bodies are skipped here because their own visit indents the interior,
            // which keeps BEGIN and END at the IF's level.
            if (!(node is BeginEndBlockStatement)) Indent(node.StartOffset, node.StartOffset + node.FragmentLength);
        }
        private void StartStatement(TSqlFragment node) { StartStatement(node.StartOffset); }
        private void StartStatement(int offset)
        {
            if (elseIfContinuations.Contains(offset)) return;
            newLines.Add(offset); statements.Add(offset);
        }
        private void After(TSqlFragment node)
        {
            // Takes the first token at or past the node's end and skips one ';' so it stays on the
            // node's line. The following token, if any, becomes a statement start.
            var end = LowerBound(node.StartOffset + node.FragmentLength);
            if (end < tokens.Count && tokens[end].Text == ";") end++;
            if (end < tokens.Count) StartStatement(tokens[end].Offset);
        }
        private void Indent(int start, int end) { Change(LowerBound(start), 1); Change(LowerBound(end), -1); }
        private void Change(int index, int value) { int old; changes.TryGetValue(index, out old); changes[index] = old + value; }
        /// <summary>
        /// Binary search for the first token whose offset is not less than the given offset, or the
        /// token count if there is none. For example, offsets [0,7,12] with 8 give 2.
        /// </summary>
        private int LowerBound(int offset)
        {
            var low = 0; var high = tokens.Count;
            while (low < high) { var middle = low + (high - low) / 2; if (tokens[middle].Offset < offset) low = middle + 1; else high = middle; }
            return low;
        }
        private static TSqlParserToken FindBefore(TSqlFragment node, string keyword)
        {
            // Scans backward from the token before the node for the nearest keyword with this
            // text, case-insensitively.
            for (var i = node.FirstTokenIndex - 1; i >= 0; i--) { var token = node.ScriptTokenStream[i]; if (token.IsKeyword() && string.Equals(token.Text, keyword, StringComparison.OrdinalIgnoreCase)) return token; }
            return null;
        }
        private static TSqlParserToken FindLast(TSqlFragment node, string keyword)
        {
            // Scans the node's own tokens from the end, so a nested CASE or block still finds its
            // own closing END rather than an inner one.
            for (var i = node.LastTokenIndex; i >= node.FirstTokenIndex; i--) { var token = node.ScriptTokenStream[i]; if (token.IsKeyword() && string.Equals(token.Text, keyword, StringComparison.OrdinalIgnoreCase)) return token; }
            return null;
        }
    }
}
