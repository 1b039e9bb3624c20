using Microsoft.Extensions.Logging;

namespace Lookback.Api;

/// <summary>
/// Writes server log entries to a daily file in the given directory, so a problem a customer
/// hits can actually be diagnosed afterwards.
/// </summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dir;
    private readonly object _lock = new();

    /// <summary>
    /// Both creating the directory and pruning old files are best effort. A read-only or missing
    /// log location leaves the provider working, and later writes fail quietly in Write.
    /// </summary>
    public FileLoggerProvider(string directory)
    {
        _dir = directory;
        try
        {
            // Files whose last write is more than 14 days old are deleted once, when the provider
            // is built. A process that runs for weeks keeps every file it creates until the next
            // start.
            Directory.CreateDirectory(_dir);
            // Keep two weeks of log files.
            foreach (var old in Directory.GetFiles(_dir, "lookback-*.log"))
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(old);
        }
        catch (Exception)
        {
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    /// <summary>
    /// One lock per provider serialises appends from every logger it created, so lines from
    /// concurrent jobs never interleave within a file. The file name uses local time, so the file
    /// rolls over at local midnight.
    /// </summary>
    internal void Write(string line)
    {
        try
        {
            lock (_lock)
                File.AppendAllText(Path.Combine(_dir, $"lookback-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
        }
        catch (Exception)
        {
            // A failed log write must never fail the operation that triggered it.
        }
    }
}

internal sealed class FileLogger : ILogger
{
    private readonly FileLoggerProvider _provider;
    private readonly string _category;

    public FileLogger(FileLoggerProvider provider, string category)
    {
        _provider = provider;
        _category = category;
    }

    /// <summary>
    /// Scopes are not supported. Callers get null back and must not rely on disposing what
    /// BeginScope returns.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;

    // Lookback code can go as low as Information; every other category stays at Warning.
    public bool IsEnabled(LogLevel logLevel) =>
        logLevel >= (_category.StartsWith("Lookback", StringComparison.Ordinal) ? LogLevel.Information : LogLevel.Warning);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        // The formatter runs only after the level check, so disabled entries cost no formatting.
        // The exception, stack trace included, goes on the lines after the message.
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {_category}: {formatter(state, exception)}";
        if (exception is not null) text += Environment.NewLine + exception;
        _provider.Write(text);
    }
}
