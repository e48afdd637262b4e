// STAND-IN for Microsoft SQL Server (a whole engine that no package here provides). It speaks enough TDS 7.4
// for the agent's own SQL code to run through System.Data.SqlClient, and it is no data engine: it answers the
// connection test and the catalog questions from catalog.json, an aggregate with its one row over no rows, and every
// other statement with an empty result.
// Every statement it receives is written to its output with the database and the parameter values.
//
//   dotnet SqlServerStandIn.dll --port 14330 --login sa:Secret123 --databases Acc,Acc1402 [--catalog catalog.json]
using System.Net;
using System.Net.Sockets;
using System.Text;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
var port = int.Parse(options.GetValueOrDefault("port", "14330"));
var login = options.GetValueOrDefault("login", "sa:Secret123").Split(':', 2);
var databases = options.GetValueOrDefault("databases", "Acc").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var catalog = Catalog.Load(options.GetValueOrDefault("catalog", Path.Combine(AppContext.BaseDirectory, "catalog.json")));

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", login " + login[0] + ", databases " + string.Join(", ", databases));
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            using (client) await new Session(client.GetStream(), login[0], login[1], databases, catalog).RunAsync();
        }
        catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is SocketException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine("session failed: " + ex);
        }
    });
}

/// <summary>One client connection: PRELOGIN, LOGIN7, then SQL batches, RPC calls, transaction requests and attention.</summary>
internal sealed class Session
{
    private const byte SqlBatch = 1, Rpc = 3, TabularResult = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS

    private readonly Stream _stream;
    private readonly string _login, _password;
    private readonly string[] _databases;
    private readonly Catalog _catalog;
    private int _packetSize = 4096;
    private string _database, _user;
    private long _transaction;

    public Session(Stream stream, string login, string password, string[] databases, Catalog catalog)
    {
        _stream = stream;
        _login = login;
        _password = password;
        _databases = databases;
        _catalog = catalog;
    }

    public async Task RunAsync()
    {
        while (true)
        {
            var (type, message) = await ReadMessageAsync();
            var reply = new Tokens();
            switch (type)
            {
                case PreLogin:
                    await SendAsync(PreLoginAnswer());
                    continue;
                case Login7:
                    if (!LogIn(message, reply))
                    {
                        await SendAsync(reply.ToArray());
                        return;
                    }
                    break;
                case SqlBatch:
                    var sql = Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message));
                    Answer(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), reply, inProcedure: false);
                    break;
                case Rpc:
                    Call(message, reply);
                    break;
                case TransactionManager:
                    Transact(message, reply);
                    break;
                case Attention:
                    reply.Done(0x20, 0, 0);
                    break;
                default:
                    throw new InvalidDataException("TDS message type " + type + " is not served");
            }
            await SendAsync(reply.ToArray());
        }
    }

    private async Task<(byte type, byte[] payload)> ReadMessageAsync()
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await _stream.ReadExactlyAsync(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await _stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], payload.ToArray());
        }
    }

    private async Task SendAsync(byte[] data)
    {
        var chunk = _packetSize - 8;
        for (int offset = 0, packet = 1; offset < data.Length || offset == 0; offset += chunk, packet++)
        {
            var length = Math.Min(chunk, data.Length - offset);
            var last = offset + length >= data.Length;
            var header = new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 };
            await _stream.WriteAsync(header);
            await _stream.WriteAsync(data.AsMemory(offset, length));
            if (last) break;
        }
        await _stream.FlushAsync();
    }

    /// <summary>Version 16.0, no encryption, no MARS.</summary>
    private static byte[] PreLoginAnswer()
    {
        // Encryption is always answered as not supported, so the login and every batch travel
        // unencrypted. SQL Server can offer or require TLS, and a client that demands encryption
        // cannot connect here.
        byte[][] values = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var answer = new MemoryStream();
        var offset = values.Length * 5 + 1;
        for (var i = 0; i < values.Length; i++)
        {
            answer.Write(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)(values[i].Length >> 8), (byte)values[i].Length });
            offset += values[i].Length;
        }
        answer.WriteByte(0xFF);
        foreach (var value in values) answer.Write(value);
        return answer.ToArray();
    }

    private bool LogIn(byte[] login, Tokens reply)
    {
        string Field(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        _packetSize = Math.Clamp(BitConverter.ToInt32(login, 8), 512, 32767);
        _user = Field(40);
        var password = login.AsSpan(BitConverter.ToUInt16(login, 44), BitConverter.ToUInt16(login, 46) * 2).ToArray();
        // The protocol's own scrambling of the password: XOR 0xA5, then the two halves of each byte swapped.
        for (var i = 0; i < password.Length; i++)
        {
            var b = password[i] ^ 0xA5;
            password[i] = (byte)((b & 0x0F) << 4 | b >> 4);
        }
        var database = Field(68);
        Console.WriteLine("login " + _user + " to " + database);
        if (_user != _login || Encoding.Unicode.GetString(password) != _password)
        {
            reply.Error(18456, 14, "Login failed for user '" + _user + "'.");
            reply.Done(0x02, 0, 0);
            return false;
        }
        // An empty database name in LOGIN7 matches no listed database and fails with 4060. SQL
        // Server would open the login's default database instead.
        _database = _databases.FirstOrDefault(x => string.Equals(x, database, StringComparison.OrdinalIgnoreCase));
        if (_database == null)
        {
            reply.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            reply.Done(0x02, 0, 0);
            return false;
        }
        reply.EnvChange(1, Tokens.BVarChar(_database), Tokens.BVarChar(""));
        reply.EnvChange(7, Tokens.BVarBytes(Collation), Tokens.BVarBytes(Array.Empty<byte>()));
        reply.EnvChange(4, Tokens.BVarChar(_packetSize.ToString()), Tokens.BVarChar("4096"));
        reply.LoginAck("Microsoft SQL Server");
        reply.Done(0, 0, 0);
        return true;
    }

    /// <summary>ALL_HEADERS: its total length comes first.</summary>
    private static int SkipHeaders(byte[] message)
    {
        return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
    }

    private void Call(byte[] message, Tokens reply)
    {
        var reader = new BinaryReader(new MemoryStream(message));
        reader.BaseStream.Position = SkipHeaders(message);
        var nameLength = reader.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
        reader.ReadUInt16();
        var parameters = new List<KeyValuePair<string, object>>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            reader.ReadByte();
            parameters.Add(new KeyValuePair<string, object>(name, Parameters.Read(reader)));
        }
        // Only sp_executesql, sent by its procedure id, reaches the catalog. Any other procedure
        // is logged and answered as completed with return status 0 without being run, unlike SQL
        // Server, which executes it and returns its results and status.
        if (procedure == "#10")
        {
            // sp_executesql: the statement, the declaration, then the values.
            var values = parameters.Skip(2).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            Answer((string)parameters[0].Value, values, reply, inProcedure: true);
        }
        else
        {
            Console.WriteLine("[" + _database + "] EXEC " + procedure + " " + string.Join(", ", parameters.Select(x => x.Key + "=" + Parameters.Show(x.Value))));
            reply.Done(0x00, 0xE0, 0, Tokens.DoneInProc);
        }
        reply.ReturnStatus(0);
        reply.Done(0x00, 0xE0, 0, Tokens.DoneProc);
    }

    private void Answer(string sql, Dictionary<string, object> parameters, Tokens reply, bool inProcedure)
    {
        Console.WriteLine("[" + _database + "] " + sql.Trim() + (parameters.Count == 0 ? string.Empty
            : "\n    " + string.Join(", ", parameters.Select(x => x.Key + "=" + Parameters.Show(x.Value)))));
        var done = inProcedure ? Tokens.DoneInProc : Tokens.DoneToken;
        var result = _catalog.Answer(sql, parameters, Environment.MachineName, _database, _user);
        if (result == null)
        {
            // SqlClient counts the rows of a statement other than SELECT (0xC1) as affected: here none.
            reply.Done(0x10, sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) ? (ushort)0xC1 : (ushort)0xC5, 0, done);
            return;
        }
        reply.Columns(result.Columns);
        foreach (var row in result.Rows) reply.Row(result.Columns, row);
        reply.Done(0x10, 0xC1, result.Rows.Count, done);
    }

    private void Transact(byte[] message, Tokens reply)
    {
        var request = BitConverter.ToUInt16(message, SkipHeaders(message));
        var current = BitConverter.GetBytes(_transaction);
        Console.WriteLine("[" + _database + "] transaction " + (request == 5 ? "begin" : request == 7 ? "commit" : request == 8 ? "rollback" : "request " + request));
        // Only begin, commit and rollback change anything here. Any other transaction manager
        // request, such as a save point, is acknowledged with a plain DONE and has no effect.
        switch (request)
        {
            case 5:
                _transaction = Environment.TickCount64;
                reply.EnvChange(8, Tokens.BVarBytes(BitConverter.GetBytes(_transaction)), Tokens.BVarBytes(Array.Empty<byte>()));
                break;
            case 7:
            case 8:
                reply.EnvChange((byte)(request == 7 ? 9 : 10), Tokens.BVarBytes(Array.Empty<byte>()), Tokens.BVarBytes(current));
                _transaction = 0;
                break;
        }
        reply.Done(0, 0, 0);
    }
}

/// <summary>The values of RPC parameters, in the types SqlClient sends them.</summary>
internal static class Parameters
{
    public static object Read(BinaryReader reader)
    {
        var type = reader.ReadByte();
        switch (type)
        {
            case 0xE7: // NVARCHAR, up to 4000 characters or PLP for MAX
            case 0xA7: // VARCHAR
                var max = reader.ReadUInt16();
                reader.ReadBytes(5);
                // VARCHAR values are always decoded as Latin-1, and the five collation bytes are
                // skipped. SQL Server decodes them with the code page of the collation that was
                // sent.
                var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                if (max != 0xFFFF)
                {
                    var length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32()) text.Write(reader.ReadBytes((int)chunk));
                return encoding.GetString(text.ToArray());
            case 0x26: // INTN
                reader.ReadByte();
                switch (reader.ReadByte())
                {
                    case 0: return null;
                    case 1: return (long)reader.ReadByte();
                    case 2: return (long)reader.ReadInt16();
                    case 4: return (long)reader.ReadInt32();
                    default: return reader.ReadInt64();
                }
            case 0x68: // BITN
                reader.ReadByte();
                return reader.ReadByte() == 0 ? null : reader.ReadByte() != 0;
            case 0x2A: // DATETIME2N
                var scale = reader.ReadByte();
                var size = reader.ReadByte();
                if (size == 0) return null;
                var bytes = reader.ReadBytes(size).Concat(new byte[8]).ToArray();
                var timeLength = size - 3;
                var ticks = (long)(BitConverter.ToUInt64(bytes, 0) & (ulong.MaxValue >> (64 - 8 * timeLength))) * (long)Math.Pow(10, 7 - scale);
                var days = bytes[timeLength] | bytes[timeLength + 1] << 8 | bytes[timeLength + 2] << 16;
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
            // Any other parameter type, for example DECIMAL, MONEY, GUID or VARBINARY, throws
            // here. The session then ends through the general catch in the accept loop, whereas
            // SQL Server accepts these types.
            default:
                throw new InvalidDataException("parameter type 0x" + type.ToString("X2") + " is not served");
        }
    }

    public static string Show(object value)
    {
        return value == null ? "NULL" : value is string text ? "N'" + text + "'" : value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss.fffffff") : value.ToString();
    }
}

/// <summary>A result to send: columns, each a name and a kind (nvarchar, int, smallint, bit), and rows.</summary>
internal sealed class Result
{
    public List<(string Name, string Kind)> Columns { get; } = new List<(string, string)>();
    public List<object[]> Rows { get; } = new List<object[]>();
}

/// <summary>Writes the tokens of a tabular result.</summary>
internal sealed class Tokens
{
    public const byte DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

    private readonly MemoryStream _data = new MemoryStream();
    private readonly BinaryWriter _writer;

    public Tokens()
    {
        _writer = new BinaryWriter(_data, Encoding.Unicode);
    }

    public byte[] ToArray() => _data.ToArray();

    public static byte[] BVarChar(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

    public static byte[] BVarBytes(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        _writer.Write((byte)0xE3);
        _writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
        _writer.Write(type);
        _writer.Write(newValue);
        _writer.Write(oldValue);
    }

    public void LoginAck(string program)
    {
        var name = BVarChar(program);
        _writer.Write((byte)0xAD);
        _writer.Write((ushort)(1 + 4 + name.Length + 4));
        _writer.Write((byte)1);
        _writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        _writer.Write(name);
        _writer.Write(new byte[] { 16, 0, 0x03, 0xE8 });
    }

    public void Error(int number, byte severity, string message)
    {
        var server = BVarChar(Environment.MachineName);
        _writer.Write((byte)0xAA);
        _writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        _writer.Write(number);
        _writer.Write((byte)1);
        _writer.Write(severity);
        _writer.Write((ushort)message.Length);
        _writer.Write(Encoding.Unicode.GetBytes(message));
        _writer.Write(server);
        _writer.Write((byte)0);
        _writer.Write(1);
    }

    public void Done(ushort status, ushort command, long rows, byte token = DoneToken)
    {
        _writer.Write(token);
        _writer.Write(status);
        _writer.Write(command);
        _writer.Write(rows);
    }

    public void ReturnStatus(int value)
    {
        _writer.Write((byte)0x79);
        _writer.Write(value);
    }

    public void Columns(List<(string Name, string Kind)> columns)
    {
        _writer.Write((byte)0x81);
        _writer.Write((ushort)columns.Count);
        foreach (var (name, kind) in columns)
        {
            _writer.Write(0);
            _writer.Write((ushort)0x0001); // nullable
            // Every nvarchar column is described as 8000 bytes with one fixed collation, whatever
            // length the catalog gives it. SQL Server sends each column's own metadata.
            switch (kind)
            {
                case "nvarchar":
                    _writer.Write((byte)0xE7);
                    _writer.Write((ushort)8000);
                    _writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                    break;
                case "bit":
                    _writer.Write(new byte[] { 0x68, 1 });
                    break;
                default:
                    _writer.Write(new byte[] { 0x26, (byte)(kind == "smallint" ? 2 : 4) });
                    break;
            }
            _writer.Write(BVarChar(name));
        }
    }

    public void Row(List<(string Name, string Kind)> columns, object[] values)
    {
        _writer.Write((byte)0xD1);
        for (var i = 0; i < columns.Count; i++)
        {
            var value = values[i];
            switch (columns[i].Kind)
            {
                case "nvarchar":
                    var text = value == null ? null : Encoding.Unicode.GetBytes(value.ToString());
                    _writer.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                    if (text != null) _writer.Write(text);
                    break;
                case "bit":
                    _writer.Write(value == null ? new byte[] { 0 } : new byte[] { 1, (byte)((bool)value ? 1 : 0) });
                    break;
                case "smallint":
                    _writer.Write((byte)(value == null ? 0 : 2));
                    if (value != null) _writer.Write(Convert.ToInt16(value));
                    break;
                default:
                    _writer.Write((byte)(value == null ? 0 : 4));
                    if (value != null) _writer.Write(Convert.ToInt32(value));
                    break;
            }
        }
    }
}
