using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorriTec.AccountingSync.Contracts
{
    /// <summary>
    /// Checks and takes apart the scripts the panel sends for the contract objects: a view, a log table or the
    /// update procedure, each one CREATE or ALTER of that object alone.
    /// </summary>
    public static class AccountingScriptTools
    {
        private const string Identifier = @"(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{Nd}_]*)";

        private static readonly Regex Header = new Regex(
            @"^(?:\s+|--[^\n]*\n|/\*.*?\*/)*(?<verb>CREATE(?:\s+OR\s+ALTER)?|ALTER)\s+(?<type>VIEW|PROCEDURE|PROC|TABLE)\s+" +
            @"(?:(?<schema>" + Identifier + @")\s*\.\s*)?(?<name>" + Identifier + ")",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        private static readonly Regex GoLine = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static IEnumerable<string> AllowedProcedureNames
        {
            get { return AccountingObjectNames.Candidates(AccountingObjectNames.UpdateProcedureKey); }
        }

        /// <summary>Payloads older than script types send 0, which means a view.</summary>
        public static byte NormalizeScriptType(byte scriptType)
        {
            return scriptType == 0 ? AccountingScriptTypes.View : scriptType;
        }

        public static bool IsAllowedObjectName(string name, byte scriptType)
        {
            var key = AccountingObjectNames.LegacyName(name);
            switch (NormalizeScriptType(scriptType))
            {
                case AccountingScriptTypes.View:
                    return AccountingObjectNames.ViewKeys.Contains(key);
                case AccountingScriptTypes.LogTable:
                    return AccountingObjectNames.LogTableKeys.Contains(key);
                case AccountingScriptTypes.UpdateProcedure:
                    return key == AccountingObjectNames.UpdateProcedureKey;
                default:
                    return false;
            }
        }

        public static void EnsureExpectedObjectName(string name, byte scriptType)
        {
            if (!IsAllowedObjectName(name, scriptType))
            {
                throw new InvalidOperationException("شیء «" + name + "» برای این نوع اسکریپت مجاز نیست.");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException unless the script is one batch that creates or alters the named
        /// object, with the statement that the script type calls for.
        /// </summary>
        public static void ValidateScript(byte scriptType, string objectName, string sqlScript)
        {
            scriptType = NormalizeScriptType(scriptType);
            EnsureExpectedObjectName(objectName, scriptType);
            if (string.IsNullOrWhiteSpace(sqlScript))
            {
                throw new InvalidOperationException("متن اسکریپت خالی است.");
            }
            if (SplitBatches(sqlScript).Count != 1)
            {
                throw new InvalidOperationException("اسکریپت باید فقط یک بخش (بدون GO) داشته باشد.");
            }
            var header = Match(sqlScript);
            var type = header.Groups["type"].Value.ToUpperInvariant();
            var expected = scriptType == AccountingScriptTypes.View ? "VIEW" : scriptType == AccountingScriptTypes.LogTable ? "TABLE" : "PROC";
            if (!type.StartsWith(expected, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("نوع شیء در اسکریپت با نوع خواسته\u200Cشده یکی نیست.");
            }
            if (!AccountingObjectNames.AreSameObject(Unquote(header.Groups["name"].Value), objectName))
            {
                throw new InvalidOperationException("اسکریپت شیء دیگری جز «" + objectName + "» را می\u200Cسازد.");
            }
        }

        /// <summary>What follows the view's name in its CREATE or ALTER statement, e.g. "AS SELECT ...".</summary>
        public static string ExtractViewBody(string sqlScript, string viewName)
        {
            ValidateScript(AccountingScriptTypes.View, viewName, sqlScript);
            return Body(sqlScript);
        }

        /// <summary>What follows the procedure's name: its parameters, then AS and the statements.</summary>
        public static string ExtractProcedureBody(string sqlScript, string procedureName)
        {
            ValidateScript(AccountingScriptTypes.UpdateProcedure, procedureName, sqlScript);
            return Body(sqlScript);
        }

        /// <summary>Splits the text on lines that hold only GO; blank batches are dropped.</summary>
        public static List<string> SplitBatches(string sql)
        {
            return GoLine.Split(sql ?? string.Empty).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }

        /// <summary>
        /// SHA-256, as lower-case hex, of the definition in canonical form: CREATE or ALTER of the object's type
        /// reads as CREATE, line ends and runs of white space as one space, with no space at either end.
        /// </summary>
        public static string ComputeCanonicalHash(string definition, byte scriptType)
        {
            var text = Regex.Replace(definition ?? string.Empty, @"\s+", " ").Trim();
            var header = Header.Match(text);
            if (header.Success && NormalizeScriptType(scriptType) != AccountingScriptTypes.LogTable)
            {
                var type = header.Groups["type"].Value.ToUpperInvariant();
                text = "CREATE " + (type == "PROC" ? "PROCEDURE" : type) + text.Substring(header.Groups["type"].Index + header.Groups["type"].Length);
            }
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(x => x.ToString("x2")));
            }
        }

        /// <summary>The columns a view must have after its script is applied; none for other objects.</summary>
        public static List<string> ExpectedColumns(byte scriptType, string objectName)
        {
            var key = AccountingObjectNames.LegacyName(objectName);
            if (NormalizeScriptType(scriptType) != AccountingScriptTypes.View || !AccountingObjectNames.ViewKeys.Contains(key))
            {
                return new List<string>();
            }
            var kind = new[] { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return, AccountingInvoiceKinds.Export }
                .First(x => DatabaseObjectNaming.ViewKey(x) == key);
            return AccountingViewExpectations.Columns(kind).Where(x => x.required).Select(x => x.name).ToList();
        }

        /// <summary>A name, optionally with a schema, each part an identifier, bracketed or not.</summary>
        public static bool IsSafeProcedureName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var parts = name.Split('.');
            return parts.Length <= 2 && parts.All(x => DatabaseObjectNaming.IsIdentifier(x.StartsWith("[") && x.EndsWith("]") ? x.Substring(1, x.Length - 2) : x));
        }

        private static Match Match(string sqlScript)
        {
            var header = Header.Match(sqlScript ?? string.Empty);
            if (!header.Success)
            {
                throw new InvalidOperationException("اسکریپت باید با CREATE یا ALTER همان شیء شروع شود.");
            }
            return header;
        }

        private static string Body(string sqlScript)
        {
            var header = Match(sqlScript);
            return sqlScript.Substring(header.Index + header.Length).TrimStart();
        }

        private static string Unquote(string identifier)
        {
            return identifier.StartsWith("[") ? identifier.Substring(1, identifier.Length - 2) : identifier;
        }
    }
}
