using System;
using System.IO;
using Serilog;
using Serilog.Context;
using Serilog.Core.Enrichers;

namespace TorriTec.Observability
{
    /// <summary>
    /// The agent's log: one file a day in the directory given at start, each line with its time, level and
    /// correlation id. The file stays readable while it is written.
    /// </summary>
    public static class TorriTecLog
    {
        public const string OutputTemplate =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {CorrelationId}{Operation} {Message:lj}{NewLine}{Exception}";

        public static void Configure(string directory)
        {
            Directory.CreateDirectory(directory);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.File(Path.Combine(directory, "agent-.log"), outputTemplate: OutputTemplate,
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30, shared: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(1))
                .CreateLogger();
        }

        public static void Close()
        {
            Log.CloseAndFlush();
        }

        public static void Information(string messageTemplate, params object[] values)
        {
            Log.Information(messageTemplate, values);
        }

        public static void Warning(string messageTemplate, params object[] values)
        {
            Log.Warning(messageTemplate, values);
        }

        public static void Error(Exception exception, string messageTemplate, params object[] values)
        {
            Log.Error(exception, messageTemplate, values);
        }
    }

    /// <summary>Tags every log line written inside it with the command's correlation id and operation.</summary>
    public static class CorrelationContext
    {
        public static IDisposable Begin(string correlationId, string parent, string operation)
        {
            var id = string.IsNullOrWhiteSpace(correlationId) ? Guid.NewGuid().ToString("N") : correlationId;
            return LogContext.Push(
                new PropertyEnricher("CorrelationId", string.IsNullOrWhiteSpace(parent) ? id : parent + "/" + id),
                new PropertyEnricher("Operation", string.IsNullOrWhiteSpace(operation) ? null : " " + operation));
        }
    }
}
