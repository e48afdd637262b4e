// STAND-IN for the TorriTec panel's agent API (a server that commands other machines, not part of this
// product). It lets the agent's own code run as in use; it is no panel. Started by stubs/panel.sh, which maps
// the agent's trusted host names to this machine and trusts the stand-in's certificate.
//
// HTTPS on 127.0.0.1:443, by host name:
//   api.sync-service.example, my-api.sync-portal.example  the agent API, the paths written atop ServerClient
//   download.sync-service.example, download.sync-portal.example  the files of PANEL_DOWNLOADS (default ./downloads)
//   any other (the panel hosts)  a plain page, where login tickets point
// The operator's side, plain HTTP on PANEL_OPERATOR_URL (default http://127.0.0.1:5080):
//   POST /operator/pair-codes   {"companyId":7,"companyName":"Demo"}        -> {"code":"..."}
//   POST /operator/commands     {"commandType":"Ping","companyId":7,"payloadJson":"{}"}  -> {"commandId":1}
//   GET  /operator/commands/1   the command, its progress steps and its result
//   GET  /operator/status       the latest status report
//   POST /operator/revoke       revokes every agent token (the agent then gets 401)
//   POST /operator/profile      {"latestAgentVersion":"9.0.0","latestAgentDownloadUrl":"...","latestAgentSha256":"...",
//                                "pollWaitSeconds":5,"statusReportSeconds":60,"autoUpdateEnabled":true}; GET shows it
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var certificate = Environment.GetEnvironmentVariable("PANEL_CERT") ?? "/usr/local/share/ca-certificates/torlelix-panel-stand-in.crt";
var key = Environment.GetEnvironmentVariable("PANEL_KEY") ?? "/etc/ssl/private/torlelix-panel-stand-in.key";
var operatorUrl = new Uri(Environment.GetEnvironmentVariable("PANEL_OPERATOR_URL") ?? "http://127.0.0.1:5080");
var downloads = Path.GetFullPath(Environment.GetEnvironmentVariable("PANEL_DOWNLOADS") ?? "downloads");

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    var pem = X509Certificate2.CreateFromPemFile(certificate, key);
    // Exported and loaded again so the key is usable by the TLS stack on every platform.
    var tls = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);
    kestrel.Listen(System.Net.IPAddress.Loopback, 443, listen => listen.UseHttps(tls));
    kestrel.Listen(System.Net.IPAddress.Parse(operatorUrl.Host), operatorUrl.Port);
});
var app = builder.Build();
var panel = new Panel();

app.Use(async (context, next) =>
{
    var host = context.Request.Host.Host;
    if (context.Connection.LocalPort != 443 || host.StartsWith("api.") || host.StartsWith("my-api."))
    {
        await next();
        return;
    }
    if (host.StartsWith("download."))
    {
        var file = Path.GetFullPath(Path.Combine(downloads, context.Request.Path.Value.TrimStart('/')));
        if (!file.StartsWith(downloads + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        await context.Response.SendFileAsync(file);
        return;
    }
    await context.Response.WriteAsync("TorriTec panel stand-in: " + context.Request.Path);
});

// The agent API.
app.MapPost("/api/agent/pair", (JsonObject body) => panel.Pair((string)body["code"]));
app.MapPost("/api/agent/companies/link", (HttpRequest request, JsonObject body) => panel.Agent(request) is { } agent ? panel.Link(agent, (string)body["code"]) : Results.Unauthorized());
app.MapGet("/api/agent/profile", (HttpRequest request) => panel.Agent(request) is { } agent ? Results.Json(panel.Profile(agent)) : Results.Unauthorized());
app.MapGet("/api/agent/commands", async (HttpRequest request, int waitSeconds) =>
    panel.Agent(request) is { } agent ? Results.Json(await panel.PollAsync(agent, waitSeconds, request.HttpContext.RequestAborted)) : Results.Unauthorized());
app.MapPost("/api/agent/commands/progress", (HttpRequest request, JsonObject body) => panel.Agent(request) is null ? Results.Unauthorized() : panel.Progress(body));
app.MapPost("/api/agent/commands/result", (HttpRequest request, JsonObject body) => panel.Agent(request) is null ? Results.Unauthorized() : panel.Result(body));
app.MapPost("/api/agent/status", (HttpRequest request, JsonObject body) =>
{
    if (panel.Agent(request) is null) return Results.Unauthorized();
    panel.LatestStatus = body;
    return Results.Ok();
});
app.MapPost("/api/agent/login-ticket", (HttpRequest request, JsonObject body) => panel.Agent(request) is null ? Results.Unauthorized()
    : Results.Json(new { url = "https://my.sync-portal.example/ticket/" + Guid.NewGuid().ToString("N") + "?company=" + body["companyId"], expiresAtUtc = DateTime.UtcNow.AddMinutes(2) }));

// The operator's side.
app.MapPost("/operator/pair-codes", (JsonObject body) => panel.IssueCode((int)body["companyId"], (string)body["companyName"]));
app.MapPost("/operator/commands", (JsonObject body) => panel.Queue(body));
app.MapGet("/operator/commands/{id:long}", (long id) => panel.Commands.TryGetValue(id, out var command) ? Results.Json(command) : Results.NotFound());
app.MapGet("/operator/status", () => panel.LatestStatus is null ? Results.NotFound() : Results.Json(panel.LatestStatus));
app.MapPost("/operator/revoke", () => { panel.RevokeAll(); return Results.Ok(); });
app.MapGet("/operator/profile", () => Results.Json(panel.Settings));
app.MapPost("/operator/profile", (JsonObject body) =>
{
    foreach (var (name, value) in body) panel.Settings[name] = value?.DeepClone();
    return Results.Json(panel.Settings);
});

Console.WriteLine("panel stand-in: https://127.0.0.1:443 (agent API, downloads from " + downloads + "), operator " + operatorUrl);
app.Run();

internal sealed class Agent
{
    public Guid AgentKey { get; } = Guid.NewGuid();
    public string Token { get; } = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
    public bool Revoked { get; set; }
    public List<JsonObject> Companies { get; } = new List<JsonObject>();
}

internal sealed class Panel
{
    private readonly ConcurrentDictionary<string, JsonObject> _codes = new ConcurrentDictionary<string, JsonObject>();
    private readonly ConcurrentDictionary<string, Agent> _agents = new ConcurrentDictionary<string, Agent>();
    private readonly ConcurrentQueue<JsonObject> _queue = new ConcurrentQueue<JsonObject>();
    private readonly ConcurrentDictionary<Guid, JsonObject> _handedOut = new ConcurrentDictionary<Guid, JsonObject>();
    private readonly SemaphoreSlim _queued = new SemaphoreSlim(0);
    private long _nextCommandId, _nextCompanyId;

    public ConcurrentDictionary<long, JsonObject> Commands { get; } = new ConcurrentDictionary<long, JsonObject>();

    public JsonObject LatestStatus { get; set; }

    public JsonObject Settings { get; } = new JsonObject
    {
        ["pollWaitSeconds"] = 25,
        ["statusReportSeconds"] = 300,
        ["autoUpdateEnabled"] = true,
        ["minimumAgentVersion"] = null,
        ["latestAgentVersion"] = null,
        ["latestAgentDownloadUrl"] = null,
        ["latestAgentSha256"] = null
    };

    public Agent Agent(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && _agents.TryGetValue(header.Substring(7), out var agent) && !agent.Revoked ? agent : null;
    }

    public object IssueCode(int companyId, string companyName)
    {
        var code = Random.Shared.Next(100000, 1000000).ToString();
        _codes[code] = new JsonObject
        {
            ["agentCompanyId"] = Interlocked.Increment(ref _nextCompanyId),
            ["companyId"] = companyId,
            ["companyName"] = companyName,
            ["economicCode"] = "1" + companyId.ToString("D10"),
            ["isActive"] = true,
            ["displayName"] = companyName
        };
        return new { code };
    }

    public IResult Pair(string code)
    {
        if (code is null || !_codes.TryRemove(code, out var company))
            return Results.Json(new { message = "کد اتصال معتبر نیست یا قبلاً استفاده شده است." }, statusCode: 400);
        var agent = new Agent();
        agent.Companies.Add(company);
        _agents[agent.Token] = agent;
        return Results.Json(new { agentKey = agent.AgentKey, token = agent.Token, company });
    }

    public IResult Link(Agent agent, string code)
    {
        if (code is null || !_codes.TryRemove(code, out var company))
            return Results.Json(new { message = "کد اتصال معتبر نیست یا قبلاً استفاده شده است." }, statusCode: 400);
        agent.Companies.RemoveAll(x => (int)x["companyId"] == (int)company["companyId"]);
        agent.Companies.Add(company);
        return Results.Json(company);
    }

    public JsonObject Profile(Agent agent)
    {
        var profile = (JsonObject)Settings.DeepClone();
        profile["agentKey"] = agent.AgentKey;
        profile["serverTimeUtc"] = DateTime.UtcNow;
        profile["companies"] = new JsonArray(agent.Companies.Select(x => (JsonNode)x.DeepClone()).ToArray());
        return profile;
    }

    public object Queue(JsonObject body)
    {
        var id = Interlocked.Increment(ref _nextCommandId);
        var command = new JsonObject
        {
            ["commandId"] = id,
            ["companyId"] = body["companyId"]?.DeepClone(),
            ["commandType"] = (string)body["commandType"],
            ["payloadJson"] = body["payloadJson"] is JsonValue text && text.TryGetValue(out string json) ? json : body["payloadJson"]?.ToJsonString(),
            ["correlationId"] = "op-" + id,
            ["databaseObjects"] = body["databaseObjects"]?.DeepClone(),
            ["progress"] = new JsonArray(),
            ["result"] = null
        };
        Commands[id] = command;
        _queue.Enqueue(command);
        _queued.Release();
        return new { commandId = id };
    }

    /// <summary>Held until a command is queued or the wait ends; hands out every queued command with a new key.</summary>
    public async Task<object> PollAsync(Agent agent, int waitSeconds, CancellationToken aborted)
    {
        if (_queue.IsEmpty)
        {
            try { await _queued.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(waitSeconds, 0, 30)), aborted); }
            catch (OperationCanceledException) { }
        }
        var commands = new List<JsonObject>();
        while (_queue.TryDequeue(out var command))
        {
            var key = Guid.NewGuid();
            command["commandKey"] = key;
            command["expiresAtUtc"] = DateTime.UtcNow.AddMinutes(10);
            _handedOut[key] = command;
            var envelope = (JsonObject)command.DeepClone();
            envelope.Remove("progress");
            envelope.Remove("result");
            commands.Add(envelope);
        }
        return new { serverTimeUtc = DateTime.UtcNow, commands };
    }

    public IResult Progress(JsonObject body)
    {
        if (!_handedOut.TryGetValue(Guid.Parse((string)body["commandKey"]), out var command)) return Results.NotFound();
        ((JsonArray)command["progress"]).Add(body.DeepClone());
        return Results.Ok();
    }

    public IResult Result(JsonObject body)
    {
        if (!_handedOut.TryGetValue(Guid.Parse((string)body["commandKey"]), out var command)) return Results.NotFound();
        command["result"] = body.DeepClone();
        return Results.Ok();
    }

    public void RevokeAll()
    {
        foreach (var agent in _agents.Values) agent.Revoked = true;
    }
}
