/*
 * Talks to a license server over HTTP. The stored server URL is rewritten into a request URL, a
 * small dictionary of fields is posted as JSON, and the JSON reply is parsed into a LicenseResult
 * made of an update policy and a package. GetAsync and ExtractArchive both go through PostAsync,
 * which turns every error it catches into null, so callers get null rather than an exception for
 * network, timeout or parse errors. ParseStatus is static, so it also works on JSON obtained
 * elsewhere.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System;
using App.Text;
using Updater;
namespace App.Search
{
	public sealed class LicenseClient : IArchiveReader
	{
		private HttpClient httpClient;

		private string licenseServerUrl;

		public LicenseClient(HttpClient client, string licenseServerUrl)
		{
			httpClient = client;
			this.licenseServerUrl = licenseServerUrl;
		}

		/// <summary>
		/// Returns null for blank input, or when the URL without its trailing slashes does not end
		/// with the expected suffix. Otherwise it cuts as many trailing characters as another table
		/// entry has and appends a replacement ending.
		/// </summary>
		public static string? BuildBaseUrl(string url)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return null;
			}
			string trimmed = url.TrimEnd('/');
			if (!trimmed.EndsWith(StringTable.StringEntry664(), StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			int suffixLength = StringTable.StringEntry665().Length;
			return trimmed.Substring(0, trimmed.Length - suffixLength) + StringTable.StringEntry666();
		}

		private async Task<JsonElement?> PostAsync(Dictionary<string, string> formData, CancellationToken token)
		{
			// The URL is rebuilt on every call, and an unusable URL means no request is sent.
			string? url = BuildBaseUrl(licenseServerUrl);
			if (url == null)
			{
				return null;
			}
			try
			{
				using StringContent content = new StringContent(JsonSerializer.Serialize(formData), Encoding.UTF8, StringTable.StringResource900());
				using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
				// The linked source cancels when either the caller's token fires or ten seconds
				// pass, and the same token also limits reading the body.
				timeout.CancelAfter(TimeSpan.FromSeconds(10L));
				using HttpResponseMessage response = await httpClient.PostAsync(url, content, timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
				if (!response.IsSuccessStatusCode)
				{
					return null;
				}
				using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(continueOnCapturedContext: false));
				// Clone is needed because the JsonDocument is disposed when this block ends, which
				// would invalidate RootElement.
				return document.RootElement.Clone();
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is JsonException)
			{
				// Cancellation by the caller is also caught here, so a cancelled call returns null
				// instead of throwing.
				return null;
			}
		}

		public async Task<LicenseResult?> GetAsync(string platform, CancellationToken token = default(CancellationToken))
		{
			// Any variable value other than the matched one is sent as the second value, so the
			// server only ever receives one of two values.
			string environment = Environment.GetEnvironmentVariable(StringTable.StringResource895()) == StringTable.StringResource896() ? StringTable.StringResource896() : StringTable.StringResource897();
			JsonElement? response = await PostAsync(new Dictionary<string, string>
			{
				[StringTable.bd()] = StringTable.StringResource898(),
				[StringTable.q()] = platform,
				[StringTable.StringResource899()] = environment
			}, token).ConfigureAwait(continueOnCapturedContext: false);
			if (!response.HasValue)
			{
				return null;
			}
			return ParseStatus(response.Value, platform);
		}

		public async Task ExtractArchive(string key, CancellationToken token = default(CancellationToken))
		{
			// The reply is discarded, so a failed post gives the caller no sign beyond the
			// completed task.
			await PostAsync(new Dictionary<string, string>
			{
				[StringTable.bd()] = StringTable.StringResource901(),
				[StringTable.cd()] = key
			}, token).ConfigureAwait(continueOnCapturedContext: false);
		}

		public static LicenseResult? ParseStatus(JsonElement root, string? platform = null)
		{
			if (root.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			UpdatePolicy policy = new UpdatePolicy(false, StringTable.J());
			if (root.TryGetProperty(StringTable.StringEntry667(), out JsonElement policyElement) && policyElement.ValueKind == JsonValueKind.Object)
			{
				JsonElement mandatoryElement;
				// Only a JSON literal true counts, so a string such as "true" or a number leaves
				// mandatory false.
				bool mandatory = policyElement.TryGetProperty(StringTable.StringEntry668(), out mandatoryElement) && mandatoryElement.ValueKind == JsonValueKind.True;
				JsonElement notesElement;
				string notes = ((!policyElement.TryGetProperty(StringTable.StringEntry669(), out notesElement) || notesElement.ValueKind != JsonValueKind.String) ? StringTable.J() : (notesElement.GetString() ?? StringTable.J()));
				// A mandatory flag survives only with non-blank notes. For example, mandatory true
				// with notes of only spaces yields false and empty notes.
				policy = new UpdatePolicy(mandatory && notes.Trim().Length > 0, notes.Trim());
			}
			PackageInfo? tool = null;
			if (root.TryGetProperty(StringTable.Q(), out JsonElement toolElement))
			{
				// The result depends on PackageInfo.FromJson, and tool stays null when the
				// property is absent.
				tool = PackageInfo.FromJson(toolElement);
			}
			// A package with an empty Platform takes the requested platform on a copy, so the parsed
			// element's object is left unchanged.
			if (tool != null && tool.Platform.Length == 0 && !string.IsNullOrEmpty(platform))
			{
				tool = tool with { Platform = platform };
			}
			return new LicenseResult(policy, tool);
		}
	}
}
