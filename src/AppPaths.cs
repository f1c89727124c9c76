/*
 * Builds every storage path under a "dorlenex" folder in the user's application data directory.
 * Folder paths create their directory on each read, so callers can write into them at once.
 */
using System;
using System.IO;

namespace dorlenex;

static class AppPaths
{
    // Корневая папка: %AppData%\dorlenex
    public static string Root { get; } =
        EnsureDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dorlenex"));

    /// <summary>
    /// Only the path is built here; the file itself is not created.
    /// </summary>
    public static string ConfigIni => Path.Combine(Root, "config.ini");
    public static string Database => Path.Combine(Root, "dorlenex.db");
    public static string WebView2Folder => EnsureDir(Path.Combine(Root, "WebView2"));
    public static string Logs => EnsureDir(Path.Combine(Root, "logs"));

    private static string EnsureDir(string path)
    {
        // CreateDirectory does nothing if the folder already exists, so repeated reads are
        // harmless.
        Directory.CreateDirectory(path);
        return path;
    }
}
