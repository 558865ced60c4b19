/*
 * Timestamps each message, prefixes its severity, appends it to the open session file under a
 * lock, then raises Line for listeners. OpenFile replaces any earlier file; after CloseFile,
 * messages still reach Line but no file.
 */
namespace ReviewBench;

/// <summary>One place everything writes to, so the screen and the results folder see the same story.</summary>
public static class Log
{
    private static readonly System.Threading.Lock Gate = new();
    private static StreamWriter? _file;
    public static event Action<string>? Line;

    public static void OpenFile(string path)
    {
        // Opens in append mode with AutoFlush, so each line reaches disk as it is written.
        using (Gate.EnterScope()) { _file?.Dispose(); Directory.CreateDirectory(Path.GetDirectoryName(path)!); _file = new StreamWriter(path, true) { AutoFlush = true }; }
    }

    public static void CloseFile()
    {
        using (Gate.EnterScope()) { _file?.Dispose(); _file = null; }
    }

    public static void Info(string message) => Write("", message);
    public static void Warn(string message) => Write("WARNING: ", message);
    public static void Error(string message) => Write("ERROR: ", message);

    private static void Write(string prefix, string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {prefix}{message}";
        using (Gate.EnterScope()) { _file?.WriteLine(line); }
        // Raised outside the lock, so handlers run without holding Gate.
        Line?.Invoke(line);
    }
}
