/*
 * Checks SqlFormattingService.Format against exact expected text, first with the defaults and then
 * with one option changed at a time. It also checks what Format refuses and how VerifyEquivalent
 * compares token sequences. Format takes source text and a FormattingOptions and returns text with
 * keywords cased and operators spaced. Clauses, columns, CASE branches and logical operators are
 * broken onto indented lines.
 */
using System;
using SqlFormatter.Core;
using Xunit;

namespace SqlFormatter.Core.Tests
{
    public class SqlFormattingServiceTests
    {
        private readonly SqlFormattingService formatter = new SqlFormattingService();

        [Fact]
        public void FormatsScriptWithDefaults()
        {
            // One script covers IF/BEGIN/ELSE, a CASE expression, BETWEEN and a second batch after
            // go. The AND inside BETWEEN stays inline, while the AND joining WHERE conditions
            // starts a continuation line, and go keeps its lowercase between blank lines.
            var sql = "if @Status=1 begin select c.Id,c.Name,case when c.IsActive=1 then N'Да' else N'Нет' end as StatusName from dbo.Customers c where c.Id>0 and c.Age between 18 and 65; end else select 0;\ngo\nselect 1";
            var expected = string.Join("\n",
                "IF @Status = 1",
                "BEGIN",
                "    SELECT c.Id,",
                "        c.Name,",
                "        CASE",
                "            WHEN c.IsActive = 1 THEN",
                "                N'Да'",
                "            ELSE",
                "                N'Нет'",
                "        END AS StatusName",
                "    FROM dbo.Customers c",
                "    WHERE c.Id > 0",
                "        AND c.Age BETWEEN 18 AND 65;",
                "END",
                "ELSE",
                "    SELECT 0;",
                "",
                "go",
                "",
                "SELECT 1");
            // Each continuation sits one indent below what it belongs to. Inside BEGIN the SELECT
            // is at 4 spaces and the later columns at 8. Each CASE value is at 16, one level under
            // its WHEN or ELSE.
            Assert.Equal(expected, formatter.Format(sql, new FormattingOptions()));
            // A parenthesis after a keyword or a comma is spaced; only a function name takes it directly.
            Assert.Equal("IF (1 = 1)\n    SELECT (1), (2), count(*)", formatter.Format("if(1=1) select(1),(2),count(*)", new FormattingOptions { OneColumnPerLine = false }));
        }

        [Theory]
        [InlineData("KeywordCase", "select a,\n    b\nfrom t\nwhere x = 1\n    and y = 2\n\ngo\n\nselect 1")]
        [InlineData("UseTabs", "SELECT a,\n\tb\nFROM t\nWHERE x = 1\n\tAND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("IndentSize", "SELECT a,\n  b\nFROM t\nWHERE x = 1\n  AND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("NewLineBeforeClauses", "SELECT a,\n    b FROM t WHERE x = 1\n    AND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("OneColumnPerLine", "SELECT a, b\nFROM t\nWHERE x = 1\n    AND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("LeadingCommas", "SELECT a\n    , b\nFROM t\nWHERE x = 1\n    AND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("NewLineBeforeLogicalOperators", "SELECT a,\n    b\nFROM t\nWHERE x = 1 AND y = 2\n\ngo\n\nSELECT 1")]
        [InlineData("BlankLineBetweenBatches", "SELECT a,\n    b\nFROM t\nWHERE x = 1\n    AND y = 2\ngo\nSELECT 1")]
        public void EachOptionChangesLayout(string option, string expected)
        {
            var options = new FormattingOptions();
            switch (option) {
                case "KeywordCase": options.KeywordCase = KeywordCase.Lower; break;
                case "UseTabs": options.UseTabs = true; break;
                case "IndentSize": options.IndentSize = 2; break;
                case "NewLineBeforeClauses": options.NewLineBeforeClauses = false; break;
                case "OneColumnPerLine": options.OneColumnPerLine = false; break;
                case "LeadingCommas": options.LeadingCommas = true; break;
                case "NewLineBeforeLogicalOperators": options.NewLineBeforeLogicalOperators = false; break;
                case "BlankLineBetweenBatches": options.BlankLineBetweenBatches = false; break;
            }
            // Every row formats the same input with one option changed from its default, so each
            // expected string differs from the default layout only by that option's effect. For
            // example, IndentSize 2 moves b and AND from column 4 to column 2.
            Assert.Equal(expected, formatter.Format("Select a,b from t where x=1 and y=2\ngo\nselect 1", options));
        }

        [Fact]
        public void PreserveKeepsKeywordCase()
        {
            var options = new FormattingOptions { KeywordCase = KeywordCase.Preserve, NewLineBeforeClauses = false };
            // Preserve leaves Select and from as typed, while the doubled space still collapses to
            // one.
            Assert.Equal("Select a from T", formatter.Format("Select a  from T", options));
        }

        [Fact]
        public void KeepsLineEndingsAndEndsFinalComment()
        {
            // CRLF line endings and the input's final line break come back unchanged.
            Assert.Equal("SELECT 1;\r\nSELECT 2;\r\n", formatter.Format("select 1;\r\nselect 2;\r\n", new FormattingOptions()));
            // A trailing line comment gets a newline added, so the output ends with a line break
            // even though the input did not.
            Assert.Equal("SELECT 1 -- end\n", formatter.Format("select 1 -- end", new FormattingOptions()));
        }

        [Fact]
        public void RefusesWhatItCannotFormat()
        {
            var options = new FormattingOptions();
            // An SQLCMD directive such as :r is refused with InvalidOperationException instead of
            // being formatted.
            Assert.StartsWith("SQLCMD", Assert.Throws<InvalidOperationException>(() => formatter.Format("select 1\n:r other.sql", options)).Message);
            // Written without spaces around the dot, "1 . 5" would become the one token 1.5.
            Assert.StartsWith("Форматирование отменено", Assert.Throws<InvalidOperationException>(() => formatter.Format("select 1 . 5", options)).Message);
            var lexical = Assert.Throws<InvalidOperationException>(() => formatter.Format("select 'abc", options));
            Assert.StartsWith("Ошибка SQL в строке 1", lexical.Message);
            // Invalid options are refused with ArgumentException, both a zero indent and a
            // KeywordCase value outside the enum.
            Assert.Throws<ArgumentException>(() => formatter.Format("select 1", new FormattingOptions { IndentSize = 0 }));
            Assert.Throws<ArgumentException>(() => formatter.Format("select 1", new FormattingOptions { KeywordCase = (KeywordCase)7 }));
            Assert.Throws<ArgumentNullException>(() => formatter.Format(null, options));
            Assert.Throws<ArgumentNullException>(() => formatter.Format("select 1", null));
            // Whitespace-only input comes back exactly as given, tabs and CRLF included.
            Assert.Equal(" \r\n\t", formatter.Format(" \r\n\t", options));
        }

        [Fact]
        public void VerifyEquivalentComparesTokens()
        {
            // Whitespace and keyword case may differ between the two texts. A changed literal
            // throws InvalidOperationException, and so does a change in letter case inside a
            // string literal.
            formatter.VerifyEquivalent("select a,b from t where x=1", "SELECT a,\n    b\nFROM t\nWHERE x = 1");
            Assert.Throws<InvalidOperationException>(() => formatter.VerifyEquivalent("select a from t where x=1", "select a from t where x=2"));
            Assert.Throws<InvalidOperationException>(() => formatter.VerifyEquivalent("select 'a'", "select 'A'"));
        }
    }
}
