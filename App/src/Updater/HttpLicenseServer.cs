/*
 * Posts licence payloads to one configured server and builds the links served from it; with no
 * server address, every request is skipped and every link is null.
 */
using System.Text;
using System.Text.Json;

namespace Updater;

/// <summary>The program's licence server client: posts each payload as JSON (with a length, not chunked) to the server URL.</summary>
public sealed class HttpLicenseServer(HttpClient http, string? serverUrl) : ILicenseServer
{
    /// <summary>
    /// Blank input becomes null; otherwise spaces and trailing slashes are removed, so a base
    /// ending in "/" still yields exactly one slash before "/pay".
    /// </summary>
    private readonly string? baseUrl = string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.Trim().TrimEnd('/');

    /// <summary>Skipped without a URL, Unreachable on a network error or timeout; the caller's cancellation is rethrown.</summary>
    public async Task<ServerResponse> SendAsync(Dictionary<string, string> payload, CancellationToken ct = default)
    {
        if (baseUrl == null) return ServerResponse.Skipped();
        try
        {
            using HttpResponseMessage reply = await http.PostAsync(baseUrl, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
            string body = await reply.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement values = default;
            // A body that is not JSON leaves values at default, whose kind is Undefined. Clone
            // keeps the root usable after the document is disposed.
            try { using JsonDocument document = JsonDocument.Parse(body); values = document.RootElement.Clone(); }
            catch (JsonException) { }
            // The error text is taken only from a string property of a JSON object.
            string? error = values.ValueKind == JsonValueKind.Object && values.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            // Every HTTP status, including error codes, is returned with the parsed body rather
            // than thrown.
            return new ServerResponse((int)reply.StatusCode, error, values);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return ServerResponse.Unreachable();
        }
    }

    public string? PaymentUrl => Link("/pay");
    public string? DeveloperPaymentUrl => Link("/pay-developer");
    public string? ReferralTermsUrl => Link("/referral-terms");
    /// <summary>
    /// The code is escaped, so characters such as "/" or spaces stay inside one path segment.
    /// </summary>
    public string? ReferralLink(string code) => Link("/r/" + Uri.EscapeDataString(code));

    private string? Link(string path) => baseUrl == null ? null : baseUrl + path;
}
