/*
 * Sends progress steps of a running command to the server without blocking the command. Report
 * queues a step under a lock and starts one background pump if none is running. The pump posts one
 * step at a time, each with its own timeout. A queued step repeated at the tail with the same step
 * and kind is replaced by the newer report. Reporting stays off until Enable is called. A 404 from
 * the server turns it off and pauses Enable for every reporter in the process for an hour.
 * FlushAsync lets the caller wait a bounded time for queued steps.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    /// <summary>
    /// Lets query code report steps without knowing whether reporting is active.
    /// </summary>
    internal interface ICommandProgress
    {
        void Report(string step, byte? kind = null, int? done = null, int? total = null, long? bytes = null);
    }

    /// <summary>بی‌اثر، برای دستوری که پیشرفتش فرستاده نمی‌شود.</summary>
    internal static class CommandProgress
    {
        public static readonly ICommandProgress None = new NoProgress();

        private sealed class NoProgress : ICommandProgress
        {
            public void Report(string step, byte? kind = null, int? done = null, int? total = null, long? bytes = null) { }
        }
    }

    /// <summary>
    /// پیشرفت دستور در حال اجرا را به سرور می‌فرستد. گام‌های پشت سر هم **ادغام** می‌شوند و شکست در فرستادن
    /// دستور اصلی را خراب نمی‌کند.
    /// </summary>
    internal sealed class CommandProgressReporter : ICommandProgress
    {
        /// <summary>
        /// Applied separately to each post, so one slow send cannot hold the queue longer than
        /// this.
        /// </summary>
        private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// مرکزی که پایان‌نقطهٔ پیشرفت را ندارد، تا این مدت دیگر پیشرفتی دریافت نمی‌کند.
        /// </summary>
        private static readonly TimeSpan MissingEndpointPause = TimeSpan.FromHours(1);
        /// <summary>
        /// Static, so a 404 seen by one command blocks Enable for later commands until this time.
        /// MinValue means no pause.
        /// </summary>
        private static DateTime _endpointMissingUntilUtc = DateTime.MinValue;

        private readonly Guid _commandKey;
        private readonly Func<AgentCommandProgressRequest, CancellationToken, Task> _send;
        private readonly object _sync = new object();
        private readonly List<AgentCommandProgressRequest> _queue = new List<AgentCommandProgressRequest>();
        /// <summary>
        /// The last pump started; FlushAsync waits on it.
        /// </summary>
        private Task _pump = Task.CompletedTask;
        /// <summary>
        /// True while a pump loop runs, so Report never starts a second one.
        /// </summary>
        private bool _pumping;
        /// <summary>
        /// Off by default, so reports are dropped until Enable succeeds.
        /// </summary>
        private bool _enabled;

        public CommandProgressReporter(Guid commandKey, Func<AgentCommandProgressRequest, CancellationToken, Task> send)
        {
            _commandKey = commandKey;
            _send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public void Enable()
        {
            lock (_sync)
            {
                // Turns reporting on only when the pause has expired; calling during a pause
                // leaves it off.
                _enabled = DateTime.UtcNow >= _endpointMissingUntilUtc;
            }
        }

        public void Report(string step, byte? kind = null, int? done = null, int? total = null, long? bytes = null)
        {
            var payload = new AgentCommandProgressRequest
            {
                commandKey = _commandKey,
                step = step,
                kind = kind,
                done = done,
                total = total,
                bytes = bytes
            };
            lock (_sync)
            {
                if (!_enabled)
                {
                    return;
                }

                // اگر انتهای صف همین گام باشد، فقط آخرین جایگاه آن نگه داشته می‌شود تا صف حافظه پر نشود.
                var tail = _queue.Count > 0 ? _queue[_queue.Count - 1] : null;
                // Example: "read" kind 1 done 10, then done 20 while still queued, leaves only
                // done 20. Only the tail is compared, so alternating steps are all kept.
                if (tail != null && tail.step == payload.step && tail.kind == payload.kind)
                {
                    _queue[_queue.Count - 1] = payload;
                }
                else
                {
                    _queue.Add(payload);
                }

                // A running pump picks up the new item on its next loop.
                if (_pumping)
                {
                    return;
                }

                _pumping = true;
                // Task.Run lets Report return at once. Setting _pumping inside the lock ensures
                // only one pump starts.
                _pump = Task.Run(PumpAsync);
            }
        }

        /// <summary>منتظر می‌ماند که پیشرفت‌های صف‌بندی‌شده فرستاده شوند یا سقفِ انتظار بگذرد.</summary>
        public Task FlushAsync(TimeSpan max)
        {
            Task pump;
            lock (_sync)
            {
                pump = _pump;
            }
            // Waits for the pump or for max, whichever comes first, without stopping the pump. A
            // pump started after this call is not awaited.
            return pump.IsCompleted ? pump : Task.WhenAny(pump, Task.Delay(max));
        }

        private async Task PumpAsync()
        {
            while (true)
            {
                AgentCommandProgressRequest next;
                lock (_sync)
                {
                    // The empty check and the reset of _pumping share one lock, so a concurrent
                    // Report either gets its item picked up here or starts a new pump. When
                    // disabled, leftover steps are discarded.
                    if (_queue.Count == 0 || !_enabled)
                    {
                        _queue.Clear();
                        _pumping = false;
                        break;
                    }

                    next = _queue[0];
                    _queue.RemoveAt(0);
                }

                // Hitting the timeout raises OperationCanceledException, which is caught below as
                // not delivered.
                using (var cancellation = new CancellationTokenSource(PostTimeout))
                {
                    try
                    {
                        await _send(next, cancellation.Token).ConfigureAwait(false);
                    }
                    catch (ServerApiException missing) when (missing.StatusCode == HttpStatusCode.NotFound)
                    {
                        lock (_sync)
                        {
                            // A 404 means the server has no progress endpoint. The next loop pass
                            // sees _enabled false and clears the queue.
                            _endpointMissingUntilUtc = DateTime.UtcNow.Add(MissingEndpointPause);
                            _enabled = false;
                        }
                    }
                    catch (Exception notDelivered) when (notDelivered is ServerApiException || notDelivered is HttpRequestException || notDelivered is OperationCanceledException)
                    {
                        // Other delivery failures are only logged, and the loop moves on to the
                        // next step.
                        TorriTecLog.Warning("Step {Step} of command {CommandKey} not sent: {Error}", next.step, _commandKey, notDelivered.Message);
                    }
                }
            }
        }
    }
}
