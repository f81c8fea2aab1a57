// Stand-in for the bridge's server, which is not part of this project. Listens where --urls says
// (loopback); GET /files/{path} returns that file from the folder set by --files; every other
// request is echoed back as JSON.
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.Create(args);
var files = Path.GetFullPath(app.Configuration["files"] ?? ".");
app.MapGet("/files/{**path}", (string path) =>
{
    var file = Path.Combine(files, path);
    return File.Exists(file) ? Results.File(file) : Results.NotFound();
});
app.Map("{**rest}", async (HttpRequest request) => Results.Json(new
{
    method = request.Method,
    path = request.Path.Value,
    body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonElement>() : (JsonElement?)null,
    bearer = request.Headers.Authorization.ToString().StartsWith("Bearer "),
    userAgent = request.Headers.UserAgent.ToString()
}));
app.Run();
