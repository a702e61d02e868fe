// Stand-in for SharePoint (Online and Server) used by EAT's client object model replacement
// (stubs/Microsoft.SharePoint.Client). Not Microsoft's code. This file is the HTTP side of the wire
// protocol (authentication, ProcessQuery, File.SaveBinaryDirect uploads, test reset); Tenant.cs holds the state.
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Length > 0 && int.TryParse(args[0], out int argPort) ? argPort : 8091;
string dataPath = Path.Combine(AppContext.BaseDirectory, "tenant.json");
var jsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var tenant = new Tenant(dataPath, $"http://127.0.0.1:{port}");
tenant.Load();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => { k.Listen(IPAddress.Loopback, port); k.Listen(IPAddress.IPv6Loopback, port); });
var app = builder.Build();
app.Map("/{**path}", Handle);
Console.WriteLine($"SharePoint stand-in listening on http://127.0.0.1:{port} (data: {dataPath})");
app.Run();

async Task Handle(HttpContext ctx)
{
    const string processQuery = "/_vti_bin/client.svc/ProcessQuery";
    string path = ctx.Request.Path.Value ?? "/";
    string method = ctx.Request.Method;
    (int Status, JsonNode Body) answer;
    if (method == "POST" && path.Equals("/_standin/reset", StringComparison.OrdinalIgnoreCase))
    {
        try { tenant.Load(); answer = (200, new JsonObject()); }
        catch (Exception e) { answer = (500, Tenant.Error("Reset failed: " + e.Message)); }
    }
    else if (!tenant.HoldsSite(path)) // as SharePoint: a site collection the tenant does not hold is 404, signed in or not
    {
        answer = (404, Tenant.Error($"{method} {path} was not found."));
    }
    else if (Tenant.IsPage(path))
    {
        await tenant.ServePage(ctx); // the browser side: see Pages.cs
        return;
    }
    else if (!tenant.Authenticate(ctx.Request.Headers.Authorization.ToString()))
    {
        answer = (401, Tenant.Error("The sign-in name or password does not match one in the tenant."));
    }
    else if (method == "POST" && path.EndsWith(processQuery, StringComparison.OrdinalIgnoreCase))
    {
        JsonArray ops = null;
        try { ops = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())?["ops"] as JsonArray; }
        catch (JsonException) { }
        answer = ops == null ? (400, Tenant.Error("The request body must be JSON {\"ops\":[...]}."))
            : tenant.ProcessQuery(path[..^processQuery.Length].TrimEnd('/'), ops);
    }
    else if (method == "PUT")
    {
        var buffer = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(buffer);
        answer = tenant.Upload(path, buffer.ToArray());
    }
    else
    {
        answer = (404, Tenant.Error($"{method} {path} was not found."));
    }
    ctx.Response.StatusCode = answer.Status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.WriteAsync(answer.Body.ToJsonString(jsonOut));
}
