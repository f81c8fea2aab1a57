using System.Net.Http;
using System.Text.Json;

namespace ControlDesk.Client;
/// <summary>
/// A request to send: Body is null when the request carries no JSON content.
/// </summary>
internal sealed record BridgeRoute(HttpMethod Method, string Path, JsonElement? Body);
