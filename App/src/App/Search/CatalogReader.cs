/*
 * Catalog text is read line by line. Each line is tried against a primary pattern and then a
 * fallback pattern, and matching lines become CatalogApp entries while all other lines are
 * skipped. LoadFile wraps this for a path, returning an empty list when the file is missing or
 * fails to read. DistinctById removes repeated ids, and FromRecord converts a single package
 * record.
 */
using System.Text.RegularExpressions;
using App.Text;
using MyApp.Core.Catalog;

namespace App.Search;

public static class CatalogReader
{
	private static readonly Regex PrimaryLinePattern = new Regex(StringTable.StringEntry616(), RegexOptions.Compiled);

	private static readonly Regex FallbackLinePattern = new Regex(StringTable.StringEntry617(), RegexOptions.Compiled);

	public static List<CatalogApp> ParseLines(string text)
	{
		List<CatalogApp> apps = new List<CatalogApp>();
		// Splitting on '\n' and then trimming '\r' handles both LF and CRLF line endings.
		foreach (string line in text.Split('\n'))
		{
			string trimmed = line.TrimEnd('\r');
			Match match = PrimaryLinePattern.Match(trimmed);
			if (!match.Success)
			{
				match = FallbackLinePattern.Match(trimmed);
			}
			if (match.Success)
			{
				// Group 1, trimmed, becomes the name and group 2 the id. Groups.Count includes
				// group 0, so a third field is read only when the matching pattern defines at
				// least three capture groups.
				apps.Add(new CatalogApp(match.Groups[1].Value.Trim(), match.Groups[2].Value, match.Groups.Count > 3 ? match.Groups[3].Value : StringTable.J(), StringTable.J(), StringTable.J()));
			}
		}
		return apps;
	}

	public static List<CatalogApp> LoadFile(string path)
	{
		try
		{
			// Any exception while reading or parsing gives the same empty list as a missing file.
			return File.Exists(path) ? ParseLines(File.ReadAllText(path)) : new List<CatalogApp>();
		}
		catch
		{
			return new List<CatalogApp>();
		}
	}

	/// <summary>
	/// Уникализация по идентификатору: остаётся первая запись с каждым Id.
	/// </summary>
	public static List<CatalogApp> DistinctById(IEnumerable<CatalogApp> apps)
	{
			HashSet<string> seenIds = new HashSet<string>();
			// HashSet.Add returns false for an id it has already seen, so later duplicates are
			// filtered out. ToList forces the lazy filter to run exactly once.
			return apps.Where((CatalogApp app) => seenIds.Add(app.Id)).ToList();
	}

	public static CatalogApp FromRecord(global::Updater.PackageRef record)
	{
		return new CatalogApp(record.Id, record.Name, StringTable.J(), StringTable.J(), StringTable.J());
	}
}
