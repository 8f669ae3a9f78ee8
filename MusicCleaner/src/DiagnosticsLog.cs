using System.IO;
using System.Text.Json;

namespace MusicCleaner;

/// <summary>
/// Structured diagnostics: one JSON object per line in a daily file under the log folder. It is
/// called from the unhandled-exception handlers, including the finalizer thread, so writes are
/// serialized and nothing here ever throws.
/// </summary>
internal static class DiagnosticsLog
{
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static string LogDirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MusicCleaner",
        "Logs");

    /// <summary>
    /// A short id that ties together the records of one user operation.
    /// </summary>
    public static string CreateOperationId() => Guid.NewGuid().ToString("N")[..12];

    public static void Info(string eventName, object? data = null, string? operationId = null)
        => Write("info", eventName, data, operationId, null);

    public static void Warning(string eventName, object? data = null, string? operationId = null)
        => Write("warning", eventName, data, operationId, null);

    public static void Error(string eventName, Exception exception, object? data = null, string? operationId = null)
        => Write("error", eventName, data, operationId, exception);

    /// <summary>
    /// Keeps records small when an operation covers thousands of files: the count and the first
    /// few paths.
    /// </summary>
    public static object SummarizePaths(IEnumerable<string> paths, int maxItems = 10)
    {
        var list = paths.ToList();
        return new
        {
            count = list.Count,
            items = list.Take(Math.Max(0, maxItems)).ToArray()
        };
    }

    private static void Write(string level, string eventName, object? data, string? operationId, Exception? exception)
    {
        try
        {
            var record = new Dictionary<string, object?>
            {
                ["time"] = DateTimeOffset.Now.ToString("O"),
                ["level"] = level,
                ["event"] = eventName
            };

            if (!string.IsNullOrWhiteSpace(operationId))
            {
                record["operation_id"] = operationId;
            }

            if (data is not null)
            {
                record["data"] = data;
            }

            if (exception is not null)
            {
                record["exception"] = new
                {
                    type = exception.GetType().FullName,
                    message = exception.Message,
                    detail = exception.ToString()
                };
            }

            string line = SerializeRecord(record);
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogDirectoryPath);
                File.AppendAllText(
                    Path.Combine(LogDirectoryPath, $"diagnostics-{DateTime.Now:yyyyMMdd}.log"),
                    line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Data that cannot be serialized (a cycle, an unsupported type) is written as its text instead,
    /// so the event itself is never lost.
    /// </summary>
    private static string SerializeRecord(Dictionary<string, object?> record)
    {
        try
        {
            return JsonSerializer.Serialize(record, JsonOptions);
        }
        catch
        {
            if (record.TryGetValue("data", out var data))
            {
                record["data"] = data?.ToString();
            }

            return JsonSerializer.Serialize(record, JsonOptions);
        }
    }
}
