/*
 * Lists, previews and exports photos and videos from a USB-connected iPhone's /DCIM tree through
 * libimobiledevice's AFC service. Each public method runs its work on a thread-pool task inside
 * WithAfc. WithAfc opens the device, a lockdown handshake, the AFC service and an AFC client, in
 * that order, and frees them even when the work fails. ReadDir, Stat and Strings turn the native
 * NULL-terminated string arrays into managed lists and free them. Copy streams one file at a time
 * in fixed-size reads. Nonzero native return codes become InvalidOperationException or IOException
 * with a user-facing message.
 */
using System.Runtime.InteropServices;
using App.Search;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MyApp.Tests")]

namespace App.DeviceFiles;

/// <summary>
/// Reads the camera roll (/DCIM) over AFC through libimobiledevice (P/Invoke). Each call opens
/// its own connection and frees it before returning.
/// </summary>
public sealed class AfcMediaReader : IPhoneMediaReader
{
    private const string LibIm = NativeLibraries.LibImobileDeviceName;
    /// <summary>
    /// Read block of 1,048,576 bytes, which also scales the other limits: 4 * Chunk (4,194,304
    /// bytes) is the largest JPG/PNG that serves as its own preview, and 8 * Chunk (8,388,608
    /// bytes) caps how much of a preview is read.
    /// </summary>
    const int Chunk = 1 << 20;

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_client_new(IntPtr device, IntPtr desc, out IntPtr client);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_client_free(IntPtr c);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_read_directory(IntPtr c, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr list);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_get_file_info(IntPtr c, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, out IntPtr info);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_dictionary_free(IntPtr list);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_file_open(IntPtr c, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode, out ulong handle);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_file_read(IntPtr c, ulong handle, byte[] data, uint length, out uint read);

    [DllImport(LibIm, CallingConvention = CallingConvention.Cdecl)]
    private static extern int afc_file_close(IntPtr c, ulong handle);

    public AfcMediaReader(string? toolDir = null)
    {
        // A null or whitespace toolDir leaves native library loading untouched.
        if (!string.IsNullOrWhiteSpace(toolDir)) NativeLibraries.SetLibraryDirectory(toolDir);
    }

    public Task<List<FileEntry>> ListAsync(string udid, Action<int>? progress, CancellationToken ct)
        => Task.Run(() => WithAfc(udid, afc =>
        {
            var files = new List<FileEntry>();
            // Only two levels are walked: /DCIM subfolders not starting with '.', then the names
            // inside them that pass IsListed. Anything nested deeper is never listed.
            foreach (var dir in ReadDir(afc, "/DCIM").Where(d => !d.StartsWith('.')))
                foreach (var name in ReadDir(afc, "/DCIM/" + dir).Where(IsListed))
                {
                    ct.ThrowIfCancellationRequested();
                    string path = $"/DCIM/{dir}/{name}";
                    var info = Stat(afc, path);
                    // An entry whose info cannot be read is skipped, and so is a subfolder.
                    if (info is null || info.GetValueOrDefault("st_ifmt") == "S_IFDIR") continue;
                    // TryParse's result is ignored, so a missing or non-numeric value leaves size,
                    // or the time below, at 0, which becomes the Unix epoch.
                    long.TryParse(info.GetValueOrDefault("st_size"), out long size);
                    long.TryParse(info.GetValueOrDefault("st_mtime"), out long ns);
                    // st_mtime is read as nanoseconds since 1970, and dividing by 100 gives .NET
                    // ticks. For example, 1,700,000,000,000,000,000 ns becomes
                    // 17,000,000,000,000,000 ticks, which is 1,700,000,000 seconds after the
                    // epoch, then converted to local time.
                    files.Add(new FileEntry(name, path, size, DateTime.UnixEpoch.AddTicks(ns / 100).ToLocalTime(), false));
                    // Reports the running count, once per file added.
                    progress?.Invoke(files.Count);
                }
            return files;
        }), ct);

    public Task ThumbnailsAsync(string udid, IReadOnlyList<FileEntry> files, Action<FileEntry, byte[]> onThumb, CancellationToken ct)
        => Task.Run(() => WithAfc(udid, afc =>
        {
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // The device keeps its own JPEG previews in a folder named after the DCIM path;
                // a small JPG/PNG serves as its own preview, and anything else gets none.
                string dir = ThumbnailDir(f.Location);
                // Among the .jpg names in that folder, the ordinally first is taken. A missing
                // folder makes ReadDir return an empty list, so thumb is null.
                string? thumb = ReadDir(afc, dir).Where(n => n.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.Ordinal).FirstOrDefault();
                string? src = thumb is not null ? dir + "/" + thumb
                    : Path.GetExtension(f.Name).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" && f.Size <= 4 * Chunk ? f.Location : null;
                if (src is null) continue;
                // Any per-file failure other than cancellation is swallowed, so one unreadable
                // preview does not stop the rest. Cancellation still propagates.
                try
                {
                    using var ms = new MemoryStream();
                    // Reading stops once 8 * Chunk bytes have been written, so a larger source
                    // yields only its first 8,388,608 bytes.
                    Copy(afc, src, ms, 8 * Chunk, null, ct);
                    // An empty read produces no callback.
                    if (ms.Length > 0) onThumb(f, ms.ToArray());
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            // WithAfc needs a result, so a dummy 0 is returned.
            return 0;
        }), ct);

    public Task<List<string>> ExportAsync(string udid, IReadOnlyList<FileEntry> files, string folder, Action<int, int, string, long, long>? progress, CancellationToken ct)
        => Task.Run(() => WithAfc(udid, afc =>
        {
            Directory.CreateDirectory(folder);
            var paths = new List<string>();
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = files[i];
                string target = ExportTarget(folder, f);
                // A same-size file already there is taken to be this one and kept as is.
                if (!File.Exists(target))
                {
                    // The copy goes to target + ".part" and is moved into place only after a
                    // complete read. On any failure, including cancellation, the part file is
                    // deleted and the exception rethrown, so no truncated file is left under the
                    // final name.
                    string temp = target + ".part";
                    try
                    {
                        using (var fs = File.Create(temp))
                            Copy(afc, f.Location, fs, long.MaxValue, done => progress?.Invoke(i + 1, files.Count, f.Name, done, f.Size), ct);
                        File.Move(temp, target, true);
                    }
                    catch { File.Delete(temp); throw; }
                    // The device's modification time is applied only to newly copied files.
                    File.SetLastWriteTime(target, f.Modified);
                }
                // Also reached for skipped files, with done equal to size, so the caller sees
                // every file finish.
                progress?.Invoke(i + 1, files.Count, f.Name, f.Size, f.Size);
                // Both skipped and freshly copied targets are returned, in input order.
                paths.Add(target);
            }
            return paths;
        }), ct);

    /// <summary>Camera-roll entries worth listing: not hidden, not edit sidecars (.AAE), with an extension.</summary>
    internal static bool IsListed(string name)
        => !name.StartsWith('.') && Path.GetExtension(name).ToLowerInvariant() is not ("" or ".aae");

    /// <summary>
    /// Example: /DCIM/100APPLE/IMG_0001.HEIC becomes
    /// /PhotoData/Thumbnails/V2/DCIM/100APPLE/IMG_0001.HEIC, which the caller then reads as a
    /// folder.
    /// </summary>
    internal static string ThumbnailDir(string dcimPath) => "/PhotoData/Thumbnails/V2" + dcimPath;

    internal static string ExportTarget(string folder, FileEntry f) => FileUtils.UniqueFilePath(folder, f.Name, f.Size);

    /// <summary>
    /// Opens the file read-only and appends Chunk-sized reads to the stream until a zero-length
    /// read or until max is reached. Cancellation is checked before each read, and the handle is
    /// closed in all cases. Because the limit is tested before a read, output can pass max by less
    /// than one block when max is not a multiple of Chunk.
    /// </summary>
    static void Copy(IntPtr afc, string path, Stream to, long max, Action<long>? progress, CancellationToken ct)
    {
        if (afc_file_open(afc, path, 1 /* AFC_FOPEN_RDONLY */, out ulong h) != 0)
            throw new IOException($"Не удалось открыть на iPhone файл {path}.");
        try
        {
            var buf = new byte[Chunk];
            long done = 0;
            while (done < max)
            {
                ct.ThrowIfCancellationRequested();
                if (afc_file_read(afc, h, buf, Chunk, out uint n) != 0) throw new IOException($"Не удалось прочитать с iPhone файл {path}.");
                if (n == 0) break;
                to.Write(buf, 0, (int)n);
                progress?.Invoke(done += n);
            }
        }
        finally { afc_file_close(afc, h); }
    }

    /// <summary>
    /// A failed read, such as a missing folder, yields an empty list rather than an error. The "."
    /// and ".." entries are dropped.
    /// </summary>
    static List<string> ReadDir(IntPtr afc, string path)
        => afc_read_directory(afc, path, out IntPtr list) == 0 ? Strings(list).Where(n => n is not ("." or "..")).ToList() : new();

    /// <summary>
    /// File info arrives as a flat key, value, key, value array, and the pairs are folded into a
    /// dictionary. A trailing odd key is dropped, and a repeated key keeps its last value. Null
    /// means the native call failed.
    /// </summary>
    static Dictionary<string, string>? Stat(IntPtr afc, string path)
    {
        if (afc_get_file_info(afc, path, out IntPtr list) != 0) return null;
        var kv = Strings(list);
        var map = new Dictionary<string, string>();
        for (int i = 0; i + 1 < kv.Count; i += 2) map[kv[i]] = kv[i + 1];
        return map;
    }

    /// <summary>Copies a NULL-terminated char* array and frees it.</summary>
    static List<string> Strings(IntPtr list)
    {
        var items = new List<string>();
        if (list == IntPtr.Zero) return items;
        // Slot offsets follow the list's own count, so each added string advances one pointer
        // width. The loop ends at the first null slot.
        for (IntPtr p; (p = Marshal.ReadIntPtr(list, items.Count * IntPtr.Size)) != IntPtr.Zero;)
            items.Add(Marshal.PtrToStringUTF8(p) ?? "");
        // The native array is freed only after every string is copied to managed memory. The
        // zero-pointer early return frees nothing.
        afc_dictionary_free(list);
        return items;
    }

    /// <summary>
    /// Handles start at zero, so the finally block frees only those that were created, in reverse
    /// order of creation. Errors while freeing are swallowed and never replace the work's result or
    /// exception.
    /// </summary>
    static T WithAfc<T>(string udid, Func<IntPtr, T> work)
    {
        IntPtr device = IntPtr.Zero, lockdown = IntPtr.Zero, service = IntPtr.Zero, afc = IntPtr.Zero;
        try
        {
            if (InstalledAppsClient.idevice_new(out device, udid) != 0) throw new InvalidOperationException("iPhone не отвечает: подключите его кабелем и разблокируйте.");
            Check(InstalledAppsClient.lockdownd_client_new_with_handshake(device, out lockdown, "MyApp"));
            Check(InstalledAppsClient.lockdownd_start_service(lockdown, "com.apple.afc", out service));
            if (afc_client_new(device, service, out afc) != 0) throw new InvalidOperationException("Не удалось открыть доступ к фото на iPhone. Переподключите телефон и повторите.");
            // Everything work throws passes out unchanged after cleanup, except
            // DllNotFoundException, which is turned into the install-library message even when it
            // comes from inside work.
            return work(afc);
        }
        catch (DllNotFoundException) { throw new InvalidOperationException("Не найдена библиотека для работы с iPhone (libimobiledevice). Установите драйвер Apple или переустановите программу."); }
        finally
        {
            try
            {
                if (afc != IntPtr.Zero) afc_client_free(afc);
                if (service != IntPtr.Zero) InstalledAppsClient.lockdownd_service_descriptor_free(service);
                if (lockdown != IntPtr.Zero) InstalledAppsClient.lockdownd_client_free(lockdown);
                if (device != IntPtr.Zero) InstalledAppsClient.idevice_free(device);
            }
            catch { }
        }
    }

    /// <summary>
    /// Lockdown codes -17..-21 (passcode, pairing denied or pending, no host id), -29 (no pair
    /// record) and -35 (escrow locked after reboot) all mean the phone wants unlocking and trust.
    /// </summary>
    static void Check(int rc)
    {
        if (rc == 0) return;
        // Negating the code makes the ranges positive. For example, rc = -19 gives 19, inside
        // 17..21, so the unlock-and-trust message is shown; rc = -5 gives 5 and falls through to
        // the generic message, which quotes -5.
        if (-rc is (>= 17 and <= 21) or 29 or 35)
            throw new InvalidOperationException("Разблокируйте iPhone и нажмите «Доверять этому компьютеру», затем повторите.");
        throw new InvalidOperationException($"iPhone не отвечает (код {rc}): переподключите кабель и разблокируйте телефон.");
    }
}
