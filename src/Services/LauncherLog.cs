/*
 * Appends timestamped lines, in local time, to launcher.log under the user's local application
 * data, creating the folder on every write.
 */
using System;
using System.IO;

namespace TelvaVel.Launcher.Services;

public static class LauncherLog
{
    private static readonly object Gate = new();

    public static string LogPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelvaVel", "launcher.log");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
            // The lock keeps concurrent writers in this process from interleaving their appends.
            lock (Gate)
                File.AppendAllText(LogPath, line);
        }
        catch
        {
            // never fail the launcher for logging
        }
    }
}
