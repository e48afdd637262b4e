using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using Newtonsoft.Json;

namespace TorleLix.Agent
{
    // Fiscal year routing.
    //
    // The sales program keeps one database per fiscal year. Every request is
    // split by the database it concerns, the same payload shape is sent to each
    // database through the supplied runner, and the answers are merged again.
    //
    // Identifiers that leave the agent from a saved year are encoded through
    // that database's target, so an id names its own database; ids from the
    // main database pass through unchanged. Confirmation and log writes receive
    // encoded ids and decode them back to the owning database and its local id.
    internal static class FiscalYearRouter
    {
        private const int DefaultRecordLimit = 200;
        private const int MaxRecordLimit = 5000;

        private const byte SaleKind = 1;
        private const byte ReturnKind = 2;
        private const byte ExportKind = 3;

        /// <summary>
        /// Splits one invoice query across the fiscal-year databases and merges the answers into
        /// one result, one kind at a time. Kinds are read one after another, all sharing the same
        /// stopwatch, so the timeout covers the whole call.
        /// </summary>
        public static async Task<QueryInvoicesResult> QueryAsync(CompanyDatabases databases,
                                                                 QueryInvoicesPayload payload,
                                                                 Func<DatabaseTarget, QueryInvoicesPayload, Task<QueryInvoicesResult>> run)
        {
            if (payload == null) throw new InvalidOperationException("درخواست فهرست صورتحساب ارسال نشده است.");

            Stopwatch clock = Stopwatch.StartNew();
            // Duplicate kinds are dropped so no kind is read twice. An empty or missing list means
            // sale and return only; export is read only when it is asked for.
            List<byte> kinds = (payload.kinds != null && payload.kinds.Count > 0)
                ? payload.kinds.Distinct().ToList()
                : new List<byte> { SaleKind, ReturnKind };

            var result = new QueryInvoicesResult { queriedAtUtc = DateTime.UtcNow };

            // Listing ids takes precedence: when ids are given, the date range, cursors and record
            // limit play no part in choosing which databases are read.
            if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
            {
                // Selected invoices: the ids alone say where they live, so each
                // database is asked only for its own.
                foreach (byte kind in kinds)
                    await ReadByIdsAsync(databases, payload, kind, result, run, clock).ConfigureAwait(false);
            }
            else
            {
                foreach (byte kind in kinds)
                    await ReadRangeAsync(databases, payload, kind, result, run, clock).ConfigureAwait(false);
            }

            // Measured after every kind and database has answered, so it is the agent's total
            // time, not any single database's.
            result.durationMs = clock.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Reads the listed ids for one kind. Databases are asked in rank order, and each receives
        /// only the local ids it owns.
        /// </summary>
        private static async Task ReadByIdsAsync(CompanyDatabases databases,
                                                 QueryInvoicesPayload payload,
                                                 byte kind,
                                                 QueryInvoicesResult result,
                                                 Func<DatabaseTarget, QueryInvoicesPayload, Task<QueryInvoicesResult>> run,
                                                 Stopwatch clock)
        {
            var merged = new MergedPage();

            // Pair each id with the database that owns it. An id that resolves to
            // no database is left out.
            var groups = payload.invoiceIds.Distinct()
                .Select(id => new { id, target = databases.ForId(id, out long local), local })
                .Where(x => x.target != null)
                .GroupBy(x => x.target)
                .OrderBy(x => x.Key.Rank);

            foreach (var group in groups)
            {
                var sub = Copy(payload);
                sub.kinds = new List<byte> { kind };
                sub.invoiceIds = group.Select(x => x.local).ToList();
                // Asks for exactly as many records as ids sent, and at least one, so the
                // database's own limit cannot cut off a requested invoice.
                sub.recordLimit = Math.Max(1, sub.invoiceIds.Count);
                sub.timeoutSeconds = TimeLeft(payload.timeoutSeconds, clock);

                PageView piece = PageView.Of(
                    await RunOnAsync(group.Key, () => run(group.Key, sub)).ConfigureAwait(false),
                    kind);
                // Encoded before merging, so two years' invoices that share a bare local id stay
                // distinct in the merged result.
                piece.Encode(group.Key);

                // The truncation flag is always false here: a lookup by id has no further page to
                // continue to.
                merged.Add(piece, piece.InvoiceIds().Count, false);
            }

            merged.Store(result, kind);
        }

        /// <summary>
        /// Reads one kind across a date range, page by page. "room" is the number of records still
        /// free on the page, and each database is asked for at most that many.
        /// </summary>
        private static async Task ReadRangeAsync(CompanyDatabases databases,
                                                 QueryInvoicesPayload payload,
                                                 byte kind,
                                                 QueryInvoicesResult result,
                                                 Func<DatabaseTarget, QueryInvoicesPayload, Task<QueryInvoicesResult>> run,
                                                 Stopwatch clock)
        {
            // A limit of zero or less means 200. Anything above 5000 is capped at 5000, so a
            // request for 9000 gets 5000.
            int limit = payload.recordLimit <= 0 ? DefaultRecordLimit : Math.Min(payload.recordLimit, MaxRecordLimit);
            var merged = new MergedPage();

            // Databases are visited in the requested order, so a "last 200"
            // request stops the walk as soon as the page is full instead of
            // paying for a query against every year.
            List<IGrouping<DatabaseTarget, DatabaseSegment>> databasesInOrder = databases
                .Segments(payload.dateFrom, payload.dateToExclusive)
                .GroupBy(x => x.Target)
                .OrderBy(x => payload.newestFirst ? -x.Key.Rank : x.Key.Rank)
                .ToList();

            int room = limit;

            for (int d = 0; d < databasesInOrder.Count; d++)
            {
                DatabaseTarget target = databasesInOrder[d].Key;

                // A database that lies on the wrong side of a cursor plays no
                // part in this page and must not be read from.
                if (!CursorFor(target, payload, out long? before, out long? after)) continue;

                if (room <= 0)
                {
                    // Databases remain and there is no room for them, so the
                    // page signals continuation.
                    merged.Truncated = true;
                    // The walk stops here; later databases are not queried at all.
                    break;
                }

                // A database is read one query segment at a time.
                var pieces = new List<PageView>();
                bool truncated = false;

                foreach (DatabaseSegment segment in databasesInOrder[d])
                {
                    var sub = Copy(payload);
                    sub.kinds = new List<byte> { kind };
                    sub.invoiceIds = null;
                    sub.dateFrom = segment.From;
                    sub.dateToExclusive = segment.ToExclusive;
                    sub.beforeInvoiceId = before;
                    sub.afterInvoiceId = after;
                    // Each segment is asked for the full remaining room. Several segments of one
                    // database can therefore return more than fits, and the cut further down trims
                    // the excess.
                    sub.recordLimit = room;
                    sub.timeoutSeconds = TimeLeft(payload.timeoutSeconds, clock);

                    PageView piece = PageView.Of(
                        await RunOnAsync(target, () => run(target, sub)).ConfigureAwait(false),
                        kind);

                    piece.Encode(target);
                    truncated |= piece.Truncated;
                    pieces.Add(piece);
                }

                PageView page = PageView.Combine(pieces);

                // The same invoice can arrive from two adjoining segments;
                // Combine keeps each id once.
                List<long> ids = page.InvoiceIds();
                // The sort runs on encoded ids. The cut below keeps the lowest or highest ids in
                // that order, not the earliest dates.
                ids = payload.newestFirst
                    ? ids.OrderByDescending(x => x).ToList()
                    : ids.OrderBy(x => x).ToList();

                // Example: room is 50, and this database returns 80 distinct ids. The first 50 in
                // sort order are kept, the page is marked truncated, and room becomes 0.
                if (ids.Count > room)
                {
                    // More than the page has room for: whatever this database
                    // still holds counts as a remainder.
                    truncated = true;

                    var keep = new HashSet<long>(ids.Take(room));

                    // Rows and logs of the dropped invoices are removed too, so no log is returned
                    // without its invoice.
                    page.Keep(keep);
                    ids = ids.Take(room).ToList();
                }

                merged.Add(page, ids.Count, truncated);
                // Counts only the invoices kept. Overlap rows removed by Combine do not use up
                // room.
                room -= ids.Count;
            }

            merged.Store(result, kind);
        }

        // Which database a cursor addresses, and the local bound that database
        // must receive. A database ranked past the "before" cursor, or short of
        // the "after" cursor, lies on the wrong side and is not read. The
        // database the cursor names receives the cursor's local id; any other
        // database is read without that bound.
        internal static bool CursorFor(DatabaseTarget target, QueryInvoicesPayload payload,
                                       out long? before, out long? after)
        {
            // Both bounds start out null, so a database the cursor does not name is read without
            // any bound on that side.
            before = null;
            after = null;

            if (payload.beforeInvoiceId != null)
            {
                // An id that cannot be decoded is treated as rank 0, and its whole value is used
                // as the local id.
                Split(payload.beforeInvoiceId.Value, out int beforeRank, out long beforeLocal);

                // A before-cursor keeps this database and lower ranks. Databases with a higher
                // rank hold only records past the cursor.
                if (target.Rank > beforeRank) return false;
                if (target.Rank == beforeRank) before = beforeLocal;
            }

            if (payload.afterInvoiceId != null)
            {
                Split(payload.afterInvoiceId.Value, out int afterRank, out long afterLocal);

                // An after-cursor keeps this database and higher ranks. Databases with a lower
                // rank lie before it.
                if (target.Rank < afterRank) return false;
                if (target.Rank == afterRank) after = afterLocal;
            }

            return true;
        }

        // An id that does not decode is given rank 0.
        private static void Split(long id, out int rank, out long local)
        {
            // "local" is set by TryDecode: the decoded local id on success, otherwise the whole
            // id, and the rank becomes 0.
            if (AccountingSourceIds.TryDecode(id, out int decodedRank, out local))
            {
                rank = decodedRank;
                return;
            }

            rank = 0;
        }

        /// <summary>
        /// Writes log entries, each to the database that owns its invoice. The ids sent in are
        /// encoded; each database receives its own local ids.
        /// </summary>
        public static async Task<WriteInvoiceLogsResult> WriteLogsAsync(CompanyDatabases databases,
                                                                        WriteInvoiceLogsPayload payload,
                                                                        Func<DatabaseTarget, WriteInvoiceLogsPayload, Task<WriteInvoiceLogsResult>> run)
        {
            var result = new WriteInvoiceLogsResult();
            if (payload?.entries == null || payload.entries.Count == 0) return result;

            // GroupBy reads every entry before the first group is produced. An entry whose
            // database is unknown therefore throws before any database is written.
            var groups = payload.entries
                .Select(entry => new
                {
                    entry,
                    target = RequireTarget(databases, entry.internalInvoiceId, out long local),
                    local,
                })
                .GroupBy(x => x.target);

            foreach (var group in groups)
            {
                var sub = new WriteInvoiceLogsPayload
                {
                    kind = payload.kind,
                    entries = group.Select(x => new InvoiceLogWrite
                    {
                        internalInvoiceId = x.local,
                        invoiceSourceId = x.entry.invoiceSourceId.HasValue
                            ? LocalPart(x.entry.invoiceSourceId.Value)
                            : (long?)null,
                        uuid = x.entry.uuid,
                        isSuccess = x.entry.isSuccess,
                        torriTecId = x.entry.torriTecId,
                        message = x.entry.message,
                        taxId = x.entry.taxId,
                        statusInquiry = x.entry.statusInquiry,
                        article6Status = x.entry.article6Status,
                        logDateTime = x.entry.logDateTime,
                    }).ToList(),
                };

                WriteInvoiceLogsResult answer =
                    await RunOnAsync(group.Key, () => run(group.Key, sub)).ConfigureAwait(false)
                    ?? new WriteInvoiceLogsResult();

                // Counts are added up across databases. The log ids come back encoded through the
                // database that wrote them.
                result.written += answer.written;
                // A directly inserted log's identifier is that database's own
                // value, so it is encoded like every other log identifier this
                // agent returns.
                result.logIds.AddRange((answer.logIds ?? new List<long>()).Select(group.Key.Encode));
            }

            return result;
        }

        /// <summary>
        /// Updates existing logs. Each database receives its own local log ids and invoice ids, and
        /// the updated counts are summed.
        /// </summary>
        public static async Task<UpdateInvoiceLogsResult> UpdateLogsAsync(CompanyDatabases databases,
                                                                          UpdateInvoiceLogsPayload payload,
                                                                          Func<DatabaseTarget, UpdateInvoiceLogsPayload, Task<UpdateInvoiceLogsResult>> run)
        {
            var result = new UpdateInvoiceLogsResult();
            if (payload?.entries == null || payload.entries.Count == 0) return result;

            // The owning database is decided from LogId, or from
            // InternalInvoiceId when no LogId is given.
            var groups = payload.entries
                .Select(entry => new
                {
                    entry,
                    target = RequireTarget(databases, entry.logId ?? entry.internalInvoiceId, out long local),
                })
                .GroupBy(x => x.target);

            foreach (var group in groups)
            {
                var sub = new UpdateInvoiceLogsPayload
                {
                    kind = payload.kind,
                    entries = group.Select(x => new InvoiceLogUpdate
                    {
                        logId = x.entry.logId.HasValue ? LocalPart(x.entry.logId.Value) : (long?)null,
                        internalInvoiceId = LocalPart(x.entry.internalInvoiceId),
                        torriTecId = x.entry.torriTecId,
                        statusInquiry = x.entry.statusInquiry,
                        article6Status = x.entry.article6Status,
                        message = x.entry.message,
                        taxId = x.entry.taxId,
                        isSuccess = x.entry.isSuccess,
                    }).ToList(),
                };

                UpdateInvoiceLogsResult answer =
                    await RunOnAsync(group.Key, () => run(group.Key, sub)).ConfigureAwait(false)
                    ?? new UpdateInvoiceLogsResult();
                result.updated += answer.updated;
            }

            return result;
        }

        /// <summary>
        /// Lists logs. Given invoice ids, only the owning databases are asked. Without ids, every
        /// database is asked and the newest logs are kept.
        /// </summary>
        public static async Task<ListInvoiceLogsResult> ListLogsAsync(CompanyDatabases databases,
                                                                      ListInvoiceLogsPayload payload,
                                                                      Func<DatabaseTarget, ListInvoiceLogsPayload, Task<ListInvoiceLogsResult>> run)
        {
            // A missing payload behaves like an empty one, which takes the path that lists all
            // databases.
            payload = payload ?? new ListInvoiceLogsPayload();

            // Starts as false and becomes true if any database reports its log table, because
            // Collect ORs the answers together.
            var result = new ListInvoiceLogsResult { logTableExists = false };
            bool asked = false;

            if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
            {
                // Only the databases that own the requested invoices are asked.
                foreach (var group in payload.invoiceIds.Distinct()
                    .Select(id => new { target = databases.ForId(id, out long local), local })
                    .Where(x => x.target != null)
                    .GroupBy(x => x.target))
                {
                    var sub = new ListInvoiceLogsPayload
                    {
                        kind = payload.kind,
                        invoiceIds = group.Select(x => x.local).ToList(),
                        fromUtc = payload.fromUtc,
                        take = payload.take,
                    };

                    asked = true;
                    Collect(result, group.Key,
                        await RunOnAsync(group.Key, () => run(group.Key, sub)).ConfigureAwait(false));
                }

                // When no requested id resolves to a database, nothing is looked
                // up, and the answer must not report the log table as missing.
                if (!asked) result.logTableExists = true;

                // On this path the merged logs are neither sorted nor cut to "take"; each
                // database's own answer is kept as it came.
                return result;
            }

            // No ids given: the logs of the main database and of every saved
            // year, merged and cut to the requested size.
            foreach (DatabaseTarget target in new[] { databases.Main }.Concat(databases.Years))
            {
                var sub = new ListInvoiceLogsPayload
                {
                    kind = payload.kind,
                    fromUtc = payload.fromUtc,
                    take = payload.take,
                };

                Collect(result, target,
                    await RunOnAsync(target, () => run(target, sub)).ConfigureAwait(false));
            }

            // A take of zero or less still returns one row, and anything over 5000 is capped. For
            // example, take 0 gives 1, and take 9000 gives 5000.
            int limit = Math.Max(1, Math.Min(payload.take, MaxRecordLimit));
            // Ties on LogDateTime are broken by the encoded LogId, so the order between two logs
            // with the same time stays the same on every call.
            result.logs = result.logs.OrderByDescending(x => x.LogDateTime).ThenByDescending(x => x.LogId).Take(limit).ToList();

            return result;
        }

        // A database whose answer is missing contributes nothing.
        private static void Collect(ListInvoiceLogsResult result, DatabaseTarget target, ListInvoiceLogsResult answer)
        {
            if (answer == null) return;

            // OR: a single database that has the log table is enough for the merged answer to
            // report it.
            result.logTableExists |= answer.logTableExists;

            foreach (InvoiceLogRow log in answer.logs ?? new List<InvoiceLogRow>())
            {
                // Encoded before being added, so every log in the merged list carries ids in the
                // agent's encoded space.
                EncodeLog(log, target);
                result.logs.Add(log);
            }
        }

        /// <summary>
        /// Clears failed logs in every database and labels each table in the report with its fiscal
        /// year and database.
        /// </summary>
        public static async Task<ClearFailedInvoiceLogsResult> ClearFailedLogsAsync(CompanyDatabases databases,
                                                                                    ClearFailedInvoiceLogsPayload payload,
                                                                                    Func<DatabaseTarget, ClearFailedInvoiceLogsPayload, Task<ClearFailedInvoiceLogsResult>> run)
        {
            // A missing payload counts as a dry run, so nothing is cleared unless the request says
            // otherwise.
            var result = new ClearFailedInvoiceLogsResult { dryRun = payload?.dryRun ?? true };

            // One report is returned for the whole installation; each row names its
            // database, because the databases share table names and a flat merged
            // list would be ambiguous.
            foreach (DatabaseTarget target in new[] { databases.Main }.Concat(databases.Years))
            {
                ClearFailedInvoiceLogsResult answer =
                    await RunOnAsync(target, () => run(target, payload)).ConfigureAwait(false);

                foreach (ClearedInvoiceLogTable table in answer?.tables ?? new List<ClearedInvoiceLogTable>())
                {
                    table.fiscalYear = target.FiscalYear;
                    table.databaseName = target.DatabaseName;
                    result.tables.Add(table);
                }
            }

            return result;
        }

        // Resolves an encoded id to its database, rejecting ids that belong to no
        // known database. That is a hard error rather than a silent fall-back to
        // the main database: writing a log against the wrong database would create
        // a row whose InternalInvoiceId joins to nothing.
        private static DatabaseTarget RequireTarget(CompanyDatabases databases, long id, out long localId)
        {
            DatabaseTarget target = databases.ForId(id, out localId);
            if (target == null)
            {
                // Decoded only to put the fiscal year into the error message.
                AccountingSourceIds.TryDecode(id, out int fiscalYear, out long _);
                throw new CommandException(AgentErrorCodes.InvalidPayload, UnknownYearMessage(fiscalYear));
            }
            return target;
        }

        /// <summary>
        /// An id that does not decode is taken to be already local and is returned as it is.
        /// </summary>
        private static long LocalPart(long id)
        {
            return AccountingSourceIds.TryDecode(id, out _, out long local) ? local : id;
        }

        // Rewrites a log row's identifiers into the encoded space, so a log read
        // from a saved year cannot be mistaken for a main-database invoice with
        // the same bare id.
        internal static void EncodeLog(InvoiceLogRow log, DatabaseTarget target)
        {
            // Main-database logs keep their bare ids, matching how PageView.Encode treats
            // main-database rows.
            if (log == null || target.IsMain) return;

            log.LogId = target.Encode(log.LogId);
            log.InternalInvoiceId = target.Encode(log.InternalInvoiceId);
            if (log.InvoiceSourceId.HasValue)
                log.InvoiceSourceId = target.Encode(log.InvoiceSourceId.Value);
        }

        // Runs one database's work. A failure from a saved year's database is
        // reported with that database's title in front; the main database's
        // failures pass through unchanged.
        private static async Task<T> RunOnAsync<T>(DatabaseTarget target, Func<Task<T>> work)
        {
            try
            {
                return await work().ConfigureAwait(false);
            }
            catch (SqlException ex) when (!target.IsMain)
            {
                throw new CommandException(AgentErrorCodes.DatabaseUnavailable,
                    target.Title + ": " + AccountingDatabase.DescribeSqlError(ex));
            }
            catch (InvalidOperationException ex) when (!target.IsMain)
            {
                // The original exception is kept as the inner exception, so its stack trace is not
                // lost.
                throw new InvalidOperationException(target.Title + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Timeout budget left for the next database call. A null, zero or negative timeout means
        /// no budget, and is passed on unchanged.
        /// </summary>
        private static int? TimeLeft(int? timeoutSeconds, Stopwatch clock)
        {
            if (timeoutSeconds == null || timeoutSeconds.Value <= 0) return timeoutSeconds;

            double left = timeoutSeconds.Value - clock.Elapsed.TotalSeconds;
            // Throws instead of starting a query that would have no time left to run.
            if (left <= 0)
                throw new CommandException(AgentErrorCodes.QueryTimeout,
                    "خواندن پایگاه داده‌های سال‌های مالی بیش از " + PersianDigits(timeoutSeconds.Value)
                    + " ثانیه طول کشید و متوقف شد. بازه زمانی را کوچک‌تر کنید؛ اگر باز هم کند بود، با پشتیبانی تماس بگیرید.");

            // A fractional leftover must not truncate to zero; one second is the
            // smallest budget handed on.
            return (int)Math.Max(1, Math.Ceiling(left));
        }

        // A copy, because each database must receive its own payload: mutating
        // one shared instance would leak the kind and cursor of a database the
        // agent has already finished with, into the next one read.
        private static QueryInvoicesPayload Copy(QueryInvoicesPayload payload)
        {
            // A JSON round trip gives a deep copy, so the lists in the copy are not shared with
            // the caller's payload.
            return JsonConvert.DeserializeObject<QueryInvoicesPayload>(JsonConvert.SerializeObject(payload));
        }

        // The wording used when an id's fiscal year has no database.
        internal static string UnknownYearMessage(int fiscalYear)
        {
            return "پایگاه داده سال مالی " + PersianDigits(fiscalYear)
                + " در برنامه اتصال تعریف نشده است. آن را در «تنظیمات اتصال» پنل، بخش «پایگاه داده سال‌های مالی» اضافه کنید.";
        }

        internal static string PersianDigits(int value)
        {
            // Each ASCII digit is shifted onto U+06F0 to U+06F9, the Persian digits; any other
            // character, such as a minus sign, is kept. Example: 1402 becomes ۱۴۰۲.
            char[] chars = value.ToString(CultureInfo.InvariantCulture).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] >= '0' && chars[i] <= '9') chars[i] = (char)(0x06F0 + (chars[i] - '0'));
            return new string(chars);
        }

        // One database's answer.
        private sealed class PageView
        {
            public bool Present { get; private set; }
            public bool ViewExists { get; private set; } = true;
            public bool LogTableExists { get; private set; } = true;
            public bool Truncated { get; private set; }
            public byte Kind { get; private set; }

            public List<SaleInvoiceViewRow> Sale { get; } = new List<SaleInvoiceViewRow>();
            public List<ReturnInvoiceViewRow> Returns { get; } = new List<ReturnInvoiceViewRow>();
            public List<ExportInvoiceViewRow> Exports { get; } = new List<ExportInvoiceViewRow>();
            public List<InvoiceLogRow> Logs { get; } = new List<InvoiceLogRow>();

            /// <summary>
            /// Any kind other than return or export is read from the sale rows.
            /// </summary>
            public static PageView Of(QueryInvoicesResult answer, byte kind)
            {
                var page = new PageView { Kind = kind };

                switch (kind)
                {
                    case ReturnKind:
                        page.Take(answer?.returns, page.Returns);
                        break;
                    case ExportKind:
                        page.Take(answer?.exports, page.Exports);
                        break;
                    default:
                        page.Take(answer?.sale, page.Sale);
                        break;
                }

                return page;
            }

            private void Take<TRow>(InvoiceRowsPage<TRow> page, List<TRow> rows)
            {
                // A kind missing from the answer leaves the page marked not present. Merging then
                // ignores it, and its default flags do no harm.
                if (page == null) return;

                Present = true;
                ViewExists = page.viewExists;
                LogTableExists = page.logTableExists;
                Truncated = page.truncated;

                rows.AddRange(page.rows ?? new List<TRow>());
                Logs.AddRange(page.logs ?? new List<InvoiceLogRow>());
            }

            public static PageView Combine(List<PageView> pieces)
            {
                // The kind is taken from the first piece. This works because every piece for one
                // database is read with the same single kind.
                var page = new PageView { Kind = pieces.Count > 0 ? pieces[0].Kind : (byte)0 };
                var seen = new HashSet<long>();

                foreach (PageView piece in pieces.Where(x => x.Present))
                {
                    page.Present = true;
                    // AND: the combined page reports the view, or the log table, only if every
                    // segment that answered had it.
                    page.ViewExists &= piece.ViewExists;
                    page.LogTableExists &= piece.LogTableExists;
                    page.Truncated |= piece.Truncated;

                    // Segment overlap: the same invoice may have been read from
                    // two adjoining query segments. Keep one of them.
                    var fresh = new HashSet<long>(piece.InvoiceIds().Where(x => !seen.Contains(x)));

                    page.Sale.AddRange(piece.Sale.Where(x => fresh.Contains(x.InvoiceId)));
                    page.Returns.AddRange(piece.Returns.Where(x => fresh.Contains(x.InvoiceId)));
                    page.Exports.AddRange(piece.Exports.Where(x => fresh.Contains(x.InvoiceId)));
                    page.Logs.AddRange(piece.Logs.Where(x => fresh.Contains(x.InternalInvoiceId)));

                    seen.UnionWith(fresh);
                }

                return page;
            }

            public List<long> InvoiceIds()
            {
                // Lists the ids of the page's own kind only; the other kind lists are not
                // consulted.
                return (Kind == ReturnKind
                    ? Returns.Select(x => x.InvoiceId)
                    : Kind == ExportKind
                        ? Exports.Select(x => x.InvoiceId)
                        : Sale.Select(x => x.InvoiceId)).Distinct().ToList();
            }

            public void Keep(HashSet<long> ids)
            {
                Sale.RemoveAll(x => !ids.Contains(x.InvoiceId));
                Returns.RemoveAll(x => !ids.Contains(x.InvoiceId));
                Exports.RemoveAll(x => !ids.Contains(x.InvoiceId));
                Logs.RemoveAll(x => !ids.Contains(x.InternalInvoiceId));
            }

            // Moves a saved year's identifiers into the encoded space; the main
            // database's rows are left as they are.
            public void Encode(DatabaseTarget target)
            {
                if (target.IsMain) return;

                foreach (SaleInvoiceViewRow row in Sale)
                    row.InvoiceId = target.Encode(row.InvoiceId);

                foreach (ReturnInvoiceViewRow row in Returns)
                {
                    row.InvoiceId = target.Encode(row.InvoiceId);
                    row.InvoiceSourceId = target.Encode(row.InvoiceSourceId);
                }

                foreach (ExportInvoiceViewRow row in Exports)
                    row.InvoiceId = target.Encode(row.InvoiceId);

                foreach (InvoiceLogRow log in Logs)
                    EncodeLog(log, target);
            }
        }

        /// <summary>
        /// Collects the pages of all databases for one kind. Rows are kept in the order the
        /// databases were added.
        /// </summary>
        private sealed class MergedPage
        {
            private bool _present, _viewExists;
            private bool _logTableExists = true;
            private readonly List<SaleInvoiceViewRow> _sale = new List<SaleInvoiceViewRow>();
            private readonly List<ReturnInvoiceViewRow> _returns = new List<ReturnInvoiceViewRow>();
            private readonly List<ExportInvoiceViewRow> _exports = new List<ExportInvoiceViewRow>();
            private readonly List<InvoiceLogRow> _logs = new List<InvoiceLogRow>();
            private int _invoiceCount;

            public bool Truncated { get; set; }

            public void Add(PageView page, int invoiceCount, bool truncated)
            {
                if (!page.Present) return;

                _present = true;
                // The view counts as existing if any database has it. Log-table presence is
                // counted only from databases whose view exists, since the others carry no logs to
                // trust.
                _viewExists |= page.ViewExists;
                if (page.ViewExists) _logTableExists &= page.LogTableExists;

                _invoiceCount += invoiceCount;
                Truncated |= truncated;

                _sale.AddRange(page.Sale);
                _returns.AddRange(page.Returns);
                _exports.AddRange(page.Exports);
                _logs.AddRange(page.Logs);
            }

            public void Store(QueryInvoicesResult result, byte kind)
            {
                // When no database answered at all, the view is reported as existing, so an empty
                // result does not read as a missing view.
                bool viewExists = !_present || _viewExists;

                switch (kind)
                {
                    case ReturnKind:
                        result.returns = Page(_returns, viewExists);
                        break;
                    case ExportKind:
                        result.exports = Page(_exports, viewExists);
                        break;
                    default:
                        result.sale = Page(_sale, viewExists);
                        break;
                }
            }

            private InvoiceRowsPage<TRow> Page<TRow>(List<TRow> rows, bool viewExists)
            {
                return new InvoiceRowsPage<TRow>
                {
                    viewExists = viewExists,
                    logTableExists = _logTableExists,
                    rows = rows,
                    logs = _logs,
                    invoiceCount = _invoiceCount,
                    truncated = Truncated,
                };
            }
        }
    }
}
