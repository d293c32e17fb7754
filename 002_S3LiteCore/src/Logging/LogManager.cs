/*
 * Sets up a process-wide Serilog logger that writes daily-rolling files into one directory, plus
 * any extra sinks added later, and gives read access to those files. Initialize and AddSink both
 * change shared static settings under one lock, rebuild the global logger from all of them, then
 * dispose the previous logger. GetLogFiles and ExportLogs list and zip whatever the file sink has
 * written. A rebuild always uses the directory stored at that moment, so it is empty until
 * Initialize has run.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace S3Lite.Core.Logging;

public static class LogManager
{
    /// <summary>
    /// Stays empty until Initialize runs, and GetLogFiles returns an empty array while it is empty.
    /// </summary>
    private static string _logDirectory = string.Empty;
    private static LogEventLevel _minimumLevel = LogEventLevel.Information;
    private static int _retainedFileCountLimit = 30;
    private static readonly object _lock = new();
    // 额外 AddSink 的事件槽; 每次 AddSink 都重建 logger.WriteTo 列表。
    private static readonly List<ILogEventSink> _extraSinks = new();

    public static void Initialize(string logDirectory, LogEventLevel minimumLevel = LogEventLevel.Information, int retainedFileCountLimit = 30)
    {
        lock (_lock)
        {
            _logDirectory = logDirectory;
            _minimumLevel = minimumLevel;
            _retainedFileCountLimit = retainedFileCountLimit;

            Directory.CreateDirectory(logDirectory);

            // 先重建新 logger, 再释放旧 logger
            var old = Log.Logger as IDisposable;
            RebuildLogger();
            // If the previous logger does not implement IDisposable, the cast gives null and
            // nothing is disposed.
            old?.Dispose();
            Log.Information("S3Lite 日志系统初始化完成 | 日志目录: {LogDir} | 级别: {Level}", logDirectory, minimumLevel);
        }
    }

    /// <summary>
    /// 追加一个日志 sink（如 UI 日志查看器）。重建 logger 以包含该 sink。
    /// </summary>
    public static void AddSink(ILogEventSink sink)
    {
        lock (_lock)
        {
            // Sinks are never removed, so adding the same sink twice sends every event to it
            // twice.
            _extraSinks.Add(sink);
            var old = Log.Logger as IDisposable;
            RebuildLogger();
            old?.Dispose();
        }
    }

    public static void Shutdown()
    {
        Log.Information("S3Lite 日志系统关闭");
        // Shutdown takes no lock. The extra sinks stay in the list, so a later Initialize or
        // AddSink builds them into the new logger again.
        Log.CloseAndFlush();
    }

    public static string[] GetLogFiles()
    {
        if (string.IsNullOrEmpty(_logDirectory) || !Directory.Exists(_logDirectory))
            return Array.Empty<string>();

        // Rolled file names carry the date as yyyyMMdd after the "s3lite-" prefix, so a descending
        // name sort lists newer days first.
        return Directory.GetFiles(_logDirectory, "s3lite-*.log")
            .OrderByDescending(f => f)
            .ToArray();
    }

    public static string ExportLogs(string outputPath)
    {
        var logFiles = GetLogFiles();
        // Throws instead of creating an empty archive.
        if (logFiles.Length == 0) throw new InvalidOperationException("没有可导出的日志文件");

        using var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create);
        foreach (var file in logFiles)
        {
            // Entries are flat and named by file name only.
            var entry = zip.CreateEntry(Path.GetFileName(file));
            using var entryStream = entry.Open();
            // 当天的日志文件仍被 logger 以写方式打开，读取时须允许他人写入，否则导出失败
            using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fileStream.CopyTo(entryStream);
        }

        Log.Information("日志已导出到: {OutputPath}", outputPath);
        return outputPath;
    }

    private static void RebuildLogger()
    {
        // Sources under Minio and System.Net are held to Warning and above. The file sink accepts
        // everything that passes the minimum level. Each file is capped at 50 × 1024 × 1024 =
        // 52,428,800 bytes; at the cap a new file starts on the same day. Files beyond the
        // retained count are deleted, which also limits how many files an export can include.
        var config = new LoggerConfiguration()
            .MinimumLevel.Is(_minimumLevel)
            .MinimumLevel.Override("Minio", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App", "S3Lite")
            .Enrich.WithProperty("Version", GetVersion())
            .WriteTo.File(
                Path.Combine(_logDirectory, "s3lite-.log"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 50 * 1024 * 1024,
                shared: true,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: _retainedFileCountLimit,
                encoding: Encoding.UTF8);

        // 追加额外 sink（如 UI 日志查看器）
        foreach (var sink in _extraSinks)
            config = config.WriteTo.Sink(sink);

        Log.Logger = config.CreateLogger();
    }

    private static string GetVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        // Falls back to "0.1.0" when the assembly has no version.
        return assembly.GetName().Version?.ToString() ?? "0.1.0";
    }
}
