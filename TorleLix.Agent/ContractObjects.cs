/*
 * Finds which invoice Views and program objects exist in a SQL Server database, binds each stable
 * key to a schema and name, and rewrites SQL text between keys and bound names. ReadAsync runs two
 * catalog queries, builds an instance and calls Resolve. Resolve fills _byKey, _viewsFound,
 * _viewChosen and _programElsewhere once. Name, View, Describe, ViewMessage, Rewrite and Canonical
 * then only read that state. DatabaseTarget and DatabaseSegment describe the main or a fiscal-year
 * database and a date-bounded slice of one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;

namespace TorleLix.Agent
{
    /// <summary>
    /// Names, in the currently connected database, of the invoice Views and of the sync programs
    /// the agent creates there. Each object may be present under its ASA_ prefixed name or its plain name, in any schema.
    /// <para>
    /// The objects are resolved first and then every SQL text is rewritten to their names.
    /// </para>
    /// </summary>
    internal sealed class ContractObjects
    {
        /// <summary>
        /// Stable keys of the program objects. Resolve looks up the update key as type P (stored
        /// procedure) and the other three as type U (user table).
        /// </summary>
        private static readonly string[] ProgramKeys =
        {
            "TorriTecInvoiceLog",
            "TorriTecInvoiceReturnLog",
            "TorriTecInvoiceExportLog",
            "TorriTecUpdateData"
        };

        /// <summary>
        /// Invoice kinds whose Views are resolved; this order is also the order of the views list
        /// built by Describe.
        /// </summary>
        private static readonly byte[] ViewKinds = { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return, AccountingInvoiceKinds.Export };

        /// <summary>
        /// Key to bound object, compared case-insensitively. Resolve adds one entry per program key
        /// and one per View key, so Name throws for any other key.
        /// </summary>
        private readonly Dictionary<string, ContractObject> _byKey = new Dictionary<string, ContractObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per kind, every candidate View or table that was found, kept in Resolve's preference
        /// order for Describe.
        /// </summary>
        private readonly Dictionary<byte, List<DatabaseObjectRef>> _viewsFound = new Dictionary<byte, List<DatabaseObjectRef>>();
        /// <summary>
        /// Per kind, whether the settings named a View. Describe and ViewMessage index this
        /// directly, so Resolve must have filled every kind.
        /// </summary>
        private readonly Dictionary<byte, bool> _viewChosen = new Dictionary<byte, bool>();
        /// <summary>
        /// Program objects with a matching name and type in schemas other than ProgramSchema; they
        /// are reported by Describe but never bound.
        /// </summary>
        private readonly List<DatabaseObjectFound> _programElsewhere = new List<DatabaseObjectFound>();

        /// <summary>Schema of the program objects, as the settings give it.</summary>
        public string ProgramSchema { get; private set; }

        /// <summary>The schemas of the database that can be selected.</summary>
        public List<string> Schemas { get; } = new List<string>();

        /// <summary>
        /// Private, so instances come only from ReadAsync, after Resolve has filled the lookup
        /// tables.
        /// </summary>
        private ContractObjects()
        {
        }

        /// <summary>
        /// Both queries run one after the other on the caller's connection, which must already be
        /// open. Null settings are replaced by defaults.
        /// </summary>
        public static async Task<ContractObjects> ReadAsync(SqlConnection connection, DatabaseObjectSettings settings = null)
        {
            settings = settings ?? new DatabaseObjectSettings();
            List<FoundObject> found = await ReadFoundAsync(connection).ConfigureAwait(false);

            // ProgramSchema must be set before Resolve, because Resolve compares found schemas and
            // builds fallback names against it.
            var objects = new ContractObjects { ProgramSchema = settings.ProgramSchema() };
            objects.Schemas.AddRange(await ReadSchemasAsync(connection).ConfigureAwait(false));
            objects.Resolve(found, settings);
            return objects;
        }

        public ContractObject Name(string objectName)
        {
            // The argument goes through LegacyName first and is kept as is when that gives null.
            // An unknown key throws rather than returning null.
            string key = AccountingObjectNames.LegacyName(objectName) ?? objectName;
            if (_byKey.TryGetValue(key, out ContractObject resolved)) return resolved;
            throw new InvalidOperationException("شیء «" + objectName + "» جزو اشیای قرارداد نیست.");
        }

        public ContractObject View(byte kind)
        {
            // Every View kind in ViewKinds has an entry after Resolve, so this lookup succeeds for
            // those kinds.
            return Name(DatabaseObjectNaming.ViewKey(kind));
        }

        /// <summary>
        /// What the database that was just read offers and which object the agent uses: the selectable schemas,
        /// the invoice Views it found and whether one was chosen, and the program objects.
        /// </summary>
        public ListDatabaseObjectsResult Describe()
        {
            var result = new ListDatabaseObjectsResult();
            result.schemas.AddRange(Schemas);
            foreach (byte kind in ViewKinds)
            {
                ContractObject used = View(kind);
                var view = new DatabaseViewChoice
                {
                    kind = kind,
                    documentedName = DatabaseObjectNaming.DocumentedViewName(kind),
                    found = _viewsFound[kind],
                    inUse = used.Exists ? new DatabaseObjectRef { schema = used.Schema, name = used.Name } : null,
                    chosen = _viewChosen[kind],
                    message = ViewMessage(kind)
                };
                result.views.Add(view);
            }
            foreach (string key in ProgramKeys)
            {
                ContractObject program = Name(key);
                // Program objects are listed even when missing, with the name the agent would
                // create or use, and exists set to false.
                result.programObjects.Add(new DatabaseObjectFound { key = key, schema = program.Schema, name = program.Name, exists = program.Exists });
            }
            result.programObjectsInOtherSchemas.AddRange(_programElsewhere);
            return result;
        }

        /// <summary>Why the View has to be chosen in the connection settings; null when it was found.</summary>
        public string ViewMessage(byte kind)
        {
            ContractObject view = View(kind);
            if (view.Exists) return null;
            // Checks run in order: found, several candidates, chosen but missing, none. Ambiguous
            // is set only by Resolve's last fallback, and only when more than one candidate was
            // found.
            if (view.Ambiguous != null && view.Ambiguous.Count > 1)
            {
                return "چند View از نوع «" + DatabaseObjectNaming.DocumentedViewName(kind) + "» در پایگاه داده هست (" +
                    string.Join("، ", view.Ambiguous.Select(x => x.ToString())) + ")؛ در «تنظیمات اتصال»، کارت «Schema و نام Viewها» یکی را انتخاب کنید.";
            }
            if (_viewChosen[kind]) return "View انتخاب\u200Cشده " + view.Display + " در پایگاه داده پیدا نشد؛ در «تنظیمات اتصال»، کارت «Schema و نام Viewها» View درست را انتخاب کنید.";
            return "View «" + DatabaseObjectNaming.DocumentedViewName(kind) + "» در هیچ schema این پایگاه داده پیدا نشد.";
        }

        /// <summary>
        /// Replaces every contract-object name of the SQL text with the bound name, then passes the result
        /// through <see cref="AccountingObjectNames.RewriteObjectNames"/> with the names of the program objects.
        /// </summary>
        public string Rewrite(string sql)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(sql)) return sql;
            string result = sql;
            foreach (ContractObject contractObject in _byKey.Values)
            {
                // Each key's candidate names are replaced by the bound object's Quoted form,
                // whether bare, bracketed or prefixed with dbo. A new Regex is built for each
                // object on every call.
                result = ReferencePattern(AccountingObjectNames.Candidates(contractObject.Key)).Replace(result, contractObject.Quoted);
            }
            // Views were already replaced by the loop, so the callback returns a bound name only
            // for program keys and null for every other name.
            return AccountingObjectNames.RewriteObjectNames(result, legacy => ProgramKeys.Contains(legacy, StringComparer.OrdinalIgnoreCase) ? Name(legacy).Name : null);
        }

        /// <summary>
        /// Turns the object references of a definition read from this database back into their stable keys.
        /// </summary>
        public string Canonical(string definition)
        {
            if (string.IsNullOrEmpty(definition)) return definition;
            string result = definition;
            foreach (ContractObject contractObject in _byKey.Values)
            {
                // The schema-qualified form is handled first. For schema S and bound name N, "[S]
                // . N" or "S.[N]" becomes "dbo." followed by the key.
                result = new Regex(@"(?<![\p{L}\p{Nd}_.\]\[])(?:\[" + Regex.Escape(contractObject.Schema) + @"\]|" + Regex.Escape(contractObject.Schema) + @")\s*\.\s*" +
                    NameAlternation(new[] { contractObject.Name }), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(result, "dbo." + contractObject.Key);
                // The lookbehind rejects a preceding dot. This keeps the bare pass from touching
                // the "dbo.<key>" text just written, or names qualified by another schema.
                result = new Regex(@"(?<![\p{L}\p{Nd}_.\]\[])" + NameAlternation(new[] { contractObject.Name }), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(result, contractObject.Key);
            }
            return result;
        }

        // --- resolution -------------------------------------------------------------------------------------

        private void Resolve(List<FoundObject> found, DatabaseObjectSettings settings)
        {
            // When the program schema holds only unprefixed names, a missing object is named without the ASA_ prefix too.
            List<FoundObject> here = found.Where(x => string.Equals(x.Schema, ProgramSchema, StringComparison.OrdinalIgnoreCase)).ToList();
            // True when some object in the program schema carries a name equal to its own
            // LegacyName.
            bool localLegacy = here.Any(x => string.Equals(AccountingObjectNames.LegacyName(x.Name), x.Name, StringComparison.OrdinalIgnoreCase));
            bool localPrefixed = here.Any(x => string.Equals(AccountingObjectNames.AsaName(x.Name), x.Name, StringComparison.OrdinalIgnoreCase));
            // Decides the fallback name of missing objects: the plain key when the schema holds
            // only unprefixed names, otherwise the ASA_ prefixed name.
            bool localLegacyOnly = localLegacy && !localPrefixed;

            foreach (string key in ProgramKeys)
            {
                string type = key == "TorriTecUpdateData" ? "P" : "U";
                string prefixed = AccountingObjectNames.AsaName(key);
                // The prefixed name is tried before the plain key. Only the program schema is
                // searched, and the object type must match exactly.
                FoundObject local = Exact(found, ProgramSchema, prefixed, type) ?? Exact(found, ProgramSchema, key, type);
                _byKey[key] = local != null ? new ContractObject(key, local.Schema, local.Name, true) { Type = local.Type }
                    : new ContractObject(key, ProgramSchema, localLegacyOnly ? key : prefixed, false);
                // Same-named objects of the same type in other schemas are collected, sorted by
                // schema, only so that Describe can report them.
                _programElsewhere.AddRange(found
                    .Where(x => !string.Equals(x.Schema, ProgramSchema, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase) &&
                        AccountingObjectNames.Candidates(key).Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(x => x.Schema, StringComparer.OrdinalIgnoreCase)
                    .Select(x => new DatabaseObjectFound { key = key, schema = x.Schema, name = x.Name, exists = true }));
            }

            foreach (byte kind in ViewKinds)
            {
                string key = DatabaseObjectNaming.ViewKey(kind);
                string prefixed = AccountingObjectNames.AsaName(key);
                // Only Views and base tables named after the View count as invoice sources.
                List<FoundObject> views = found.Where(x => IsInvoiceSource(x.Type) && DatabaseObjectNaming.IsViewName(kind, x.Name)).OrderBy(x => DatabaseObjectNaming.IsDocumentedViewName(kind, x.Name) ? 0 : 1)
                    .ThenBy(x => string.Equals(x.Type, "V", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(x => x.Schema, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // The stored list keeps the sort: documented names first, Views before tables,
                // then schema and name.
                _viewsFound[kind] = views.Select(x => new DatabaseObjectRef { schema = x.Schema, name = x.Name }).ToList();

                DatabaseObjectRef chosen = settings.ViewFor(kind);
                _viewChosen[kind] = chosen != null;
                if (chosen != null)
                {
                    // A choice from the settings is final. If no candidate matches it, the key is
                    // bound to the chosen schema and trimmed name with Exists false, and no other
                    // candidate is tried.
                    FoundObject match = views.FirstOrDefault(x => chosen.Is(x.Schema, x.Name));
                    _byKey[key] = match != null ? new ContractObject(key, match.Schema, match.Name, true) { Type = match.Type }
                        : new ContractObject(key, chosen.Schema(), chosen.name.Trim(), false);
                    continue;
                }
                // Tries the prefixed name and then the plain key, first in ProgramSchema and then
                // in dbo. If neither matches, a lone candidate is taken whatever its schema or
                // name. With candidates in dbo and ProgramSchema, the ProgramSchema one wins.
                FoundObject preferred = new[] { ProgramSchema, "dbo" }
                    .SelectMany(schema => new[] { prefixed, key }.Select(name => views.FirstOrDefault(x => string.Equals(x.Schema, schema, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))).FirstOrDefault(x => x != null)
                    ?? (views.Count == 1 ? views[0] : null);
                if (preferred != null)
                {
                    _byKey[key] = new ContractObject(key, preferred.Schema, preferred.Name, true) { Type = preferred.Type };
                    continue;
                }
                // This search covers every found object of any type. A hit, for example a
                // procedure carrying the View's name, is bound with Exists false, so the View is
                // still treated as missing.
                FoundObject elsewhere = new[] { ProgramSchema, "dbo" }
                    .SelectMany(schema => new[] { prefixed, key }.Select(name => found.FirstOrDefault(x => string.Equals(x.Schema, schema, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))).FirstOrDefault(x => x != null);
                if (elsewhere != null) { _byKey[key] = new ContractObject(key, elsewhere.Schema, elsewhere.Name, false) { Type = elsewhere.Type }; continue; }
                // Last fallback: a name in ProgramSchema that does not exist. When several
                // candidates were found, Ambiguous lists them for ViewMessage.
                _byKey[key] = new ContractObject(key, ProgramSchema, localLegacyOnly ? key : prefixed, false)
                    { Ambiguous = views.Count > 1 ? _viewsFound[kind] : null };
            }
        }

        private static bool IsInvoiceSource(string type)
        {
            // V is a View and U a user table in sys.objects.
            return string.Equals(type, "V", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "U", StringComparison.OrdinalIgnoreCase);
        }

        private static FoundObject Exact(List<FoundObject> found, string schema, string name, string type)
        {
            // First match in query order; schema, name and type are all compared
            // case-insensitively.
            return found.FirstOrDefault(x => string.Equals(x.Schema, schema, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));
        }

        private static Regex ReferencePattern(IEnumerable<string> names)
        {
            // The lookbehind stops a match inside a longer identifier, after a dot or next to a
            // bracket. An optional dbo qualifier, bracketed or not, may have whitespace around its
            // dot.
            return new Regex(@"(?<![\p{L}\p{Nd}_.\]\[])(?:(?:\[dbo\]|dbo)\s*\.\s*)?" + NameAlternation(names), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static string NameAlternation(IEnumerable<string> names)
        {
            var escaped = names.Select(Regex.Escape).ToList();
            // Bracketed names match as they stand. Bare names must not be followed by a letter,
            // digit or underscore, so name X matches in "X " but not in "X_1".
            return "(?:" + string.Join("|", escaped.Select(x => @"\[" + x + @"\]")) + @"|(?:" + string.Join("|", escaped) + @")(?![\p{L}\p{Nd}_]))";
        }

        private static async Task<List<FoundObject>> ReadFoundAsync(SqlConnection connection)
        {
            // Exact names come from every key's candidates. Each View candidate also gets a LIKE
            // pattern, where "[_]" is a literal underscore: candidate N gives "N[_]%", which
            // matches N_2020 but not NX.
            List<string> candidates = ProgramKeys.Concat(ViewKinds.Select(DatabaseObjectNaming.ViewKey)).SelectMany(AccountingObjectNames.Candidates).ToList();
            List<string> patterns = ViewKinds.SelectMany(kind => AccountingObjectNames.Candidates(DatabaseObjectNaming.ViewKey(kind))).Select(name => name + "[_]%").ToList();
            // parent_object_id = 0 keeps only top-level objects, leaving out constraints and
            // triggers. is_ms_shipped = 0 leaves out system objects.
            string sql = "SELECT s.name, o.name, o.type FROM sys.objects AS o JOIN sys.schemas AS s ON s.schema_id = o.schema_id" +
                " WHERE o.parent_object_id = 0 AND o.is_ms_shipped = 0 AND (o.name IN (" +
                string.Join(",", candidates.Select((_, i) => "@n" + i)) + ")" + string.Concat(patterns.Select((_, i) => " OR o.name LIKE @p" + i)) + ")";
            var found = new List<FoundObject>();
            using (var command = new SqlCommand(sql, connection))
            {
                // 128 is the sysname length. Patterns get a wider size.
                for (int i = 0; i < candidates.Count; i++) command.Parameters.Add("@n" + i, SqlDbType.NVarChar, 128).Value = candidates[i];
                for (int i = 0; i < patterns.Count; i++) command.Parameters.Add("@p" + i, SqlDbType.NVarChar, 260).Value = patterns[i];
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // sys.objects.type is a padded two-character code, such as "U ", so it is
                        // trimmed before the comparisons in Resolve.
                        found.Add(new FoundObject { Schema = reader.GetString(0), Name = reader.GetString(1), Type = reader.GetString(2).Trim() });
                    }
                }
            }
            // Rows whose schema or name fails IsIdentifier are dropped, so they are never bound,
            // listed or rewritten.
            return found.Where(x => DatabaseObjectNaming.IsIdentifier(x.Schema) && DatabaseObjectNaming.IsIdentifier(x.Name)).ToList();
        }

        private static async Task<List<string>> ReadSchemasAsync(SqlConnection connection)
        {
            var schemas = new List<string>();
            // Fixed role schemas (id 16384 and up), sys, INFORMATION_SCHEMA and guest are not offered.
            const string sql = "SELECT name FROM sys.schemas WHERE schema_id < 16384 AND name NOT IN (N'sys', N'INFORMATION_SCHEMA', N'guest') ORDER BY name";
            using (var command = new SqlCommand(sql, connection))
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    string name = reader.GetString(0);
                    // The same IsIdentifier filter as for found objects applies to the offered
                    // schemas.
                    if (DatabaseObjectNaming.IsIdentifier(name)) schemas.Add(name);
                }
            }
            return schemas;
        }

        /// <summary>
        /// One row of the object query; Type holds the trimmed sys.objects type code.
        /// </summary>
        private sealed class FoundObject
        {
            public string Schema { get; set; }

            public string Name { get; set; }

            public string Type { get; set; }
        }
    }

    /// <summary>
    /// One physical database the synchronization works on: the main database or the database of one fiscal year.
    /// </summary>
    internal sealed class DatabaseTarget
    {
        // null: the main database; otherwise the fiscal year the database covers.
        public int? FiscalYear { get; set; }

        public DatabaseConnectionSettings Connection { get; set; }

        public DateTime DateFrom { get; set; }

        public DateTime DateToExclusive { get; set; }

        public bool IsMain
        {
            get { return !FiscalYear.HasValue; }
        }

        /// <summary>
        /// Null when no connection settings are set.
        /// </summary>
        public string DatabaseName
        {
            get { return Connection?.Database; }
        }

        // 0 for the main database, the fiscal year for the yearly ones.
        public int Rank
        {
            get { return FiscalYear ?? 0; }
        }

        // Ids of the main database stay as they are; ids of a yearly database are encoded with its fiscal year.
        public long Encode(long localId)
        {
            if (!FiscalYear.HasValue) return localId;
            return AccountingSourceIds.Encode(FiscalYear.Value, localId);
        }

        public string Title
        {
            get
            {
                // The main database's title has no year; a yearly one appends its fiscal year in
                // Persian digits.
                if (!FiscalYear.HasValue) return "پایگاه داده «" + DatabaseName + "»";
                return "پایگاه داده «" + DatabaseName + "» (سال " + FiscalYearRouter.PersianDigits(FiscalYear.Value) + ")";
            }
        }
    }

    /// <summary>
    /// Pairs a target with optional From and ToExclusive bounds. It only stores them and does not
    /// compare them with the target's own dates.
    /// </summary>
    internal sealed class DatabaseSegment
    {
        public DatabaseSegment(DatabaseTarget target, DateTime? from, DateTime? toExclusive)
        {
            Target = target;
            From = from;
            ToExclusive = toExclusive;
        }

        public DatabaseTarget Target { get; }

        public DateTime? From { get; }

        public DateTime? ToExclusive { get; }
    }
}
