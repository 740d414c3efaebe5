/*
 * Lists the apps on a connected device and adds metadata from an external helper tool.
 * ListAppsAsync runs FetchApps on the thread pool. FetchApps opens a chain of native handles,
 * converts the icon-state plist to XML and hands it to AppListParser. It then merges the map built
 * by ParseMetadata, which runs the tool and decodes each app's metadata through
 * DecodeMetadataNode, FindDict and FindString. Icons are fetched while the native client is still
 * open, and every handle is released in reverse order. The only instance state is _dir, read by
 * the constructor and ParseMetadata.
 */
using System.Runtime.InteropServices;
using App.Search;
using App.Text;

namespace App.DeviceFiles;

/// <summary>
/// Lists the apps installed on a device through libimobiledevice and libplist (P/Invoke),
/// enriched with metadata reported by an external helper tool.
/// </summary>
public sealed class InstalledAppsClient : IReleaseCatalog
{
    /// <summary>
    /// These must be constants because DllImport attributes take compile-time library names.
    /// </summary>
    private const string LibIm = NativeLibraries.LibImobileDeviceName;
    private const string LibPl = NativeLibraries.PlistLibraryName;

    /// <summary>
    /// Every libimobiledevice import returns a status code, and FetchApps treats only 0 as success.
    /// </summary>
    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int idevice_new(out IntPtr p, string udid);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int idevice_free(IntPtr d);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int lockdownd_client_new_with_handshake(IntPtr device, out IntPtr client, string label);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int lockdownd_client_free(IntPtr c);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int lockdownd_start_service(IntPtr c, string svc, out IntPtr desc);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int lockdownd_service_descriptor_free(IntPtr d);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sbservices_client_new(IntPtr device, IntPtr desc, out IntPtr client);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sbservices_client_free(IntPtr c);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sbservices_get_icon_state(IntPtr c, out IntPtr state, string fmt);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sbservices_get_icon_pngdata(IntPtr c, string bundleId, out IntPtr dataOut, out ulong lenOut);

    /// <summary>
    /// The plist imports return nothing, so a zero out-handle is the only failure signal the code
    /// checks.
    /// </summary>
    [DllImport(LibPl, CallingConvention = CallingConvention.Cdecl)]
    private static extern void plist_from_bin(byte[] buf, uint len, out IntPtr plist);

    [DllImport(LibPl, CallingConvention = CallingConvention.Cdecl)]
    private static extern void plist_to_xml(IntPtr plist, out IntPtr outxml, out uint len);

    [DllImport(LibPl, CallingConvention = CallingConvention.Cdecl)]
    private static extern void plist_free(IntPtr plist);

    [DllImport(LibPl, CallingConvention = CallingConvention.Cdecl)]
    private static extern void plist_to_xml_free(IntPtr xml);

    /// <summary>
    /// Optional folder that ParseMetadata checks for the helper executable before falling back to
    /// PATH.
    /// </summary>
    readonly string? _dir;

    /// <summary>
    /// The same directory is passed to NativeLibraries before this instance makes any native call.
    /// </summary>
    public InstalledAppsClient(string? dir = null) { _dir = dir; NativeLibraries.SetLibraryDirectory(dir); }

    /// <summary>
    /// The token is passed only to Task.Run, so it can stop the work from starting but does not
    /// interrupt FetchApps once it runs.
    /// </summary>
    public Task<List<AppEntry>> ListAppsAsync(string udid, bool includeIcons = false, CancellationToken ct = default)
        => Task.Run(() => FetchApps(udid, includeIcons), ct);

    /// <summary>
    /// Returns a copy of the PNG bytes only when the call returns 0 with a non-null buffer and a
    /// length from 1 to 4,000,000. For example, a length of 5,000,000 yields null. Any exception
    /// also yields null, so one bad icon never fails the whole list.
    /// </summary>
    static byte[]? FetchIcon(IntPtr client, string bundleId)
    {
        try
        {
            if (sbservices_get_icon_pngdata(client, bundleId, out IntPtr dataOut, out ulong lenOut) is 0 && dataOut != IntPtr.Zero && lenOut > 0 && lenOut <= 4_000_000)
            {
                byte[] png = new byte[(int)lenOut];
                Marshal.Copy(dataOut, png, 0, png.Length);
                return png;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Each native step needs the handle from the step before it, and a non-zero status stops the
    /// chain with an InvalidOperationException. Handles are zeroed up front so the finally block
    /// can tell which ones were acquired.
    /// </summary>
    List<AppEntry> FetchApps(string udid, bool includeIcons)
    {
        IntPtr device = IntPtr.Zero, lockdown = IntPtr.Zero, service = IntPtr.Zero, sbs = IntPtr.Zero, stateNode = IntPtr.Zero;

        try
        {
            if (idevice_new(out device, udid) != 0) throw new InvalidOperationException(StringTable.StringResource845());
            if (lockdownd_client_new_with_handshake(device, out lockdown, StringTable.StringResource846()) != 0) throw new InvalidOperationException(StringTable.StringResource847());
            if (lockdownd_start_service(lockdown, StringTable.StringResource848(), out service) != 0) throw new InvalidOperationException(StringTable.StringResource849());
            if (sbservices_client_new(device, service, out sbs) != 0) throw new InvalidOperationException(StringTable.StringResource850());

            if (sbservices_get_icon_state(sbs, out stateNode, StringTable.StringResource851()) != 0 || stateNode == IntPtr.Zero)
                throw new InvalidOperationException(StringTable.StringResource852());

            plist_to_xml(stateNode, out IntPtr xmlPtr, out uint xmlLen);
            // xmlLen bounds the read, so the XML text need not be null-terminated; the buffer from
            // plist_to_xml is released once copied.
            string iconState = Marshal.PtrToStringUTF8(xmlPtr, (int)xmlLen) ?? StringTable.DefaultText();
            plist_to_xml_free(xmlPtr);
            // The parsed list is then changed in place by replacing entries with `with` copies.
            var apps = AppListParser.Parse(iconState);

            var metadata = ParseMetadata(udid);
            // Metadata is matched case-insensitively by bundle id; apps the helper tool did not
            // report keep their parsed fields.
            for (int i = 0; i < apps.Count; i++)
                if (metadata.TryGetValue(apps[i].BundleId, out var meta))
                    apps[i] = apps[i] with { Name = meta.DisplayName, AppleId = meta.AppleId, AppStoreId = meta.AppStoreId };
                // An app in the icon state that the installer no longer lists is offloaded.
                else if (metadata.Count > 0) apps[i] = apps[i] with { IsOffloaded = true };

            // Offloaded apps always get an icon, even when includeIcons is false. This pass must
            // run before finally frees sbs, because FetchIcon uses it.
            for (int i = 0; i < apps.Count; i++)
                if (includeIcons || apps[i].IsOffloaded)
                    apps[i] = apps[i] with { Icon = FetchIcon(sbs, apps[i].BundleId) };
            return apps;
        }
        catch (DllNotFoundException) { throw new InvalidOperationException(StringTable.StringResource853()); }
        finally
        {
            // Release runs in reverse order of acquisition, and each free is guarded on its
            // handle. A chain that failed part way therefore frees only what it opened.
            try
            {
                if (stateNode != IntPtr.Zero) plist_free(stateNode);
                if (sbs != IntPtr.Zero) sbservices_client_free(sbs);
                if (service != IntPtr.Zero) lockdownd_service_descriptor_free(service);
                if (lockdown != IntPtr.Zero) lockdownd_client_free(lockdown);
                if (device != IntPtr.Zero) idevice_free(device);
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from bundle id to metadata. Any failure, whether a missing
    /// tool, a timeout or XML that does not parse, returns whatever the map holds so far, often
    /// empty. FetchApps then marks no app as offloaded.
    /// </summary>
    Dictionary<string, AppInfo> ParseMetadata(string udid)
    {
        var map = new Dictionary<string, AppInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string exe = OperatingSystem.IsWindows() ? StringTable.StringResource854() : StringTable.StringResource836();
            string fullExe = string.IsNullOrWhiteSpace(_dir) ? exe : Path.Combine(_dir, exe);
            // When the tool is not in _dir, the bare name is left for process start to resolve.
            if (!File.Exists(fullExe)) fullExe = exe; // rely on PATH

            var psi = new System.Diagnostics.ProcessStartInfo(fullExe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add(StringTable.StringResource855());
            psi.ArgumentList.Add(udid);

            psi.ArgumentList.Add(StringTable.StringResource856());
            psi.ArgumentList.Add(StringTable.StringResource857());

            // The same three keys requested here are matched below when entries are read.
            foreach (var key in new[] { StringTable.StringResource858(), StringTable.StringResource859(), StringTable.StringResource860() })
            {
                psi.ArgumentList.Add(StringTable.StringResource861());
                psi.ArgumentList.Add(key);
            }

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return map;
            // Both pipes are read in the background while the wait runs, so a full pipe cannot
            // stall the child and a tool that never closes its output still meets the timeout.
            var outputRead = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();

            // The wait lasts 30,000 ms. On a timeout the child is killed and an empty map is
            // returned.
            if (!proc.WaitForExit(30_000)) { try { proc.Kill(); } catch { } return map; }
            string output = outputRead.GetAwaiter().GetResult();

            var doc = System.Xml.Linq.XDocument.Parse(output, System.Xml.Linq.LoadOptions.None);
            // Within each entry, elements alternate as a key followed by its value. `current`
            // remembers the last key so the next element is taken as its value, then `current` is
            // reset. A value without a preceding key is ignored.
            foreach (var entry in doc.Descendants(StringTable.StringEntry571()))
            {
                string? current = null, bundleId = null;
                string? displayName = null;
                System.Xml.Linq.XElement? metadataNode = null;

                foreach (var e in entry.Elements())
                {
                    if (e.Name == StringTable.KeyElementName()) { current = e.Value; continue; }
                    if (current is string key)
                    {
                        if (key == StringTable.StringResource858()) bundleId = e.Value;
                        else if (key == StringTable.StringResource859()) displayName = e.Value;
                        else if (key == StringTable.StringResource860()) metadataNode = e; // raw element for decoding
                        current = null;
                    }
                }

                // Entries without a bundle id, including nested entries, are skipped. A later
                // entry with the same id in any casing overwrites an earlier one.
                if (!string.IsNullOrWhiteSpace(bundleId))
                {
                    string appleId = StringTable.DefaultText(), appStoreId = StringTable.DefaultText();
                    if (metadataNode is not null)
                    {
                        // A malformed metadata value leaves both decoded fields at the default
                        // text instead of dropping the entry.
                        try
                        {
                            (appleId, appStoreId) = DecodeMetadataNode(metadataNode);
                        }
                        catch { }
                    }
                    map[bundleId] = new AppInfo(displayName ?? StringTable.DefaultText(), appleId, appStoreId);
                }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Accepts three forms of metadata. An element that already has the entry name is wrapped in a
    /// new root. Otherwise the text is Base64-decoded: bytes starting with '&lt;' are parsed as XML
    /// text, and any other bytes go through plist_from_bin and plist_to_xml. All three forms then
    /// share the same root-then-first-entry lookup. Invalid Base64 throws, and the caller catches
    /// it.
    /// </summary>
    static (string AppleId, string AppStoreId) DecodeMetadataNode(System.Xml.Linq.XElement node)
    {
        System.Xml.Linq.XDocument doc;

        if (node.Name == StringTable.StringEntry571())
            doc = new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(StringTable.StringResource862(), new System.Xml.Linq.XElement(node)));
        else
        {
            // Whitespace is removed first so line-wrapped Base64 still decodes.
            string raw = new string(node.Value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            byte[] data = Convert.FromBase64String(raw);

            if (data.Length > 0 && data[0] == (byte)'<')
                doc = System.Xml.Linq.XDocument.Parse(System.Text.Encoding.UTF8.GetString(data));
            else
            {
                IntPtr plistNode = IntPtr.Zero;
                try
                {
                    plist_from_bin(data, (uint)data.Length, out plistNode);
                    if (plistNode == IntPtr.Zero) return (StringTable.DefaultText(), StringTable.DefaultText());

                    plist_to_xml(plistNode, out IntPtr xmlPtr, out uint xmlLen);
                    string xml = Marshal.PtrToStringUTF8(xmlPtr, (int)xmlLen) ?? StringTable.DefaultText();
                    plist_to_xml_free(xmlPtr);
                    doc = System.Xml.Linq.XDocument.Parse(xml);
                }
                finally
                {
                    if (plistNode != IntPtr.Zero) plist_free(plistNode);
                }
            }
        }

        var dict = doc.Root?.Elements(StringTable.StringEntry571()).FirstOrDefault();
        if (dict is null) return (StringTable.DefaultText(), StringTable.DefaultText());

        // The apple id lies two entries deep, so a missing outer or inner entry gives the default
        // text. The store id is read from the top-level entry.
        var outerDict = FindDict(dict, StringTable.StringResource863());
        var accountDict = outerDict is null ? null : FindDict(outerDict, StringTable.StringResource864());
        string appleId = accountDict is null ? StringTable.DefaultText() : FindString(accountDict, StringTable.StringResource865());
        string appStoreId = FindString(dict, StringTable.StringResource741());
        return (appleId, appStoreId);
    }

    /// <summary>
    /// Scans adjacent pairs and returns the first key match whose next sibling has the entry name.
    /// The i + 1 bound means a key in the last position never matches.
    /// </summary>
    static System.Xml.Linq.XElement? FindDict(System.Xml.Linq.XElement parent, string key)
    {
        var elems = parent.Elements().ToList();

        for (int i = 0; i + 1 < elems.Count; i++)
            if (elems[i].Name == StringTable.KeyElementName() && elems[i].Value == key && elems[i + 1].Name == StringTable.StringEntry571())
                return elems[i + 1];

        return null;
    }

    /// <summary>
    /// Returns the value of whatever element follows the first matching key, whatever its type. The
    /// default text is returned when nothing matches.
    /// </summary>
    static string FindString(System.Xml.Linq.XElement parent, string key)
    {
        var elems = parent.Elements().ToList();

        for (int i = 0; i + 1 < elems.Count; i++)
            if (elems[i].Name == StringTable.KeyElementName() && elems[i].Value == key)
                return elems[i + 1].Value;

        return StringTable.DefaultText();
    }

    private readonly record struct AppInfo(string DisplayName, string AppleId, string AppStoreId);
}
