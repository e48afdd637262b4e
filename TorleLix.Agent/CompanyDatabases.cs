/*
 * Turns a company's settings into one main database plus per-fiscal-year databases, and routes
 * work between them. For builds the instance, Resolve picks a target by year, and ForId picks one
 * from an encoded source id. Segments splits a date range so each part is read from the database
 * that holds it, listing year parts first and main-database gaps after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;

namespace TorleLix.Agent
{
    internal sealed class CompanyDatabases
    {
        CompanyDatabases(DatabaseTarget main, List<DatabaseTarget> years)
        {
            Main = main;
            Years = years;
        }

        public DatabaseTarget Main { get; }
        public IReadOnlyList<DatabaseTarget> Years { get; }
        public bool HasYears { get { return Years.Count > 0; } }

        public static CompanyDatabases For(CompanySettings company)
        {
            if (company == null) throw new ArgumentNullException("company");
            var main = company.Database ?? new DatabaseConnectionSettings();
            var years = (company.FiscalYearDatabases ?? new List<FiscalYearDatabaseSettings>())
                .Where(x =>
                {
                    // A year entry is dropped if it names the main database, has an empty or
                    // inverted date range, or an invalid year.
                    return x != null &&
                        AccountingSourceIds.IsValidFiscalYear(x.FiscalYear) &&
                        !String.IsNullOrWhiteSpace(x.Database) &&
                        x.DateToExclusive > x.DateFrom &&
                        !SameDatabase(x.Database, main.Database);
                })
                .GroupBy(x => x.FiscalYear)
                .Select(x => x.Last())
                .OrderBy(x => x.FiscalYear)
                .Select(x =>
                {
                    // Repeated years collapse to the last listed entry before targets are built.
                    return new DatabaseTarget
                    {
                        FiscalYear = x.FiscalYear,
                        Connection = main.ForDatabase(x.Database.Trim()),
                        DateFrom = x.DateFrom,
                        DateToExclusive = x.DateToExclusive
                    };
                }).ToList();
            return new CompanyDatabases(new DatabaseTarget { Connection = main }, years);
        }

        public static bool SameDatabase(string first, string second)
        {
            return String.Equals((first ?? String.Empty).Trim(), (second ?? String.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public DatabaseTarget Resolve(int? fiscalYear)
        {
            if (fiscalYear == null) return Main;
            var year = Years.FirstOrDefault(x => x.FiscalYear == fiscalYear.Value);
            // An explicit year with no configured database is rejected as a bad payload instead of
            // falling back to Main.
            if (year == null) throw new CommandException(AgentErrorCodes.InvalidPayload, FiscalYearRouter.UnknownYearMessage(fiscalYear.Value));
            return year;
        }

        public DatabaseTarget ForId(long id, out long localId)
        {
            int year;
            long value;
            if (AccountingSourceIds.TryDecode(id, out year, out value))
            {
                localId = value;
                // The decoded value is the local id inside that year's database; null is returned
                // when that year is not configured.
                return Years.FirstOrDefault(x => x.FiscalYear == year);
            }
            // Ids that do not decode are main-database ids and pass through unchanged.
            localId = id;
            return Main;
        }

        public List<DatabaseSegment> Segments(DateTime? from, DateTime? toExclusive)
        {
            var segments = new List<DatabaseSegment>();
            foreach (var year in Years)
            {
                // Each year's range is clipped to the requested window, and empty intersections
                // are skipped.
                var start = from.HasValue && from.Value > year.DateFrom ? from.Value : year.DateFrom;
                var end = toExclusive.HasValue && toExclusive.Value < year.DateToExclusive
                    ? toExclusive.Value : year.DateToExclusive;
                if (start < end) segments.Add(new DatabaseSegment(year, start, end));
            }
            // Fills gaps between year ranges with Main, walking years by start date, where current
            // marks the next uncovered start. One year [2022-01-01, 2023-01-01) with no bounds
            // yields Main (null, 2022-01-01) and Main (2023-01-01, null).
            DateTime? current = from;
            foreach (var year in Years.OrderBy(x => x.DateFrom))
            {
                if (toExclusive.HasValue && year.DateFrom >= toExclusive.Value) break;
                if (current.HasValue && year.DateToExclusive <= current.Value) continue;
                if (!current.HasValue || current.Value < year.DateFrom) segments.Add(new DatabaseSegment(Main, current, year.DateFrom));
                current = year.DateToExclusive;
                // Returning here avoids adding an empty tail once a year reaches the window end.
                if (toExclusive.HasValue && current.Value >= toExclusive.Value) return segments;
            }
            // With no years, this single Main segment covers the whole window.
            segments.Add(new DatabaseSegment(Main, current, toExclusive));
            return segments;
        }
    }
}
