using System.Security.Cryptography;
using System.Text;

namespace Updater;

public static class Hashing
{
    /// <summary>Upper-case hex SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
