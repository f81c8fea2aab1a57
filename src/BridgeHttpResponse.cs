using System.Text.Json;

namespace ControlDesk.Client;
/// <summary>
/// Body is null for 3xx, empty bodies and dropped 401/403 bodies.
/// </summary>
internal sealed record BridgeHttpResponse(
    int Status, JsonElement? Body, int? RetryAfterSeconds);
