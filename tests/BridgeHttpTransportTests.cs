/*
 * Drives BridgeHttpTransport, directly or through Program.RunAsync, against LoopbackServer
 * handlers that record each path asked for. The tests check what reaches the server, what gets
 * printed, download hashing and size limits, retries on 503, and redirects that are not followed.
 * They also check how empty, malformed and oversized bodies are handled for each status, and the
 * User-Agent text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ControlDesk.Client.Tests;

public class BridgeHttpTransportTests
{
    /// <summary>
    /// Sends GET /api with no body and no bearer; the budget is passed on only when a test gives
    /// one.
    /// </summary>
    static async Task<BridgeHttpResponse> Get(LoopbackServer server, TimeSpan? budget = null)
    {
        using var transport = new BridgeHttpTransport(server.Origin);
        return await transport.SendAsync(HttpMethod.Get, "/api", null, null, CancellationToken.None, budget);
    }

    [Fact]
    public async Task RequestCommandSendsRouteWithBearerAndPrintsReply()
    {
        string? seen = null;
        using var server = new LoopbackServer(context =>
        {
            var request = context.Request;
            seen = $"{request.HttpMethod} {request.Url!.AbsolutePath} {new StreamReader(request.InputStream).ReadToEnd()} " +
                $"{request.Headers["Authorization"]} {request.ContentType} {request.UserAgent}";
            LoopbackServer.Write(context, 200, "{\"ok\":true}");
        });
        Environment.SetEnvironmentVariable("BRIDGE_BEARER", "secret");
        var output = new StringWriter();

        var code = await Program.RunAsync(
            ["request", server.Origin.ToString(), "POST", "/api/items", "{\"name\":\"a\"}"], output, TextWriter.Null);

        Assert.Equal(0, code);
        // The expected User-Agent uses the first three parts of the assembly version.
        var version = typeof(BridgeInfo).Assembly.GetName().Version!.ToString(3);
        Assert.Equal("POST /api/items {\"name\":\"a\"} Bearer secret application/json; charset=utf-8 " +
            $"ControlDesk-Bridge/{version}", seen);
        // A 200 reply carries no Retry-After, so retryAfterSeconds prints as null.
        Assert.Equal("{\"status\":200,\"body\":{\"ok\":true},\"retryAfterSeconds\":null}", output.ToString().Trim());
    }

    [Fact]
    public async Task DownloadCommandWritesFileAndPrintsItsHashAndSize()
    {
        var data = RandomNumberGenerator.GetBytes(200_000);
        using var server = new LoopbackServer(context => context.Response.OutputStream.Write(data));
        var file = Path.GetTempFileName();
        var output = new StringWriter();
        var progress = new StringWriter();

        // MAX_BYTES equals the file's size exactly, so a body at the limit is accepted.
        var code = await Program.RunAsync(["download", server.Origin.ToString(), "files/setup.bin", file,
            data.Length.ToString()], output, progress);

        Assert.Equal(0, code);
        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.Equal($"{Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant()} {data.Length}",
            output.ToString().Trim());
        // Progress lines go to the error writer, and the last one ends with the total byte count.
        Assert.EndsWith($"{data.Length}", progress.ToString().Trim());
        Assert.Equal(["/files/setup.bin"], server.Paths);
    }

    [Fact]
    public async Task DownloadFailsPastTheLimitAndOnErrorStatus()
    {
        using var server = new LoopbackServer(context =>
        {
            if (context.Request.Url!.AbsolutePath == "/missing") context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(new byte[300_000]);
        });
        var file = Path.GetTempFileName();
        using var transport = new BridgeHttpTransport(server.Origin);

        // A 300,000-byte body against a 100,000-byte limit throws, and the file is left holding at
        // most 100,000 bytes.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => transport.DownloadAsync(
            new Uri(server.Origin, "big"), file, 100_000, CancellationToken.None));
        Assert.Equal("The installer download exceeded the size limit.", error.Message);
        Assert.InRange(new FileInfo(file).Length, 0, 100_000);
        // A 404 surfaces as HttpRequestException rather than as a returned status.
        await Assert.ThrowsAsync<HttpRequestException>(() => transport.DownloadAsync(
            new Uri(server.Origin, "missing"), file, 100_000, CancellationToken.None));
    }

    [Fact]
    public async Task BusyReplyIsRetriedTwiceAfterRetryAfterUnlessABudgetIsGiven()
    {
        var count = 0;
        using var server = new LoopbackServer(context =>
        {
            context.Response.AddHeader("Retry-After", "1");
            LoopbackServer.Write(context, 503, $"{{\"n\":{++count}}}");
        });
        var clock = Stopwatch.StartNew();

        // With no budget the transport makes three requests and waits the one-second Retry-After
        // before each retry. At least two seconds therefore pass, and the third reply, with n = 3,
        // is returned.
        var reply = await Get(server);

        Assert.Equal((503, 3, 1), (reply.Status, reply.Body!.Value.GetProperty("n").GetInt32(), reply.RetryAfterSeconds));
        Assert.Equal(3, count);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2));
        // A five-second budget stops any retry here: only one more request arrives, making four in
        // all.
        reply = await Get(server, TimeSpan.FromSeconds(5));
        Assert.Equal((503, 4), (reply.Status, count));
    }

    [Fact]
    public async Task RedirectComesBackAsStatusAndIsNotFollowed()
    {
        using var server = new LoopbackServer(context =>
        {
            context.Response.RedirectLocation = "/elsewhere";
            LoopbackServer.Write(context, 302, "{}");
        });

        var reply = await Get(server);

        // The 302 is returned as it is, with its {} body dropped, and /elsewhere is never
        // requested.
        Assert.Equal((302, null), (reply.Status, reply.Body));
        Assert.Equal(["/api"], server.Paths);
    }

    /// <summary>
    /// On 200, an empty body gives null and malformed JSON gives invalid_response. Padding of 3
    /// &lt;&lt; 20 = 3,145,728 bytes gives response_too_large, whether the length is declared or
    /// chunked. On 401 and 403 the same bodies come back as null without error.
    /// </summary>
    [Theory]
    [InlineData(200, "", 0, false, null)]
    [InlineData(200, "{broken", 0, false, "invalid_response")]
    [InlineData(403, "{broken", 0, false, null)]
    [InlineData(200, "{}", 3 << 20, false, "response_too_large")]
    [InlineData(200, "{}", 3 << 20, true, "response_too_large")]
    [InlineData(401, "{}", 3 << 20, false, null)]
    [InlineData(401, "{}", 3 << 20, true, null)]
    public async Task EmptyBrokenAndOversizedBodies(int status, string body, int padding, bool chunked, string? code)
    {
        using var server = new LoopbackServer(context =>
            LoopbackServer.Write(context, status, body + new string(' ', padding), chunked));

        if (code != null)
            Assert.Equal(code, (await Assert.ThrowsAsync<BridgeTransportException>(() => Get(server))).Code);
        else
        {
            var reply = await Get(server);
            Assert.Equal((status, null), (reply.Status, reply.Body));
        }
    }

    [Fact]
    public void UserAgentDropsBuildMetadataAndFallsBackOnARejectedVersion()
    {
        // Build metadata after + is dropped, and a version that cannot be parsed falls back to
        // 0.0.0.
        Assert.Equal("ControlDesk-Bridge/1.2.3", BridgeHttpTransport.CreateUserAgent("1.2.3+abc").ToString());
        Assert.Equal("ControlDesk-Bridge/0.0.0", BridgeHttpTransport.CreateUserAgent("not valid").ToString());
    }
}
