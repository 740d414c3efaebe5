using System.Text.Json;

namespace Updater;

/// <summary>A licence server reply: HTTP status, the server's error code and the reply's JSON fields.</summary>
public sealed class ServerResponse
{
    private const int SkippedCode = -1, UnreachableCode = 0;
    private readonly int statusCode;
    private readonly JsonElement values;

    /// <summary>The values should be a JSON object; anything else reads as having no fields.</summary>
    public ServerResponse(int statusCode, string? error, JsonElement values)
    {
        this.statusCode = statusCode;
        Error = error;
        this.values = values;
    }

    /// <summary>Nothing was sent, for example because no server URL is set.</summary>
    public static ServerResponse Skipped() => new(SkippedCode, null, default);

    /// <summary>The server could not be reached (network error or timeout).</summary>
    public static ServerResponse Unreachable() => new(UnreachableCode, null, default);

    public string? Error { get; }
    public bool IsSkipped() => statusCode == SkippedCode;
    public bool IsUnreachable() => statusCode == UnreachableCode;
    public bool IsSuccess() => statusCode is >= 200 and < 300 && Error == null;
    public int GetStatusCode() => statusCode;

    public bool GetBool(string key) => TryGet(key, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    public string? GetString(string key) => TryGet(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Any non-null value as text: strings as they are, numbers and the rest as JSON.</summary>
    public string? GetOptional(string key) =>
        !TryGet(key, out JsonElement v) || v.ValueKind == JsonValueKind.Null ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    private bool TryGet(string key, out JsonElement value)
    {
        value = default;
        return values.ValueKind == JsonValueKind.Object && values.TryGetProperty(key, out value);
    }
}
