namespace App.Vault;

/// <summary>Turns licence server error codes into text for the user.</summary>
public static class ErrorMessages
{
    /// <summary>Unknown codes are returned unchanged.</summary>
    public static string Localize(string error) => error switch
    {
        "invalid_key" => "Ключ не найден.",
        "key_revoked" => "Ключ отозван.",
        "device_limit" => "Ключ уже активирован на другом устройстве.",
        "expired" => "Срок действия ключа истёк.",
        _ => error
    };
}
