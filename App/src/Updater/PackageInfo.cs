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
            if (!OperatingSystem.IsMacOS())
            {
                return StringTable.V();
            }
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

        string licenseId = ReadString(StringTable.Q());
        string holder = ReadString(StringTable.q()) ?? StringTable.J();
        string product = ReadString(StringTable.R());
        string edition = ReadString(StringTable.r());
        string platform = ReadString(StringTable.S());
        string signature = ReadString(StringTable.s());
        long? seats = ReadInt64(StringTable.T());
        long? expiresAt = ReadInt64(StringTable.t());

        if (licenseId == null || product == null || edition == null || platform == null || signature == null
            || !seats.HasValue || !expiresAt.HasValue)
        {
            return null;
        }

        bool isTrial = json.TryGetProperty(StringTable.U(), out JsonElement trial) && trial.ValueKind == JsonValueKind.True;

        return new PackageInfo(
            licenseId,
            holder,
            (int)seats.Value,
            product,
            edition,
            platform,
            expiresAt.Value,
            signature,
            isTrial,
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
            if (!json.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt64(out long number))
            {
                return null;
            }
            return number;
        }
    }
}
