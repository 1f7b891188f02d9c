namespace DalvaRia;

/// <summary>
/// Appends log lines to a file beside the program (DalvaRia.log). It never writes to
/// stdout: over stdio, stdout carries JSON-RPC only.
/// </summary>
public static class SYSAFEN_FileLogger
{
    public enum LOGTYPE
    {
        INFO = 1,
        ERROR = 2
    }

    public static LOGTYPE MinLogLevel { get; set; } = LOGTYPE.INFO;

    private static readonly object _lock = new();

    private static readonly string _logFile = Path.Combine(AppContext.BaseDirectory, "DalvaRia.log");

    public static void Log(string text, LOGTYPE type)
    {
        if (type < MinLogLevel) return;
        try
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break a tool call.
        }
    }
}
