/*
 * Reads a signed update package from JSON, checks its RSA signature over a fixed text form, checks
 * its download host, and picks the platform name for the running machine. FromJson builds the
 * record and returns null when any required field is missing or has the wrong type.
 * VerifySignature and IsHostAllowed then check a built record on their own; FromJson calls neither
 * of them. Every signature covers CanonicalPayload, so changing that field order or formatting
 * changes the text all existing signatures must match.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Text;

namespace Updater;

/// <summary>
/// Signed description of a tool update. The signature covers <see cref="CanonicalPayload"/>.
/// </summary>
public sealed record PackageInfo(
    string Id,
    string Platform,
    int VersionCode,
    string Version,
    string DownloadUrl,
    string Sha256,
    long SizeBytes,
    string Signature,
    bool Broken,
    string Notes)
{
    /// <summary>Signed text: the covered fields joined by '|', with the hash lower-cased.</summary>
    public string CanonicalPayload =>
        string.Join('|', Id, Platform, VersionCode, Version, Sha256.ToLowerInvariant(), SizeBytes, DownloadUrl);

    /// <summary>True when the download URL is absolute HTTPS on the given host (case ignored).</summary>
    public bool IsHostAllowed(string host) => Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase);

    /// <summary>Platform name of the running operating system and architecture.</summary>
    public static string CurrentPlatform
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return StringTable.w();
            }
            // Any operating system that is neither Windows nor macOS takes this branch, so macOS
            // is the only one split by architecture.
            if (!OperatingSystem.IsMacOS())
            {
                return StringTable.V();
            }
            // Only Arm64 gets its own macOS name; every other macOS architecture falls through to
            // the last return.
            if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return StringTable.W();
            }
            return StringTable.v();
        }
    }

    /// <summary>Checks the SHA-256 / PKCS#1 RSA signature against a public key in XML form.</summary>
    public bool VerifySignature(string publicKeyXml)
    {
        // Malformed key XML, a signature that is not Base64, or any other crypto failure throws
        // and is reported as false instead of reaching the caller.
        try
        {
            using RSA rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(CanonicalPayload),
                Convert.FromBase64String(Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads a package from a JSON object; null when a required field is missing or mistyped.</summary>
    public static PackageInfo FromJson(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string id = ReadString(StringTable.Q());
        // Platform and notes are optional; when absent or not a string they fall back to
        // StringTable.J() instead of making the package invalid.
        string platform = ReadString(StringTable.q()) ?? StringTable.J();
        string version = ReadString(StringTable.R());
        string downloadUrl = ReadString(StringTable.r());
        string sha256 = ReadString(StringTable.S());
        string signature = ReadString(StringTable.s());
        long? versionCode = ReadInt64(StringTable.T());
        long? sizeBytes = ReadInt64(StringTable.t());

        // Only these seven fields decide validity; the broken flag and notes never cause a null
        // result.
        if (id == null || version == null || downloadUrl == null || sha256 == null || signature == null
            || !versionCode.HasValue || !sizeBytes.HasValue)
        {
            return null;
        }

        // Only a JSON literal true marks the package broken; a string "true", a number or a
        // missing property all give false.
        bool broken = json.TryGetProperty(StringTable.U(), out JsonElement brokenElement) && brokenElement.ValueKind == JsonValueKind.True;

        // Sha256 is stored as given; CanonicalPayload lower-cases it only when building the signed
        // text.
        return new PackageInfo(
            id,
            platform,
            (int)versionCode.Value,
            version,
            downloadUrl,
            sha256,
            sizeBytes.Value,
            signature,
            broken,
            ReadString(StringTable.u()) ?? StringTable.J());

        string ReadString(string name)
        {
            if (!json.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return value.GetString();
        }

        long? ReadInt64(string name)
        {
            // A number with a fraction or outside long range, such as 1.5, fails TryGetInt64 and
            // is treated as missing.
            if (!json.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt64(out long number))
            {
                return null;
            }
            return number;
        }
    }
}
