using System;
using System.IO;

namespace Strongbox;

/// <summary>
/// The log: what happened and how many, one timestamped line each, in <see cref="Paths.LogFile"/>. Never a
/// password, key, file name or content, so callers pass counts and kinds, and exceptions go through
/// <see cref="Kind"/> rather than their messages, which can carry paths.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Appends a line. Best effort: a log that cannot be written never stops what is being logged.</summary>
    public static void Write(string text)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
            catch { }
        }
    }

    /// <summary>An exception's type and HResult, as "IOException 0x80070020": what went wrong, without its message.</summary>
    public static string Kind(Exception e) => $"{e.GetType().Name} 0x{e.HResult:X8}";
}
