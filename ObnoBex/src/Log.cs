/*
 * Appends timestamped lines to the launcher log under a lock, creating the data folder when needed
 * and swallowing IOException so logging does not throw IOException to callers.
 */
using System.IO;
using ObnoBex.Core;

namespace ObnoBex
{
    /// <summary>Small append-only log in the launcher's data folder.</summary>
    public static class Log
    {
        private static readonly object Gate = new();

        public static void Write(string message)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(LauncherPaths.LauncherData);
                    var info = new FileInfo(LauncherPaths.LogFile);
                    // Rotation runs before the append, so the line that pushes the file past 2 MiB
                    // stays in it; the next write moves it to ".1", replacing any older backup.
                    if (info.Exists && info.Length > 2 * 1024 * 1024)
                        File.Move(info.FullName, info.FullName + ".1", overwrite: true);
                    File.AppendAllText(LauncherPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
                catch (IOException) { }
            }
        }
    }
}
