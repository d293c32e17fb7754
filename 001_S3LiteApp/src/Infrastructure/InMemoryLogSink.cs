using System.Globalization;
using Serilog.Events;

namespace S3Lite.App.Infrastructure;

/// <summary>An in-memory Serilog sink that forwards each rendered log line to a callback.</summary>
internal class InMemoryLogSink : Serilog.Core.ILogEventSink
{
    private readonly Action<string> _onLog;

    public InMemoryLogSink(Action<string> onLog) { _onLog = onLog; }

    public void Emit(LogEvent logEvent)
    {
        var message = logEvent.RenderMessage();

        // Attach exception info.
        if (logEvent.Exception != null)
            message += "\n" + logEvent.Exception.GetType().Name + ": " + logEvent.Exception.Message;

        // Invariant culture keeps the colon separators fixed, so "14:03:09" looks the same under
        // any locale. Only type name and message are kept, not the stack trace.
        var line = $"[{logEvent.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}] [{logEvent.Level}] {message}";
        // The callback runs on whichever thread logged the event.
        _onLog(line);
    }
}
