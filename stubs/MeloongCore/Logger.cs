// Replacement for the outside library MeloongCore.
using System.IO;

namespace MeloongCore;

public enum LogBehavior { None, SilentLog, Trace, Warning, Hint, MsgBox }

public static class Logger
{
    private static readonly object Gate = new();
    public static string LogFile => System.IO.Path.Combine(Paths.Base, "PCL", "Log.txt");

    public static void Trace(string message, LogBehavior behavior = LogBehavior.None) => Write("Trace", null, message, behavior);
    public static void Info(string message, LogBehavior behavior = LogBehavior.None) => Write("Info", null, message, behavior);
    public static void Warn(string message, LogBehavior behavior = LogBehavior.None) => Write("Warn", null, message, behavior);
    public static void Warn(Exception? ex, string message, LogBehavior behavior = LogBehavior.None) => Write("Warn", ex, message, behavior);
    public static void Error(Exception? ex, string message, LogBehavior behavior = LogBehavior.MsgBox) => Write("Error", ex, message, behavior);

    private static void Write(string level, Exception? ex, string message, LogBehavior behavior)
    {
        var text = ex is null ? message : message + "：" + ex;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {text}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (behavior == LogBehavior.MsgBox && AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
            Wpf.Dialogs.ShowMessage(text, level);
    }
}
