/*
 * Writes log messages to a log.txt file in the application's base directory, one file open per
 * call.
 */
using System;
using System.IO;

namespace BMS_PC.Common;

public static class Utility
{
    // native execute location
    private static readonly string LogPath =
        Path.Combine(AppContext.BaseDirectory, "log.txt");

    /// <summary>
    /// With clear true, the file is truncated and only the bare message is written. Otherwise the
    /// message is appended between dashed separator lines under a local-time header with
    /// millisecond precision.
    /// </summary>
    public static void Log(string logMsg, bool clear = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);

        var dateStr = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");

        using var sw = new StreamWriter(LogPath, append: !clear);

        if (!clear)
            sw.WriteLine("----------------------------------------------------");
        
        if (!clear)
            sw.WriteLine($"==== {dateStr} ====");
        
        sw.WriteLine(logMsg);

        if (!clear)
            sw.WriteLine("----------------------------------------------------");
    }
}
