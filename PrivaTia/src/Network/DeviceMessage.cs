using System.Text.Json;

namespace PrivaTia.Network;

/// <summary>
/// The envelope of every WebSocket message: {"type": "...", "data": {...}} in camelCase.
/// </summary>
public class DeviceMessage
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Type { get; set; } = "";
    public JsonElement? Data { get; set; }

    public static string Serialize(string type, object data) =>
        JsonSerializer.Serialize(new { type, data }, JsonOptions);

    /// <summary>
    /// Returns null for text that is not JSON or has no string "type".
    /// </summary>
    public static DeviceMessage? Deserialize(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize<DeviceMessage>(json, JsonOptions);
            return string.IsNullOrEmpty(message?.Type) ? null : message;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public T? GetData<T>() where T : class =>
        Data is { ValueKind: JsonValueKind.Object } data ? data.Deserialize<T>(JsonOptions) : null;
}
