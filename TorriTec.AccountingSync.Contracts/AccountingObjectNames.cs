using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorriTec.AccountingSync.Contracts
{
    /// <summary>
    /// The contract objects of an accounting database. Each has a legacy key (its TorriTec... name) and a
    /// documented name, the key with the ASA_ prefix; a database may hold either spelling.
    /// </summary>
    public static class AccountingObjectNames
    {
        public const string Prefix = "ASA_";

        public static readonly string[] ViewKeys = { "TorriTecInvoiceView", "TorriTecInvoiceViewReturn", "TorriTecInvoiceViewExport" };

        public static readonly string[] LogTableKeys = { "TorriTecInvoiceLog", "TorriTecInvoiceReturnLog", "TorriTecInvoiceExportLog" };

        public const string UpdateProcedureKey = "TorriTecUpdateData";

        private static readonly string[] Keys = ViewKeys.Concat(LogTableKeys).Concat(new[] { UpdateProcedureKey }).ToArray();

        // Longer keys first, so TorriTecInvoiceViewReturn is not read as TorriTecInvoiceView plus "Return".
        private static readonly Regex AnyKey = new Regex(
            "(?:" + Regex.Escape(Prefix) + ")?(" + string.Join("|", Keys.OrderByDescending(x => x.Length).Select(Regex.Escape)) + ")",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The legacy key of a contract object given in either spelling, ignoring case; null for any other name.</summary>
        public static string LegacyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var bare = name.Trim();
            if (bare.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) bare = bare.Substring(Prefix.Length);
            return Keys.FirstOrDefault(x => string.Equals(x, bare, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The ASA_ name of a contract object given in either spelling; null for any other name.</summary>
        public static string AsaName(string name)
        {
            var legacy = LegacyName(name);
            return legacy == null ? null : Prefix + legacy;
        }

        /// <summary>The names the object may have in a database, the ASA_ name first; another name stands alone.</summary>
        public static IEnumerable<string> Candidates(string key)
        {
            var legacy = LegacyName(key);
            return legacy == null ? new[] { key } : new[] { Prefix + legacy, legacy };
        }

        public static bool AreSameObject(string first, string second)
        {
            return string.Equals(LegacyName(first) ?? first, LegacyName(second) ?? second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Renames every contract-object name in the SQL text, also where it is part of a longer identifier (an
        /// identity column such as TorriTecInvoiceLogId, an index name), to what <paramref name="newName"/> gives
        /// for its legacy key. A name already written with the prefix is replaced whole, so it is never prefixed
        /// twice; a null answer leaves the text as it is.
        /// </summary>
        public static string RewriteObjectNames(string sql, Func<string, string> newName)
        {
            if (string.IsNullOrEmpty(sql) || newName == null) return sql;
            return AnyKey.Replace(sql, match => newName(LegacyName(match.Groups[1].Value)) ?? match.Value);
        }
    }
}
