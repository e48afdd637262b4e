/*
 * Client side of the local control channel. Each SendAsync call opens a new pipe connection,
 * writes one length-prefixed JSON request, reads one response and then disposes the pipe.
 * GetStatusAsync wraps SendAsync with the status action unless StatusOverride is set.
 * IsServiceReachable only checks whether a connection can be opened.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    public static class AgentControlClient
    {
        /// <summary>
        /// When set, GetStatusAsync returns its result instead of querying the service.
        /// </summary>
        public static Func<AgentStatusSnapshot> StatusOverride;

        /// <summary>
        /// Only a connect timeout becomes a failure response here. Cancellation, write or read
        /// errors, an oversized frame and malformed JSON all propagate to the caller as exceptions.
        /// </summary>
        public static async Task<ControlResponse> SendAsync(string action, object payload = null, int timeoutMs = 20000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = new ControlRequest
            {
                action = action,
                payloadJson = payload == null ? null : JsonConvert.SerializeObject(payload, AgentControl.Json)
            };

            using (var pipe = new NamedPipeClientStream(".", AgentControl.PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                try
                {
                    // timeoutMs bounds only the wait for a connection; the write and the read
                    // below wait until the response arrives or the token is cancelled.
                    await pipe.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return ControlResponse.Fail("سرویس ASA TSP Sync در حال اجرا نیست یا پاسخ نمی‌دهد. سرویس را از Services ویندوز راه‌اندازی کنید.");
                }

                // Byte mode fits the length-prefix framing, which marks message boundaries itself.
                pipe.ReadMode = PipeTransmissionMode.Byte;
                await AgentControl.WriteMessageAsync(pipe, JsonConvert.SerializeObject(request, AgentControl.Json), cancellationToken).ConfigureAwait(false);
                var responseJson = await AgentControl.ReadMessageAsync(pipe, cancellationToken).ConfigureAwait(false);
                // ReadMessageAsync yields null when the service closes before sending a length,
                // and an empty string for a zero-length frame; both cases end here.
                if (string.IsNullOrWhiteSpace(responseJson))
                {
                    return ControlResponse.Fail("سرویس پاسخی برنگرداند.");
                }

                // A body that is literal JSON null deserializes to null and is turned into a
                // failure response.
                return JsonConvert.DeserializeObject<ControlResponse>(responseJson, AgentControl.Json)
                    ?? ControlResponse.Fail("پاسخ سرویس نامعتبر بود.");
            }
        }

        public static Task<AgentStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetStatusAsync(5000, cancellationToken);
        }

        public static async Task<AgentStatusSnapshot> GetStatusAsync(int timeoutMs, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Read once into a local, so clearing the field concurrently cannot cause a null
            // invocation between the check and the call.
            var statusOverride = StatusOverride;
            if (statusOverride != null)
            {
                return statusOverride();
            }

            var response = await SendAsync(AgentControl.Actions.Status, null, timeoutMs, cancellationToken).ConfigureAwait(false);
            // Null is returned for a failure response and also for a successful one that carries
            // no result.
            return response.success ? response.Result<AgentStatusSnapshot>() : null;
        }

        public static bool IsServiceReachable()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", AgentControl.PipeName, PipeDirection.InOut))
                {
                    // Synchronous probe with a 1.5 second connect limit; the pipe is closed at
                    // once. Exceptions other than these two kinds, such as access denied, are not
                    // caught.
                    pipe.Connect(1500);
                    return true;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
