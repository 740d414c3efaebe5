/*
 * Steers how this assembly's imports of libimobiledevice and libplist are found, and turns tool
 * output into a short message. The resolver reads libraryDirectory each time it runs, so
 * SetLibraryDirectory must run before the first call into those libraries for the folder to count.
 * Humanize tests its patterns in a fixed order and falls back to the last output lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using App.Text;
using Updater;

namespace App.Search;
internal static class NativeLibraries {
    public const string LibImobileDeviceName = "libimobiledevice-1.0";
    public const string PlistLibraryName = "libplist-2.0";

    private static string? libraryDirectory;

    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);

    /// <summary>
    /// Runs before the first use of a static member; reading the two constants does not trigger it,
    /// since const values are compiled into the caller.
    /// </summary>
    static NativeLibraries() {
        NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, Resolve);
    }

    public static void SetLibraryDirectory(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) { return; }
        libraryDirectory = directory;
        if (OperatingSystem.IsWindows()) {
            // On Windows this also adds the folder to the search path for DLLs that those
            // libraries load in turn; its result and any exception are ignored.
            try { SetDllDirectory(directory); } catch { }
        }
    }

    private static global::System.IntPtr Resolve(string libraryName, global::System.Reflection.Assembly assembly, global::System.Runtime.InteropServices.DllImportSearchPath? searchPath) {
        // Returning zero leaves every other library to the runtime's default probing.
        if (libraryName != LibImobileDeviceName && libraryName != PlistLibraryName) { return global::System.IntPtr.Zero; }
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows()) {
            if (libraryDirectory != null) { candidates.Add(Path.Combine(libraryDirectory, libraryName + StringTable.StringEntry540())); }
            candidates.Add(libraryName + StringTable.StringEntry540());
        }
        else if (OperatingSystem.IsMacOS()) {
            foreach (var prefix in new[] { StringTable.StringEntry541(), StringTable.StringEntry542() }) {
                // [3..] drops the leading lib of both constant names, so each prefix is tried with
                // the short form first and then the full name.
                candidates.Add(prefix + StringTable.StringEntry543() + libraryName[3..] + StringTable.StringEntry544());
                candidates.Add(prefix + StringTable.LibraryFolderSeparator() + libraryName + StringTable.StringEntry544());
            }
        }
        // The first candidate that loads wins; on platforms other than Windows and macOS the list
        // is empty and default probing takes over.
        foreach (var candidate in candidates) {
            if (NativeLibrary.TryLoad(candidate, out var handle)) { return handle; }
        }
        return global::System.IntPtr.Zero;
    }
}
public static partial class IpaToolParser {
    private static bool Matches(string text, string pattern) {
        return Regex.IsMatch(text, StringTable.ProductPatternPrefix() + pattern);
    }

    public static string Humanize(string output) {
        string text = IpaToolParser.CleanOutput(output);
        // The first match wins, so when output fits several patterns, the earlier check decides
        // the message.
        if (Matches(text, StringTable.StringEntry545())) { return StringTable.StringEntry546(); }
        if (Matches(text, StringTable.StringEntry547())) { return StringTable.StringEntry548(); }
        if (Matches(text, StringTable.StringEntry549())) { return StringTable.StringEntry550(); }
        if (Matches(text, StringTable.StringEntry551())) { return StringTable.StringEntry552(); }
        if (Matches(text, StringTable.StringEntry553())) { return StringTable.StringEntry554(); }
        if (Matches(text, StringTable.StringEntry555())) { return StringTable.StringEntry556(); }

        // The fallback keeps the last two non-empty trimmed lines, so output of a, a blank line, b
        // and c gives b and c joined by the separator entry.
        var lines = text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).TakeLast(2).ToList();
        if (lines.Count <= 0) { return StringTable.StringEntry557(); }
        return StringTable.StringEntry558() + string.Join(StringTable.StringEntry559(), lines);
    }
}
public sealed record ArtifactInfo(string Name, string Version, string Path, string Hash);

public sealed record SyncSelection(List<string> Includes, List<string> Excludes, bool Recursive);
