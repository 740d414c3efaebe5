/*
 * Describes a connected device, the contract for listing devices and installing an app package on
 * one, and a helper that compares dotted version texts. VersionComparer parses each text on its
 * own and compares only when both parse, so an unparseable side makes the comparison false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Updater;

namespace App.Search;
/// <summary>
/// Udid holds the device identifier; InstallAppAsync passes it to the tool, so it must stay the raw
/// id.
/// </summary>
public sealed record DeviceEntry(string Udid, string Name, string ProductType, string Model, string OsVersion) {
    public string ShortLabel {
        get {
            // Ids of up to 15 characters are shown whole; longer ones keep their first 15
            // characters and get a suffix appended.
            return this.Udid.Length <= 15 ? this.Udid : this.Udid[..15] + StringTable.StringEntry530();
        }
    }
}

public interface IDeviceClient {
    System.Threading.Tasks.Task<List<DeviceEntry>> GetDevicesAsync(System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<CommandResult> InstallAppAsync(DeviceEntry device, string ipaPath, System.Action<string> onLine = null, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// This default applies only to implementers that declare no IsSupported; DeviceClient's public
    /// property takes its place.
    /// </summary>
    bool IsSupported => true;
}
public static class VersionComparer {
    public static global::System.Version? ParseVersion(string text) {
        if (text is null || !Regex.IsMatch(text, StringTable.StringEntry537())) { return null; }
        var parts = text.Split('.').ToList();
        // Pads to at least three parts, so a text like 1.2 gains one padding part before
        // Version.TryParse, while longer texts are left as they are.
        while (parts.Count < 3) { parts.Add(StringTable.VersionPadding()); }
        if (!global::System.Version.TryParse(string.Join('.', parts), out var version)) { return null; }
        return version;
    }

    public static bool IsVersionLower(string current, string other) {
        var currentVersion = ParseVersion(current);
        if (currentVersion is not (null)) {
            var otherVersion = ParseVersion(other);
            if (otherVersion is not (null)) { return currentVersion < otherVersion; }
        }
        return false;
    }
}
