/*
 * Defines the wire format shared by the service and the UI over one local named pipe: fixed action
 * and activity strings, Newtonsoft settings, an access list for the pipe, and length-prefixed
 * UTF-8 framing. A request carries an action name and its payload as a nested JSON string. A
 * response carries a success flag, an error text, or a nested JSON result. The payload and
 * snapshot classes are the shapes serialized into those nested strings, so their property names
 * are the JSON names both sides must agree on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    /// <summary>
    /// Shared local Named Pipe protocol between the Windows service and the UI.
    /// </summary>
    public static class AgentControl
    {
        public const string PipeName = "SeltaRo.Agent.Control";
        /// <summary>
        /// 4 MiB is 4,194,304 bytes. ReadMessageAsync rejects any length prefix above this, and any
        /// negative one, before it allocates a buffer.
        /// </summary>
        public const int MaxMessageBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Nulls are left out when writing, so unset optional fields do not appear on the wire, and
        /// DateTime values are handled as UTC.
        /// </summary>
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        /// <summary>
        /// These strings are what the receiving side matches on; renaming one changes the protocol
        /// for both ends.
        /// </summary>
        public static class Actions
        {
            public const string Status = "status";
            public const string Pair = "pair";
            public const string LinkCompany = "link";
            public const string SetConnection = "setConnection";
            public const string TestConnection = "testConnection";
            public const string RemoveCompany = "removeCompany";
            public const string Unpair = "unpair";
            public const string OpenPanel = "openPanel";
            public const string SetServer = "setServer";
            public const string Wake = "wake";
            public const string CheckUpdate = "checkUpdate";
            public const string CheckViews = "checkViews";
        }

        /// <summary>Machine-readable activity codes.</summary>
        public static class Activities
        {
            /// <summary>
            /// Values for AgentStatusSnapshot.activityState. IsAccessRevoked compares against
            /// Revoked with an ordinal, case-sensitive match.
            /// </summary>
            public const string Starting = "starting";
            public const string Unpaired = "unpaired";
            public const string Connecting = "connecting";
            public const string Idle = "idle";
            public const string Working = "working";
            public const string Updating = "updating";
            public const string Revoked = "revoked";
        }

        public static PipeSecurity CreatePipeSecurity()
        {
            // A new object is built on each call. Windows evaluates deny entries before allow
            // entries in a canonically ordered list, so a network logon is refused even though it
            // also belongs to the authenticated users group.
            var security = new PipeSecurity();

            // Network logons are denied explicitly; any other authenticated account may read and write.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Deny));

            // Ordinary accounts get read and write only, without the right to change the pipe's
            // permissions or owner. LocalSystem and Administrators get full control below.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));

            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));

            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));

            return security;
        }

        /// <summary>
        /// Frame layout: a 4-byte length from BitConverter in the machine's byte order, then the
        /// UTF-8 bytes. The length counts bytes, not characters. For "hi" it is 2, sent as 02 00 00
        /// 00 on a little-endian machine and followed by 2 bytes. A null message is sent as a
        /// zero-length frame.
        /// </summary>
        public static async Task WriteMessageAsync(PipeStream pipe, string message, CancellationToken cancellationToken)
        {
            var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            var prefix = BitConverter.GetBytes(bytes.Length);
            await pipe.WriteAsync(prefix, 0, prefix.Length, cancellationToken).ConfigureAwait(false);
            await pipe.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            // Flushing pushes both writes out before the caller starts waiting for a reply.
            await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null only when the peer closed before any length byte arrived. A zero length
        /// yields an empty string, and a stream that ends inside a frame throws
        /// EndOfStreamException from ReadExactAsync.
        /// </summary>
        public static async Task<string> ReadMessageAsync(PipeStream pipe, CancellationToken cancellationToken)
        {
            var lengthBytes = await ReadExactAsync(pipe, 4, cancellationToken).ConfigureAwait(false);
            if (lengthBytes == null)
            {
                return null;
            }

            var length = BitConverter.ToInt32(lengthBytes, 0);
            // For example, a prefix of 5,000,000 exceeds 4,194,304 and throws InvalidDataException
            // without reading the body.
            if (length < 0 || length > MaxMessageBytes)
            {
                throw new InvalidDataException("پیام کانال محلی بیش از حد بزرگ است.");
            }

            var bytes = await ReadExactAsync(pipe, length, cancellationToken).ConfigureAwait(false);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Pipe reads may return fewer bytes than requested, so this loops until count bytes are
        /// collected. An end of stream at offset 0 means a clean close between frames and returns
        /// null; an end later on means a truncated frame and throws. With count 0 the loop is
        /// skipped and an empty array is returned.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = await stream.ReadAsync(buffer, offset, count - offset, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                {
                    if (offset == 0)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }
    }

    public sealed class ControlRequest
    {
        public string action { get; set; }
        public string payloadJson { get; set; }

        /// <summary>
        /// A blank payloadJson and a JSON null both give a default-constructed T, so handlers
        /// always receive an object. Malformed JSON still throws.
        /// </summary>
        public T Payload<T>() where T : class, new()
        {
            return string.IsNullOrWhiteSpace(payloadJson)
                ? new T()
                : JsonConvert.DeserializeObject<T>(payloadJson, AgentControl.Json) ?? new T();
        }
    }

    public sealed class ControlResponse
    {
        public bool success { get; set; }
        public string error { get; set; }
        public string resultJson { get; set; }

        /// <summary>
        /// With a null result, resultJson stays null and is omitted when the response is
        /// serialized.
        /// </summary>
        public static ControlResponse Ok(object result = null)
        {
            return new ControlResponse
            {
                success = true,
                resultJson = result == null ? null : JsonConvert.SerializeObject(result, AgentControl.Json)
            };
        }

        public static ControlResponse Fail(string message)
        {
            return new ControlResponse { success = false, error = message };
        }

        /// <summary>
        /// Unlike Payload, this returns null for a blank or JSON-null result instead of a new
        /// instance.
        /// </summary>
        public T Result<T>() where T : class
        {
            return string.IsNullOrWhiteSpace(resultJson) ? null : JsonConvert.DeserializeObject<T>(resultJson, AgentControl.Json);
        }
    }

    public sealed class PairRequestPayload
    {
        public string code { get; set; }
    }

    public sealed class CompanyPayload
    {
        public int companyId { get; set; }
    }

    public sealed class SetServerPayload
    {
        public string serverBaseUrl { get; set; }
        public string panelBaseUrl { get; set; }
    }

    /// <summary>Local connection-setup request. Password is transmitted only over the authenticated local control channel.</summary>
    public sealed class SetConnectionPayload
    {
        public int companyId { get; set; }
        public string server { get; set; }
        public string database { get; set; }
        public byte authMode { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public bool keepPassword { get; set; }
        public bool testOnly { get; set; }
    }

    public sealed class OpenPanelResult
    {
        public string url { get; set; }
        public bool singleSignOn { get; set; }
    }

    public sealed class AgentStatusSnapshot
    {
        public string serviceVersion { get; set; }
        public string machineName { get; set; }
        public string serviceAccount { get; set; }
        public DateTime startedAtUtc { get; set; }
        public string installationId { get; set; }
        public bool paired { get; set; }
        public string agentKey { get; set; }
        public string serverBaseUrl { get; set; }
        public string panelBaseUrl { get; set; }
        public bool serverReachable { get; set; }
        public DateTime? lastServerContactUtc { get; set; }
        public string lastServerError { get; set; }
        public DateTime? lastCommandAtUtc { get; set; }
        public long commandsExecuted { get; set; }
        public long commandsFailed { get; set; }
        public string currentActivity { get; set; }
        public string activityState { get; set; }

        /// <summary>
        /// Optional marker that older service versions may not serialize; activityState is the compatibility signal.
        /// </summary>
        public bool accessRevoked { get; set; }

        /// <summary>
        /// Not serialized; it is computed on the reading side, so a snapshot that only sets
        /// activityState to revoked still reports revocation.
        /// </summary>
        [JsonIgnore]
        public bool IsAccessRevoked
        {
            get { return accessRevoked || string.Equals(activityState, AgentControl.Activities.Revoked, StringComparison.Ordinal); }
        }

        public string updateAvailableVersion { get; set; }
        /// <summary>
        /// Starts as an empty list so a response without companies does not leave it null.
        /// </summary>
        public List<CompanyStatusSnapshot> companies { get; set; } = new List<CompanyStatusSnapshot>();
    }

    public sealed class CompanyStatusSnapshot
    {
        public int companyId { get; set; }
        public string companyName { get; set; }
        public string economicCode { get; set; }
        public string displayName { get; set; }
        public string server { get; set; }
        public string database { get; set; }
        public byte authMode { get; set; }
        public string username { get; set; }
        public bool isConfigured { get; set; }
        public bool? connectionOk { get; set; }
        public string connectionMessage { get; set; }
        public DateTime? connectionCheckedAtUtc { get; set; }
    }
}
