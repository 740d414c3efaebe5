/*
 * Stores a single string in license.dat as Base64 text of bytes protected with Windows DPAPI for
 * the current user; Save encrypts and writes, Load reads and decrypts, Delete removes the file,
 * and all three swallow exceptions.
 */
namespace App.Search;

/// <summary>
/// Keeps one string in a file under a base directory, encrypted for the current
/// Windows user. Load falls back to a fresh random id when nothing readable is stored.
/// </summary>
public sealed class SecureFileStore
{
    private string BaseDirectory { get; }

    public SecureFileStore(string baseDirectory)
    {
        BaseDirectory = baseDirectory;
    }

    private string GetFilePath() => Path.Combine(BaseDirectory, "license.dat");

    public string Load()
    {
        // Off Windows, Load returns an empty string rather than a random id.
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }

        var filePath = GetFilePath();
        if (File.Exists(filePath))
        {
            try
            {
                // A Base64 or decryption failure, such as a file protected by another user, drops
                // to the random-id fallback.
                var protectedBytes = Convert.FromBase64String(File.ReadAllText(filePath).Trim());
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch { }
        }
        // The new id is not saved, so every Load gives a different value until Save stores one.
        return Guid.NewGuid().ToString("N");
    }

    public void Save(string license)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(BaseDirectory);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(license),
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Any existing file is overwritten.
            File.WriteAllText(GetFilePath(), Convert.ToBase64String(protectedBytes));
        }
        catch { }
    }

    public void Delete()
    {
        try
        {
            // Unlike Load and Save, Delete runs on every platform.
            File.Delete(GetFilePath());
        }
        catch { }
    }
}
