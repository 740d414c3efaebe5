using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Updater;

/// <summary>
/// Checks an offline licence token: base64(payload JSON) + "." + base64(RSA-SHA256 PKCS#1
/// signature of the payload bytes). The payload holds "plan", "expiry" (ISO 8601) and "device".
/// </summary>
public static class LicenseValidator
{
    /// <summary>Valid only if the signature verifies, the device matches and expiry is not before now. Never throws.</summary>
    public static ActivationResult Validate(string token, string publicKeyXml, string deviceFingerprint, DateTime now)
    {
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length != 2) return Fail("Неверный формат ключа.");
            byte[] payload = Convert.FromBase64String(parts[0]);
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                if (!rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return Fail("Подпись ключа не сходится.");
            }
            using JsonDocument document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            string plan = root.GetProperty("plan").GetString() ?? "";
            DateTime expiry = root.GetProperty("expiry").GetDateTime();
            if (root.GetProperty("device").GetString() != deviceFingerprint)
                return ActivationResult.Failure("Ключ выдан для другого устройства.", plan, expiry, "");
            if (expiry < now)
                return ActivationResult.Failure("Срок действия лицензии истёк.", plan, expiry, "");
            return ActivationResult.Success(plan, expiry);
        }
        catch
        {
            return Fail("Неверный формат ключа.");
        }
    }

    private static ActivationResult Fail(string message) => ActivationResult.Failure(message, "", null, "");
}
