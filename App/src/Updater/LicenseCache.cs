/*
 * Keeps a device's license on disk and decides whether unlicensed use may go on. A signed token,
 * the entered key and an optional expiry date are stored as text files in one directory, and each
 * token is checked locally against the configured public key. GetStatus is the hub: quota checks,
 * usage recording and the usage log all call it first, and act only for a configured but
 * unlicensed install. Server calls activate, refresh and look up keys. A separate flow reports use
 * by key hash and counts failed reports in a pending file, which is replayed before the next
 * validation.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;

namespace Updater;

public sealed partial class LicenseCache
{
    /// <summary>
    /// Built once for all instances and used only by FetchLicenseDetailsAsync to screen the stored
    /// key before a lookup request.
    /// </summary>
    private static readonly Regex KeyRegex = new(StringTable.KeyPattern(), RegexOptions.Compiled);
    private readonly LicenseOptions? config;
    private readonly ILicenseServer server;
    private readonly string licenseDirectory;
    private readonly string deviceFingerprint;
    private readonly UsageTracker usageTracker;
    private readonly UsageQuota usageQuota;
    /// <summary>
    /// Set only by InitializeAsync; when it stays blank, ResolvedDeviceId falls back to the
    /// configured device id.
    /// </summary>
    private string? resolvedDeviceId;
    /// <summary>
    /// Null until SetLicenseKey gets a non-blank key; ValidateLicenseAsync fails and
    /// IncrementCounterAsync does nothing while it is null.
    /// </summary>
    private string? keyHash;

    /// <summary>
    /// The clock defaults to DateTime.Now and goes only to the usage tracker, whose time is what
    /// ValidateKey checks tokens against.
    /// </summary>
    public LicenseCache(LicenseOptions? config, ILicenseServer server, string licenseDirectory, UsagePolicy policy, string deviceFingerprint, Func<DateTime>? now = null)
    {
        this.config = config;
        this.server = server;
        this.licenseDirectory = licenseDirectory;
        this.deviceFingerprint = deviceFingerprint;
        usageTracker = new UsageTracker(licenseDirectory, policy, deviceFingerprint, now ?? (() => DateTime.Now));
        usageQuota = new UsageQuota(licenseDirectory, policy, deviceFingerprint);
    }

    public LicenseOptions? Options => config;

    public string? ResolvedDeviceId => !string.IsNullOrWhiteSpace(resolvedDeviceId) ? resolvedDeviceId : config?.DeviceId;

    /// <summary>
    /// Runs only when the server also implements DeviceIdProvider. A blank id keeps the previous
    /// value, and any failure except cancellation is swallowed, so cancellation still reaches the
    /// caller.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (server is not DeviceIdProvider provider) return;
        try
        {
            string id = await provider.GetDeviceIdAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(id)) resolvedDeviceId = id;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    public string GetProductName() => deviceFingerprint;

    public UsageQuota GetUsageQuota() => usageQuota;

    private string LicensePath() => Path.Combine(licenseDirectory, StringTable.LicenseFileName());
    private string KeyPath() => Path.Combine(licenseDirectory, StringTable.KeyFileName());
    private string ExpiryPath() => Path.Combine(licenseDirectory, StringTable.ExpiryFileName());

    /// <summary>
    /// Yields the trimmed content, or null when the file is missing or cannot be read, so callers
    /// treat both cases as "nothing stored".
    /// </summary>
    private static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the directory first and writes UTF-8 without a byte-order mark; errors are
    /// swallowed, so a failed write leaves the previous file in place without telling the caller.
    /// </summary>
    private void WriteText(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(licenseDirectory);
            File.WriteAllText(path, value, new UTF8Encoding(false));
        }
        catch { }
    }

    private static void DeleteFile(string path) { try { File.Delete(path); } catch { } }

    /// <summary>
    /// Without configuration there is no public key, so every token fails with the no-configuration
    /// message and empty fields.
    /// </summary>
    public ActivationResult ValidateKey(string key)
    {
        if (config != null) return LicenseValidator.Validate(key, config.PublicKey, deviceFingerprint, usageTracker.GetTime());
        return ActivationResult.Failure(StringTable.NoConfigurationMessage(), StringTable.EmptyText(), null, StringTable.EmptyText());
    }

    /// <summary>
    /// Known status keys become display text; any other value comes back unchanged.
    /// </summary>
    public static string MapStatusMessage(string status)
    {
        if (status == StringTable.StatusKey1()) return StringTable.StatusText1();
        if (status == StringTable.StatusKey2()) return StringTable.StatusText2();
        if (status == StringTable.StatusKey3()) return StringTable.StatusText3();
        if (status == StringTable.StatusKey4()) return StringTable.StatusText4();
        return status;
    }

    /// <summary>
    /// Computes the state anew on every call from the quota counter and the license files, with no
    /// caching.
    /// </summary>
    public LicenseStatus GetStatus()
    {
        if (config == null)
        {
            return new LicenseStatus(false, true, StringTable.EmptyText(), null, 999, 0, deviceFingerprint, StringTable.UnconfiguredStatusMessage());
        }

        int limit = config.GetFreeLimit();
        // Clamped at zero, so overuse never shows as a negative count: with limit 10 and 12 used,
        // remaining is 0.
        int remaining = Math.Max(0, limit - usageQuota.GetUsed());
        string token = ReadText(LicensePath()) ?? StringTable.EmptyText();

        if (token != StringTable.EmptyText())
        {
            ActivationResult result = ValidateKey(token);
            if (result.IsValid())
            {
                DateTime expiry = result.GetExpiry()!.Value;
                // A stored expiry replaces the token's own only when it parses and is not earlier.
                // Example: token 2030-01-01 and stored 2030-06-01 gives 2030-06-01; stored
                // 2029-12-01 keeps the token's date.
                if (DateTime.TryParseExact(ReadText(ExpiryPath()), StringTable.DateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime storedExpiry) && storedExpiry >= expiry)
                    expiry = storedExpiry;
                string licensedReason = $"{StringTable.LicensedPrefix()}{MapStatusMessage(result.GetPlan())}{StringTable.ExpiresInfix()}{expiry.ToString(StringTable.DisplayDateFormat())}{StringTable.SentenceEnd()}";
                return new LicenseStatus(true, true, result.GetPlan(), expiry, remaining, limit, deviceFingerprint, licensedReason);
            }
            // An invalid token still counts as configured and unlicensed, and its validation
            // message becomes the status reason.
            return new LicenseStatus(true, false, result.GetPlan(), result.GetExpiry(), remaining, limit, deviceFingerprint, result.GetMessage());
        }

        string quotaReason = $"{StringTable.FreePrefix()}{remaining}{StringTable.FreeInfix()}{limit}{StringTable.SentenceEnd()}";
        return new LicenseStatus(true, false, StringTable.EmptyText(), null, remaining, limit, deviceFingerprint, quotaReason);
    }

    /// <summary>
    /// Passes when unconfigured, when licensed, or when enough free uses remain. Example: limit 10
    /// and 8 used leaves 2, so count 3 fails with the remaining-count message, while 10 used leaves
    /// 0 and gives the exhausted message.
    /// </summary>
    public CheckResult CheckQuota(int count = 1)
    {
        LicenseStatus status = GetStatus();
        if (!status.IsConfigured() || status.HasLicense() || status.GetRemaining() >= count)
            return new CheckResult(true, StringTable.EmptyText());
        string device = string.IsNullOrWhiteSpace(ResolvedDeviceId) ? StringTable.EmptyText() : StringTable.DeviceIdPrefix() + ResolvedDeviceId + StringTable.SentenceEnd();
        string reason = status.GetRemaining() > 0
            ? $"{StringTable.QuotaRemainingPrefix()}{status.GetRemaining()}{StringTable.QuotaRequestedInfix()}{count}{StringTable.SentenceEnd()}"
            : StringTable.QuotaExhaustedMessage();
        return new CheckResult(false, $"{reason}{StringTable.QuotaDeviceInfix()}{device}{StringTable.ProductInfix()}{status.GetProductName()}{StringTable.SentenceEnd()}");
    }

    /// <summary>
    /// Counts usage only for a configured install without a valid license; licensed or unconfigured
    /// use is never recorded.
    /// </summary>
    public void RecordUsage(int count)
    {
        LicenseStatus status = GetStatus();
        if (status.IsConfigured() && !status.HasLicense()) usageQuota.Add(count);
    }

    public bool IsLicensed()
    {
        LicenseStatus status = GetStatus();
        return status.IsConfigured() && !status.HasLicense();
    }

    public void SetLicenseKey(string key)
    {
        // Trims and lower-cases the key before hashing, so keys that differ only in case or outer
        // spaces give the same hash.
        keyHash = string.IsNullOrWhiteSpace(key) ? null : Hashing.Hash(StringTable.KeyHashPrefix() + key.Trim().ToLowerInvariant()).ToLowerInvariant();
    }

    private string PendingPath() => Path.Combine(licenseDirectory, StringTable.PendingFileName());

    /// <summary>
    /// The key hash field is sent as empty text when no key has been set.
    /// </summary>
    private Dictionary<string, string> BuildPayload(string action) => new()
    {
        [StringTable.ActionKey()] = action,
        [StringTable.ProductKey()] = deviceFingerprint,
        [StringTable.KeyHashKey()] = keyHash ?? StringTable.EmptyText()
    };

    /// <summary>
    /// Passes without a server call when IsLicensed is false, when there is no server or when no
    /// server URL is configured.
    /// </summary>
    public async Task<CheckResult> ValidateLicenseAsync(CancellationToken ct = default)
    {
        if (!IsLicensed() || server == null || string.IsNullOrWhiteSpace(config?.ServerUrl))
            return new CheckResult(true, StringTable.EmptyText());
        if (keyHash == null)
            return new CheckResult(false, StringTable.StringResource709());

        // Pending reports are replayed first, so counts from earlier failed calls reach the server
        // before this check.
        await RetryPendingChecksAsync(ct);
        ServerResponse response = await server.SendAsync(BuildPayload(StringTable.StringResource710()), ct);
        if (response.IsSkipped()) return new CheckResult(true, StringTable.EmptyText());
        if (response.IsUnreachable()) return new CheckResult(false, StringTable.StringResource711());
        if (!response.IsSuccess())
        {
            // This one error text counts as a pass, the same as a skipped request.
            if (response.Error == StringTable.StringResource712()) return new CheckResult(true, StringTable.EmptyText());
            return new CheckResult(false, $"{StringTable.StringResource713()}{response.GetStatusCode()}{StringTable.StringResource714()}");
        }
        if (response.GetBool(StringTable.StringResource715())) return new CheckResult(true, StringTable.EmptyText());

        string device = string.IsNullOrWhiteSpace(ResolvedDeviceId) ? StringTable.EmptyText() : StringTable.DeviceIdPrefix() + ResolvedDeviceId + StringTable.SentenceEnd();
        return new CheckResult(false, StringTable.StringResource716() + device + StringTable.ProductInfix() + deviceFingerprint + StringTable.SentenceEnd());
    }

    /// <summary>
    /// Reports one use. When the call fails for a reason other than a skip or the tolerated error,
    /// the pending counter file grows by one; an unreadable counter restarts at 0, giving 1.
    /// </summary>
    public async Task IncrementCounterAsync(CancellationToken ct = default)
    {
        if (server == null || string.IsNullOrWhiteSpace(config?.ServerUrl) || keyHash == null) return;
        ServerResponse response = await server.SendAsync(BuildPayload(StringTable.StringResource717()), ct);
        if (response.IsSuccess() || response.IsSkipped() || response.Error == StringTable.StringResource712()) return;
        try
        {
            Directory.CreateDirectory(licenseDirectory);
            int pending = int.TryParse(ReadText(PendingPath()), out int value) ? value : 0;
            File.WriteAllText(PendingPath(), (pending + 1).ToString());
        }
        catch { }
    }

    /// <summary>
    /// Sends as many reports as the counter holds and stops at the first failure without changing
    /// the file. Reports already sent in that run are therefore sent again next time, and the file
    /// is deleted only after all succeed.
    /// </summary>
    private async Task RetryPendingChecksAsync(CancellationToken ct)
    {
        if (!int.TryParse(ReadText(PendingPath()), out int pending) || pending <= 0 || server == null) return;
        for (int i = 0; i < pending; i++)
        {
            ServerResponse response = await server.SendAsync(BuildPayload(StringTable.StringResource717()), ct);
            if (!response.IsSuccess()) return;
        }
        DeleteFile(PendingPath());
    }

    private string UsageLogPath() => Path.Combine(licenseDirectory, StringTable.UsageLogFileName());

    /// <summary>
    /// Lower-cases the text and binds it to the device fingerprint, so the same line differing only
    /// in case maps to one log entry.
    /// </summary>
    private string HashUsage(string text) => Hashing.Hash(StringTable.UsageHashPrefix() + text.ToLowerInvariant() + StringTable.Separator() + deviceFingerprint);

    /// <summary>
    /// Records a line in the usage log only for a configured, unlicensed install; write errors are
    /// ignored.
    /// </summary>
    public void AppendLogEntry(string text)
    {
        LicenseStatus status = GetStatus();
        if (!status.IsConfigured() || status.HasLicense()) return;
        try
        {
            Directory.CreateDirectory(licenseDirectory);
            File.AppendAllText(UsageLogPath(), HashUsage(text) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Fails as soon as any given line has no hash in the usage log, and passes for an empty
    /// sequence. An unreadable log counts as empty, so then every line is new.
    /// </summary>
    public CheckResult CheckNewLines(IEnumerable<string> lines)
    {
        LicenseStatus status = GetStatus();
        if (!status.IsConfigured() || status.HasLicense())
            return new CheckResult(true, StringTable.EmptyText());

        HashSet<string> existingHashes;
        try
        {
            existingHashes = File.Exists(UsageLogPath())
                ? File.ReadAllLines(UsageLogPath()).Select(line => line.Trim()).ToHashSet()
                : new HashSet<string>();
        }
        catch
        {
            existingHashes = new HashSet<string>();
        }

        // Log lines are trimmed when loaded, so trailing spaces or line-end characters do not stop
        // a match.
        if (lines.Where(line => !existingHashes.Contains(HashUsage(line))).ToList().Count == 0)
            return new CheckResult(true, StringTable.EmptyText());

        string device = string.IsNullOrWhiteSpace(ResolvedDeviceId) ? StringTable.EmptyText() : StringTable.DeviceIdPrefix() + ResolvedDeviceId + StringTable.SentenceEnd();
        return new CheckResult(false, StringTable.NewEntriesMessage() + device + StringTable.ProductInfix() + status.GetProductName() + StringTable.SentenceEnd());
    }

    /// <summary>
    /// The lookup action sends only the action and key; every other action also sends the device
    /// fingerprint.
    /// </summary>
    private Dictionary<string, string> BuildKeyPayload(string action, string key)
    {
        if (action == StringTable.LookupAction())
            return new Dictionary<string, string> { [StringTable.ActionKey()] = action, [StringTable.KeyField()] = key };
        return new Dictionary<string, string> { [StringTable.ActionKey()] = action, [StringTable.KeyField()] = key, [StringTable.ProductKey()] = deviceFingerprint };
    }

    /// <summary>
    /// Copies the license, key and expiry files from another directory, but only where the source
    /// exists and the target does not, so existing files are never overwritten. Returns 0 to 3, and
    /// per-file errors are skipped.
    /// </summary>
    public int CopyLegacyFiles(string sourceDirectory)
    {
        int copied = 0;
        foreach (string fileName in new[] { StringTable.LicenseFileName(), StringTable.KeyFileName(), StringTable.ExpiryFileName() })
        {
            try
            {
                string source = Path.Combine(sourceDirectory, fileName);
                string target = Path.Combine(licenseDirectory, fileName);
                if (!File.Exists(source) || File.Exists(target)) continue;
                Directory.CreateDirectory(licenseDirectory);
                File.Copy(source, target);
                copied++;
            }
            catch { }
        }
        return copied;
    }

    public async Task<ActivationResult> ImportKeyAsync(string key, CancellationToken ct = default)
    {
        // All whitespace is removed, including inner spaces and line breaks from pasted text.
        string cleaned = new string(key.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        // Text with this prefix, matched in any case, is treated as a key for server activation
        // instead of a token.
        if (cleaned.StartsWith(StringTable.StringResource724(), StringComparison.OrdinalIgnoreCase))
            return await ActivateKeyAsync(cleaned, ct);

        ActivationResult result = ValidateKey(cleaned);
        if (result.IsValid())
        {
            // A valid token imported directly has no key, so the key file is deleted; refresh and
            // detail lookup then do nothing until a key is activated.
            WriteText(LicensePath(), cleaned);
            DeleteFile(KeyPath());
        }
        return result;
    }

    public async Task<ActivationResult> ActivateKeyAsync(string key, CancellationToken ct = default)
    {
        // Upper-cased and stripped of whitespace; this normalized form is what is sent and what is
        // saved as the stored key.
        string normalized = new string(key.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
        ServerResponse response = await server.SendAsync(BuildKeyPayload(StringTable.StringEntry704(), normalized), ct);
        if (response.IsSkipped())
            return ActivationResult.Failure(StringTable.StringEntry705(), StringTable.EmptyText(), null, StringTable.EmptyText());
        if (response.IsUnreachable())
            return ActivationResult.Failure(StringTable.StringEntry706(), StringTable.EmptyText(), null, StringTable.EmptyText());
        if (!response.IsSuccess())
        {
            string error = response.Error ?? $"{StringTable.StringEntry707()}{response.GetStatusCode()}";
            // A missing server error falls back to a text built from the status code before it is
            // localized.
            return ActivationResult.Failure(App.Vault.ErrorMessages.Localize(error), StringTable.EmptyText(), null, StringTable.EmptyText());
        }

        string token = response.GetString(StringTable.StringEntry708()) ?? StringTable.EmptyText();
        // The server's token is still checked locally, so nothing is written unless it validates
        // for this device and time.
        ActivationResult result = ValidateKey(token);
        if (result.IsValid())
        {
            WriteText(LicensePath(), token);
            WriteText(KeyPath(), normalized);
            StoreExpiry(response.GetString(StringTable.ExpiryField()));
        }
        return result;
    }

    /// <summary>
    /// Writes only a value that parses exactly in the stored date format; null or malformed values
    /// leave any earlier expiry file untouched.
    /// </summary>
    private void StoreExpiry(string? value)
    {
        if (DateTime.TryParseExact(value, StringTable.DateFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            WriteText(ExpiryPath(), value!);
    }

    /// <summary>
    /// Does nothing without a stored key. A valid new token replaces the stored one, while an
    /// invalid token, a skip or an unreachable server leaves the files as they are.
    /// </summary>
    public async Task RefreshLicenseAsync(CancellationToken ct = default)
    {
        string? key = ReadText(KeyPath());
        if (string.IsNullOrEmpty(key)) return;
        ServerResponse response = await server.SendAsync(BuildKeyPayload(StringTable.StringResource725(), key), ct);
        if (response.IsSkipped() || response.IsUnreachable()) return;
        if (response.IsSuccess())
        {
            string token = response.GetString(StringTable.StringEntry708()) ?? StringTable.EmptyText();
            if (ValidateKey(token).IsValid())
            {
                WriteText(LicensePath(), token);
                StoreExpiry(response.GetString(StringTable.ExpiryField()));
            }
            return;
        }
        // HTTP 403 removes the license, key and expiry files; other failing status codes keep
        // them.
        if (response.GetStatusCode() == 403)
        {
            DeleteFile(LicensePath());
            DeleteFile(KeyPath());
            DeleteFile(ExpiryPath());
        }
    }

    /// <summary>
    /// Returns null when there is no stored key, when it fails the key pattern or when the lookup
    /// does not succeed. Missing text fields become empty strings.
    /// </summary>
    public async Task<LicenseDetails?> FetchLicenseDetailsAsync(CancellationToken ct = default)
    {
        string? key = ReadText(KeyPath());
        if (string.IsNullOrEmpty(key) || !KeyRegex.IsMatch(key)) return null;
        ServerResponse response = await server.SendAsync(BuildKeyPayload(StringTable.LookupAction(), key), ct);
        if (!response.IsSuccess()) return null;
        return new LicenseDetails(
            response.GetString(StringTable.StringResource718()) ?? StringTable.EmptyText(),
            response.GetOptional(StringTable.StringResource719()),
            response.GetOptional(StringTable.StringResource720()),
            response.GetOptional(StringTable.StringResource721()),
            response.GetOptional(StringTable.StringResource722()),
            response.GetOptional(StringTable.StringResource723()),
            response.GetString(StringTable.ExpiryField()) ?? StringTable.EmptyText());
    }

    public string? StoredKey => ReadText(KeyPath());

    /// <summary>
    /// Removes all three license files, each delete ignoring its own errors; the usage log, pending
    /// counter and quota are kept.
    /// </summary>
    public void ClearCache()
    {
        DeleteFile(LicensePath());
        DeleteFile(KeyPath());
        DeleteFile(ExpiryPath());
    }

    public bool HasStoredKey() => !string.IsNullOrEmpty(ReadText(KeyPath()));
}
