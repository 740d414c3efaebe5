using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;

namespace MyApp.Core.Catalog;

/// <summary>
/// Последняя разобранная история покупок по аккаунту. Файл на аккаунт: другой аккаунт на той
/// же машине не должен показать чужую историю покупок.
/// </summary>
public static class HistoryStore
{
	private const int CurrentCoverageVersion = 2;

	private sealed record Stored([property: JsonPropertyName("FromYear")] int FromYear, [property: JsonPropertyName("Apps")] List<CatalogApp> Apps, [property: JsonPropertyName("CoverageVersion")] int CoverageVersion = 0);

	public static string PathFor(string dataDir, string account)
	{
		// Trimming and lowercasing first let case and whitespace variants of one account share a
		// file. The 16 hex digits are the first 8 bytes of the hash.
		string accountHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.Trim().ToLowerInvariant()))).Substring(0, 16);
		return Path.Combine(dataDir, StringTable.StringEntry618() + accountHash + StringTable.StringEntry619());
	}

	public static void Save(string path, int fromYear, List<CatalogApp> apps)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string tempPath = path + StringTable.cw();
			File.WriteAllText(tempPath, JsonSerializer.Serialize(new Stored(fromYear, apps, CurrentCoverageVersion)), new UTF8Encoding(false));
			// The data is written to a sibling file first and then moved over the target, so
			// readers see either the old file or the complete new one.
			File.Move(tempPath, path, overwrite: true);
		}
		catch
		{
		}
	}

	/// <returns>null, если файла нет или он не читается. Для записи другой версии покрытия год начала — следующий год.</returns>
	public static (int FromYear, List<CatalogApp> Apps)? Load(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return null;
			}
			Stored stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path, Encoding.UTF8));
			// A file saved without CoverageVersion reads it as 0 and counts as another version.
			// Read in 2025, such a file reports FromYear 2026.
			return (stored?.Apps == null) ? null : (stored.CoverageVersion == CurrentCoverageVersion ? stored.FromYear : DateTime.Now.Year + 1, stored.Apps);
		}
		catch
		{
			return null;
		}
	}
}
