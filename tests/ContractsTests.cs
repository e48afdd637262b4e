/*
 * Exercises the shared contracts helpers with literal inputs, so no database or process is needed.
 * The helpers cover mapping between the ASA_-prefixed and legacy spellings of the sync objects,
 * and rewriting SQL so identifiers carry one prefix. They also cover validating, splitting and
 * hashing view scripts, the columns each view must expose, and checks on object names in settings.
 * The last group packs a fiscal year into source ids and unpacks it again. Each test calls static
 * methods directly and checks only their return values or exceptions.
 */
using System.Linq;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void ObjectNamesKnowBothSpellingsAndNothingElse()
        {
            // The input is all lowercase while the result has mixed casing, so LegacyName's casing
            // does not come from the input text.
            Assert.Equal("TorriTecInvoiceLog", AccountingObjectNames.LegacyName("asa_torritecinvoicelog"));
            Assert.Equal("ASA_TorriTecUpdateData", AccountingObjectNames.AsaName("TorriTecUpdateData"));
            // A name outside this family gives null rather than an unprefixed copy.
            Assert.Null(AccountingObjectNames.LegacyName("Customers"));
            // Candidates lists the prefixed spelling first and the legacy spelling second.
            Assert.Equal(new[] { "ASA_TorriTecInvoiceView", "TorriTecInvoiceView" }, AccountingObjectNames.Candidates("TorriTecInvoiceView"));
            Assert.True(AccountingObjectNames.AreSameObject("ASA_TorriTecInvoiceViewReturn", "TorriTecInvoiceViewReturn"));
            // Names are compared whole: a name that only starts with another name, as the view
            // does with the return view, is a different object.
            Assert.False(AccountingObjectNames.AreSameObject("TorriTecInvoiceView", "TorriTecInvoiceViewReturn"));
        }

        [Fact]
        public void RewriteRenamesInsideIdentifiersAndNeverPrefixesTwice()
        {
            // The table name already carries the prefix, but the column and index names contain
            // the legacy name inside longer identifiers, and the last line names a view that the
            // callback declines.
            const string sql = "CREATE TABLE [dbo].[ASA_TorriTecInvoiceLog] ([TorriTecInvoiceLogId] BIGINT);\r\n" +
                "CREATE INDEX [IX_TorriTecInvoiceLog_InternalInvoiceId] ON [dbo].[ASA_TorriTecInvoiceLog] (x);\r\n" +
                "SELECT * FROM [dbo].[TorriTecInvoiceViewReturn];";
            // The callback returns a new name only for names ending in "Log" and returns null to
            // leave a name as it is.
            var rewritten = AccountingObjectNames.RewriteObjectNames(sql, legacy => legacy.EndsWith("Log") ? AccountingObjectNames.AsaName(legacy) : null);
            // The column and index names are rewritten inside their identifiers, the already
            // prefixed table name is not prefixed a second time, and the declined view passes
            // through unchanged.
            Assert.Equal("CREATE TABLE [dbo].[ASA_TorriTecInvoiceLog] ([ASA_TorriTecInvoiceLogId] BIGINT);\r\n" +
                "CREATE INDEX [IX_ASA_TorriTecInvoiceLog_InternalInvoiceId] ON [dbo].[ASA_TorriTecInvoiceLog] (x);\r\n" +
                "SELECT * FROM [dbo].[TorriTecInvoiceViewReturn];", rewritten);
        }

        /// <summary>
        /// Both scripts are accepted: bracketed or bare schema, CREATE or ALTER, prefixed or legacy
        /// name, and a leading line comment.
        /// </summary>
        [Theory]
        [InlineData("CREATE VIEW [dbo].[ASA_TorriTecInvoiceView] AS SELECT 1 AS InvoiceId")]
        [InlineData("-- note\r\nALTER VIEW dbo.TorriTecInvoiceView\r\nAS SELECT 1 AS InvoiceId")]
        public void ValidateScriptAcceptsOneCreateOrAlterOfTheNamedView(string script)
        {
            AccountingScriptTools.ValidateScript(0, "TorriTecInvoiceView", script);
            // ExtractViewBody is given the prefixed name and still finds the body of the
            // legacy-named script, starting at AS.
            Assert.Equal("AS SELECT 1 AS InvoiceId", AccountingScriptTools.ExtractViewBody(script, "ASA_TorriTecInvoiceView"));
        }

        /// <summary>
        /// Every row must be refused: a view whose name only starts with the expected one, a second
        /// batch after GO, a procedure where a view is expected, a statement before the CREATE, and
        /// an update-procedure type checked against a view name.
        /// </summary>
        [Theory]
        [InlineData(AccountingScriptTypes.View, "CREATE VIEW dbo.TorriTecInvoiceViewReturn AS SELECT 1")]
        [InlineData(AccountingScriptTypes.View, "CREATE VIEW dbo.TorriTecInvoiceView AS SELECT 1\r\nGO\r\nDROP TABLE dbo.Customers")]
        [InlineData(AccountingScriptTypes.View, "CREATE PROCEDURE dbo.TorriTecInvoiceView AS SELECT 1")]
        [InlineData(AccountingScriptTypes.View, "DROP TABLE dbo.Customers; CREATE VIEW dbo.TorriTecInvoiceView AS SELECT 1")]
        [InlineData(AccountingScriptTypes.UpdateProcedure, "CREATE PROCEDURE dbo.TorriTecUpdateData AS SELECT 1")]
        public void ValidateScriptRejectsOtherObjectsBatchesAndTypes(byte type, string script)
        {
            Assert.Throws<System.InvalidOperationException>(() => AccountingScriptTools.ValidateScript(type, "TorriTecInvoiceView", script));
        }

        [Fact]
        public void SplitBatchesOnGoLinesAndHashIgnoresLayoutAndVerb()
        {
            // GO splits the script in any casing, but a GO inside a string literal does not. The
            // separator takes the \r before its line break, so the \n after it opens the next
            // batch, and the lone \n after the last GO yields no batch.
            Assert.Equal(new[] { "SELECT 1\r\n", "\nSELECT 'GO'\r\n" }, AccountingScriptTools.SplitBatches("SELECT 1\r\ngo\r\nSELECT 'GO'\r\nGO\r\n"));
            // The hash is 64 characters long. It stays the same across CREATE versus lowercase
            // alter and different line breaks and indentation, but changes when the body changes.
            var hash = AccountingScriptTools.ComputeCanonicalHash("CREATE VIEW dbo.TorriTecInvoiceView\r\n  AS SELECT 1", 1);
            Assert.Equal(64, hash.Length);
            Assert.Equal(hash, AccountingScriptTools.ComputeCanonicalHash("alter view dbo.TorriTecInvoiceView AS SELECT 1", 1));
            Assert.NotEqual(hash, AccountingScriptTools.ComputeCanonicalHash("CREATE VIEW dbo.TorriTecInvoiceView AS SELECT 2", 1));
        }

        [Fact]
        public void ReturnViewRequiresItsSourceColumn()
        {
            // For script type 1, the return view expects InvoiceSourceId before InvoiceId and the
            // sale view only InvoiceId; both name spellings are accepted.
            Assert.Equal(new[] { "InvoiceSourceId", "InvoiceId" }, AccountingScriptTools.ExpectedColumns(1, "TorriTecInvoiceViewReturn"));
            Assert.Equal(new[] { "InvoiceId" }, AccountingScriptTools.ExpectedColumns(1, "ASA_TorriTecInvoiceView"));
            // The sale kind's column list holds the row key for kind 1, marked as not required.
            Assert.Contains(AccountingViewExpectations.Columns(AccountingInvoiceKinds.Sale), x => x.name == AccountingViewExpectations.RowKey(1) && !x.required);
        }

        [Fact]
        public void NamingValidatesSchemasAndViewNames()
        {
            // A sale view name may carry a suffix after an underscore, but an empty suffix or the
            // return view's name does not count.
            Assert.True(DatabaseObjectNaming.IsViewName(AccountingInvoiceKinds.Sale, "ASA_TorriTecInvoiceView_Branch2"));
            Assert.False(DatabaseObjectNaming.IsViewName(AccountingInvoiceKinds.Sale, "ASA_TorriTecInvoiceView_"));
            Assert.False(DatabaseObjectNaming.IsViewName(AccountingInvoiceKinds.Sale, "TorriTecInvoiceViewReturn"));
            // Validate returns null for acceptable settings, including a schema padded with spaces
            // and a legacy-spelled sale view with a suffix. A schema that starts with a digit, or
            // a return view with an unrelated name, gives a message.
            Assert.Null(DatabaseObjectNaming.Validate(new DatabaseObjectSettings { programSchema = " sales ", saleView = new DatabaseObjectRef { name = "TorriTecInvoiceView_B" } }));
            Assert.NotNull(DatabaseObjectNaming.Validate(new DatabaseObjectSettings { programSchema = "1bad" }));
            Assert.NotNull(DatabaseObjectNaming.Validate(new DatabaseObjectSettings { returnView = new DatabaseObjectRef { name = "Returns" } }));
        }

        [Fact]
        public void SourceIdsEncodeTheYearAndDecodeOnlyEncodedIds()
        {
            // Encode puts the year in front of a twelve-digit local id: 1402 followed by
            // 000000000057 gives 1402000000000057. A local id of 0 encodes to 0 itself, and year
            // 1299 is out of range.
            Assert.Equal(1402000000000057L, AccountingSourceIds.Encode(1402, 57));
            Assert.Equal(0L, AccountingSourceIds.Encode(1402, 0));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => AccountingSourceIds.Encode(1299, 1));
            // TryDecode refuses an id whose local part is 0. A plain id such as 57 also gives
            // false, yet leaves year 0 and the id itself in local.
            Assert.True(AccountingSourceIds.TryDecode(1402000000000057L, out var year, out var local));
            Assert.Equal((1402, 57L), (year, local));
            Assert.False(AccountingSourceIds.TryDecode(1402000000000000L, out year, out local));
            Assert.False(AccountingSourceIds.TryDecode(57, out year, out local));
            Assert.Equal((0, 57L), (year, local));
        }
    }
}
