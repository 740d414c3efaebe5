/*
 * Builds the folder and file locations the updater works with from three roots fixed at
 * construction: the program's base directory, a per-user app data folder and a documents folder.
 * Create derives those roots from the current platform and user profile. Every other member
 * combines a root with names read from StringTable, so each call recomputes the path and nothing
 * is created on disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;

namespace Updater
{
    public sealed class AppPaths
    {
        private readonly string _baseDirectory;
        private readonly string _appDataDirectory;
        private readonly string _documentsDirectory;

        public string BaseDirectory() => _baseDirectory;
        public string AppDataDirectory() => _appDataDirectory;
        /// <summary>The folder the .ipa files are downloaded to and installed from.</summary>
        public string AppsDir => _documentsDirectory;

        public AppPaths(string baseDirectory, string appDataDirectory, string documentsDirectory)
        {
            _baseDirectory = baseDirectory;
            _appDataDirectory = appDataDirectory;
            _documentsDirectory = documentsDirectory;
        }

        /// <summary>
        /// Picks the roots per platform. On macOS, app data goes under the user profile plus two
        /// StringTable folder names; elsewhere it goes under the ApplicationData special folder. On
        /// both, the documents root is MyDocuments, then the app folder name, then a subfolder.
        /// </summary>
        public static AppPaths? Create()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var appDataDirectory = Platform.IsMacOS() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.MacLibraryFolder(), StringTable.MacAppSupportFolder(), StringTable.AppFolderName()) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.AppFolderName());
            var documentsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.AppFolderName(), StringTable.DocumentsSubfolder());
            return new AppPaths(baseDirectory, appDataDirectory, documentsDirectory);
        }

        public string GetSettingsPath() => Path.Combine(this.AppDataDirectory(), StringTable.SettingsFileName());
        /// <summary>
        /// The runtime binary, library, tools and config paths all sit under this folder inside the
        /// base directory.
        /// </summary>
        public string GetRuntimePath() => Path.Combine(this.BaseDirectory(), StringTable.RuntimeFolderName());
        public string GetRuntimeBinaryPath() => Path.Combine(this.GetRuntimePath(), StringTable.RuntimeBinaryName());
        public string GetRuntimeLibPath() => Path.Combine(this.GetRuntimePath(), StringTable.RuntimeLibFolderName());
        public string GetToolsPath() => Path.Combine(this.GetRuntimePath(), StringTable.ToolsFolderName());
        /// <summary>
        /// Unlike GetToolsPath, this tools folder is in per-user app data rather than beside the
        /// program.
        /// </summary>
        public string GetAppDataToolsPath() => Path.Combine(this.AppDataDirectory(), StringTable.ToolsFolderName());
        public string GetRuntimeConfigPath() => Path.Combine(this.GetRuntimePath(), StringTable.RuntimeConfigFileName());
        /// <summary>
        /// On macOS the subfolder here, and the entry name in GetExecutableEntryPath, are a prefix
        /// plus Platform.ArchitectureSuffix(), giving one per architecture; other platforms use
        /// fixed names.
        /// </summary>
        public string GetExecutableDirectory() => Path.Combine(this.BaseDirectory(), StringTable.ExecutableFolderName(), Platform.IsMacOS() ? StringTable.MacExecutablePrefix() + Platform.ArchitectureSuffix() : StringTable.ExecutableSubfolder());
        public string GetExecutableEntryPath() => Path.Combine(this.GetExecutableDirectory(), Platform.IsMacOS() ? StringTable.MacEntryPrefix() + Platform.ArchitectureSuffix() : StringTable.ExecutableEntryName());
        /// <summary>The popular apps list shipped with the program.</summary>
        public string AppsListPath => Path.Combine(BaseDirectory(), "Files", "AppsList.txt");
        /// <summary>The user's own search synonyms, read before the shared ones.</summary>
        public string AliasesLocalCsv => Path.Combine(AppDataDirectory(), "aliases.csv");
        /// <summary>
        /// The shared synonyms ship in the program's Files folder; the local copy in app data has
        /// the same file name.
        /// </summary>
        public string AliasesCsv => Path.Combine(BaseDirectory(), "Files", "aliases.csv");
        /// <summary>The tool log that was current when an update was declined.</summary>
        public string ToolLogUploaded => GetLogPath();
        public string GetLogPath() => Path.Combine(this.AppDataDirectory(), StringTable.LogFileName());
        public string GetUserHomePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.UserHomeFolderName());
    }
}
