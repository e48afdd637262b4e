/*
 * Answers a fixed set of catalog and aggregate query shapes from the objects in a JSON file
 * instead of running SQL as SQL Server does. Each shape is recognised by a regular expression over
 * the statement text with its whitespace collapsed. Any other statement, including one worded
 * differently from these shapes, gets null.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The objects catalog.json describes, and the answers to the agent's catalog questions about them. Columns are
/// written "Name type[(length)] [null]", separated by ";".
/// </summary>
internal sealed class Catalog
{
    private static readonly Dictionary<string, short> Sizes = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase)
    {
        ["bigint"] = 8, ["int"] = 4, ["smallint"] = 2, ["tinyint"] = 1, ["bit"] = 1, ["decimal"] = 17, ["numeric"] = 17,
        ["money"] = 8, ["float"] = 8, ["datetime2"] = 8, ["datetime"] = 8, ["date"] = 3
    };

    public List<string> schemas { get; set; } = new List<string>();

    public List<CatalogObject> objects { get; set; } = new List<CatalogObject>();

    public static Catalog Load(string path)
    {
        return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path));
    }

    /// <summary>The answer to a statement the catalog knows or to an aggregate; null (an empty result) for any other.</summary>
    public Result Answer(string sql, Dictionary<string, object> parameters, string server, string database, string login)
    {
        var text = Regex.Replace(sql, @"\s+", " ").Trim();
        string Value(string reference) => reference.StartsWith("@") ? parameters.GetValueOrDefault(reference) as string : reference.Trim('N', '\'');
        Match match;
        if (text.Contains("@@SERVERNAME"))
        {
            return Single(new object[] { server, "16.0.1000.6", database, login }, "nvarchar", "nvarchar", "nvarchar", "nvarchar");
        }
        if (text.StartsWith("SELECT name FROM sys.schemas"))
        {
            return Rows(schemas.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => new object[] { x }), ("name", "nvarchar"));
        }
        if ((match = Regex.Match(text, @"FROM sys\.objects AS o .*o\.name IN \(([^)]*)\)")).Success)
        {
            var names = match.Groups[1].Value.Split(',').Select(x => Value(x.Trim())).ToList();
            var patterns = Regex.Matches(text, @"o\.name LIKE (@\w+)").Select(x => Like(Value(x.Groups[1].Value))).ToList();
            return Rows(objects.Where(x => names.Contains(x.name, StringComparer.OrdinalIgnoreCase) || patterns.Any(p => p.IsMatch(x.name)))
                .Select(x => new object[] { x.schema, x.name, x.type.PadRight(2) }), ("name", "nvarchar"), ("name", "nvarchar"), ("type", "nvarchar"));
        }
        if ((match = Regex.Match(text, @"^SELECT OBJECT_DEFINITION\(OBJECT_ID\((@\w+), (@\w+|N'\w+')\)\)$")).Success)
        {
            return Single(new object[] { Find(Value(match.Groups[1].Value), Value(match.Groups[2].Value))?.definition }, "nvarchar");
        }
        if ((match = Regex.Match(text, @"^SELECT CASE WHEN OBJECT_ID\((@\w+), (@\w+|N'\w+')\) IS NULL THEN (NULL|0) ELSE (@\w+|1) END$")).Success)
        {
            var found = Find(Value(match.Groups[1].Value), Value(match.Groups[2].Value)) != null;
            return match.Groups[3].Value == "0"
                ? Single(new object[] { found ? 1 : 0 }, "int")
                : Single(new object[] { found ? Value(match.Groups[4].Value) : null }, "nvarchar");
        }
        if ((match = Regex.Match(text, @"FROM sys\.columns c JOIN sys\.types t .*OBJECT_ID\((@\w+)\)")).Success)
        {
            return Rows(Columns(Find(Value(match.Groups[1].Value), null)).Select(x => new object[] { x.name, x.type, x.size, x.nullable }),
                ("name", "nvarchar"), ("type_name", "nvarchar"), ("max_length", "smallint"), ("is_nullable", "bit"));
        }
        if ((match = Regex.Match(text, @"^SELECT name FROM sys\.columns WHERE object_id = OBJECT_ID\((@\w+)\)$")).Success)
        {
            return Rows(Columns(Find(Value(match.Groups[1].Value), null)).Select(x => new object[] { x.name }), ("name", "nvarchar"));
        }
        if (text.StartsWith("SELECT COUNT") && !text.Contains("GROUP BY"))
        {
            // An aggregate with no GROUP BY gives one row even over no rows, and no object here holds any: counts 0, sums NULL.
            var aggregates = Regex.Matches(text, @"\b(COUNT_BIG|COUNT|SUM)\((?>[^()]+|\((?<open>)|\)(?<-open>))*(?(open)(?!))\)(?: AS \[(\w+)\])?").ToList();
            return Rows(new[] { aggregates.Select(x => x.Groups[1].Value == "SUM" ? null : (object)0).ToArray() }, aggregates.Select(x => (x.Groups[2].Value, "int")).ToArray());
        }
        return null;
    }

    /// <summary>OBJECT_ID: a one- or two-part name, bracketed or not, the schema dbo when none is given.</summary>
    private CatalogObject Find(string name, string type)
    {
        if (name == null) return null;
        var parts = Regex.Matches(name, @"\[([^\]]+)\]|([^.\[\]]+)").Select(x => x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value.Trim()).ToList();
        var schema = parts.Count > 1 ? parts[parts.Count - 2] : "dbo";
        return objects.FirstOrDefault(x => string.Equals(x.schema, schema, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.name, parts.LastOrDefault(), StringComparison.OrdinalIgnoreCase)
            && (type == null || string.Equals(x.type, type.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<(string name, string type, short size, bool nullable)> Columns(CatalogObject item)
    {
        foreach (var column in (item?.columns ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = column.Split(' ');
            var type = Regex.Match(words[1], @"^(\w+)(?:\((\d+)(?:,\d+)?\))?");
            var name = type.Groups[1].Value;
            // A type with no numeric length that is not in Sizes gets max_length 8; nvarchar(max)
            // is one such type. SQL Server reports -1 for max types.
            var size = type.Groups[2].Success ? (short)(short.Parse(type.Groups[2].Value) * (name.StartsWith("n") ? 2 : 1)) : Sizes.GetValueOrDefault(name, (short)8);
            yield return (words[0], name, size, words.Length > 2 && words[2] == "null");
        }
    }

    /// <summary>A LIKE pattern: % any text, _ one character, [_] a plain underscore.</summary>
    private static Regex Like(string pattern)
    {
        // Only %, _ and [_] are translated. Any other bracket set, such as [a-c], matches as
        // literal text, unlike SQL Server's LIKE, which reads it as a character range.
        var text = Regex.Escape(pattern ?? string.Empty).Replace(@"\[_]", "\u0001").Replace("%", ".*").Replace("_", ".").Replace("\u0001", "_");
        return new Regex("^" + text + "$", RegexOptions.IgnoreCase);
    }

    private static Result Single(object[] row, params string[] kinds)
    {
        var result = new Result();
        result.Columns.AddRange(kinds.Select(x => (string.Empty, x)));
        result.Rows.Add(row);
        return result;
    }

    private static Result Rows(IEnumerable<object[]> rows, params (string, string)[] columns)
    {
        var result = new Result();
        result.Columns.AddRange(columns);
        result.Rows.AddRange(rows);
        return result;
    }
}

internal sealed class CatalogObject
{
    public string schema { get; set; }
    public string name { get; set; }
    public string type { get; set; }
    public string columns { get; set; }
    public string definition { get; set; }
}
