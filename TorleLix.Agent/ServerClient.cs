using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorriTec.AccountingSync.Contracts;

namespace TorleLix.Agent
{
    /// <summary>
    /// The panel's agent API: JSON over HTTPS below the server base URL, with the agent token as a Bearer token
    /// and the protocol and agent versions as headers. Paths:
    /// <code>
    /// POST api/agent/pair                 AgentPairRequest         -> AgentPairResponse   (no token)
    /// POST api/agent/companies/link       AgentLinkCompanyRequest  -> AgentCompanyInfo
    /// GET  api/agent/profile[?freshRelease=true]                   -> AgentProfileResponse
    /// GET  api/agent/commands?waitSeconds=N                        -> AgentCommandBatch   (held up to N seconds)
    /// POST api/agent/commands/progress    AgentCommandProgressRequest
    /// POST api/agent/commands/result      AgentCommandResultRequest
    /// POST api/agent/status               AgentStatusReport
    /// POST api/agent/login-ticket         AgentLoginTicketRequest  -> AgentLoginTicketResponse
    /// </code>
    /// </summary>
    internal sealed class ServerClient : IDisposable
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        private readonly HttpClient _http;

        public ServerClient(string serverBaseUrl) : this(serverBaseUrl, null)
        {
        }

        public ServerClient(string serverBaseUrl, string token)
        {
            // The timeout covers the longest poll the agent may ask for, with room to spare.
            _http = new HttpClient
            {
                BaseAddress = new Uri((serverBaseUrl ?? string.Empty).TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(AgentProtocol.MaxPollWaitSeconds + 60)
            };
            _http.DefaultRequestHeaders.Add(AgentProtocol.ProtocolVersionHeader, AgentProtocol.Version.ToString());
            _http.DefaultRequestHeaders.Add(AgentProtocol.AgentVersionHeader, AgentVersion);
            UseToken(token);
        }

        public static string AgentVersion
        {
            get { return typeof(ServerClient).Assembly.GetName().Version.ToString(); }
        }

        public void UseToken(string token)
        {
            _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
                ? null
                : new AuthenticationHeaderValue(AgentProtocol.AuthenticationScheme, token);
        }

        public Task<AgentPairResponse> PairAsync(AgentPairRequest request, CancellationToken cancellationToken)
        {
            return SendAsync<AgentPairResponse>(HttpMethod.Post, "api/agent/pair", request, cancellationToken);
        }

        public Task<AgentCompanyInfo> LinkCompanyAsync(string code, CancellationToken cancellationToken)
        {
            return SendAsync<AgentCompanyInfo>(HttpMethod.Post, "api/agent/companies/link", new AgentLinkCompanyRequest { code = code }, cancellationToken);
        }

        public Task<AgentProfileResponse> GetProfileAsync(CancellationToken cancellationToken, bool freshRelease = false)
        {
            return SendAsync<AgentProfileResponse>(HttpMethod.Get, "api/agent/profile" + (freshRelease ? "?freshRelease=true" : string.Empty), null, cancellationToken);
        }

        public Task<AgentCommandBatch> PollCommandsAsync(int waitSeconds, CancellationToken cancellationToken)
        {
            var wait = Math.Max(1, Math.Min(waitSeconds, AgentProtocol.MaxPollWaitSeconds));
            return SendAsync<AgentCommandBatch>(HttpMethod.Get, "api/agent/commands?waitSeconds=" + wait, null, cancellationToken);
        }

        public Task ReportCommandProgressAsync(AgentCommandProgressRequest request, CancellationToken cancellationToken)
        {
            return SendAsync<object>(HttpMethod.Post, "api/agent/commands/progress", request, cancellationToken);
        }

        public Task CompleteCommandAsync(AgentCommandResultRequest request, CancellationToken cancellationToken)
        {
            return SendAsync<object>(HttpMethod.Post, "api/agent/commands/result", request, cancellationToken);
        }

        public Task ReportStatusAsync(AgentStatusReport report, CancellationToken cancellationToken)
        {
            return SendAsync<object>(HttpMethod.Post, "api/agent/status", report, cancellationToken);
        }

        public Task<AgentLoginTicketResponse> CreateLoginTicketAsync(int companyId, CancellationToken cancellationToken)
        {
            return SendAsync<AgentLoginTicketResponse>(HttpMethod.Post, "api/agent/login-ticket", new AgentLoginTicketRequest { companyId = companyId }, cancellationToken);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");
                }
                using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ServerApiException(response.StatusCode, ServerMessage(text) ?? "سرور با کد " + (int)response.StatusCode + " پاسخ داد (" + response.ReasonPhrase + ").");
                    }
                    return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text, Json);
                }
            }
        }

        /// <summary>The message of an error answer: its "message" or "error" field, else its plain text.</summary>
        private static string ServerMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                var json = JToken.Parse(text) as JObject;
                var message = (string)(json?["message"] ?? json?["error"]);
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            catch (JsonException)
            {
            }
            text = text.Trim();
            return text.Length <= 500 ? text : text.Substring(0, 500);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    internal sealed class ServerApiException : Exception
    {
        public ServerApiException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }

        /// <summary>The token is refused or its access withdrawn.</summary>
        public bool IsUnauthorized
        {
            get { return StatusCode == HttpStatusCode.Unauthorized || StatusCode == HttpStatusCode.Forbidden; }
        }

        /// <summary>The server no longer knows the token.</summary>
        public bool IsAgentTokenRejected
        {
            get { return StatusCode == HttpStatusCode.Unauthorized; }
        }
    }
}
