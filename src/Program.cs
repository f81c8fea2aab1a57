/*
 * Matches the arguments against list patterns and runs one bridge operation. request builds a
 * BridgeRoute, sends it through BridgeHttpTransport and prints the reply as JSON. download streams
 * a URL to a file and prints its SHA-256 and size. draft-save and draft-load use
 * BridgeDraftStore's default folder. Each transport is disposed before the exit code is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ControlDesk.Client;

/// <summary>
/// Console start: each run does one command and exits; the bridge's own errors print
/// "CODE: message" on stderr and exit 1, a wrong command line prints the usage and exits 2.
/// </summary>
internal static class Program
{
    const string Usage = "usage: request ORIGIN METHOD PATH [JSON] | download ORIGIN URL FILE MAX_BYTES" +
        " | draft-save KEY VALUE | draft-load KEY";
    /// <summary>
    /// Web defaults give camelCase names, so a reply prints as
    /// {"status":200,"body":...,"retryAfterSeconds":null}.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    static Task<int> Main(string[] args) => RunAsync(args, Console.Out, Console.Error);

    /// <summary>
    /// Takes the writers as arguments so that tests can capture what is printed; the returned int
    /// is the exit code.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        try
        {
            switch (args)
            {
                // The slice makes the JSON body optional: request with three values sends no body,
                // and a fourth value is parsed as the body. Any more arguments fall through to the
                // usage case.
                case ["request", var origin, var method, var path, .. var json] when json.Length <= 1:
                    var route = new BridgeRoute(new HttpMethod(method), path,
                        json.Length == 1 ? JsonDocument.Parse(json[0]).RootElement : null);
                    using (var transport = new BridgeHttpTransport(new Uri(origin)))
                    {
                        // The bearer comes from BRIDGE_BEARER; when that variable is unset, null
                        // is passed.
                        var response = await transport.SendAsync(route.Method, route.Path, route.Body,
                            Environment.GetEnvironmentVariable("BRIDGE_BEARER"), CancellationToken.None);
                        output.WriteLine(JsonSerializer.Serialize(response, JsonOptions));
                    }
                    return 0;
                case ["download", var origin, var url, var file, var maxBytes]:
                    using (var transport = new BridgeHttpTransport(new Uri(origin)))
                    {
                        var (sha256, bytes) = await transport.DownloadAsync(new Uri(new Uri(origin), url),
                            file, long.Parse(maxBytes), CancellationToken.None, error.WriteLine);
                        output.WriteLine($"{sha256} {bytes}");
                    }
                    return 0;
                // With no value, FirstOrDefault yields null, which Save refuses as
                // invalid_payload.
                case ["draft-save", var key, .. var value] when value.Length <= 1:
                    BridgeDraftStore.Save(BridgeDraftStore.DefaultFolder, key, value.FirstOrDefault());
                    return 0;
                case ["draft-load", var key]:
                    // An unknown key loads as null, so nothing is printed and the exit code is
                    // still 0.
                    if (BridgeDraftStore.Load(BridgeDraftStore.DefaultFolder, key) is string saved)
                        output.WriteLine(saved);
                    return 0;
                default:
                    error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (BridgeTransportException e)
        {
            error.WriteLine($"{e.Code}: {e.SafeMessage}");
        }
        catch (BridgeCommandException e)
        {
            error.WriteLine($"{e.Code}: {e.Message}");
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException)
        {
            // Size-limit and HTTP-status failures from a download arrive here and print only their
            // message, with no code.
            error.WriteLine(e.Message);
        }
        return 1;
    }
}
