// HusqvarnaCloud: a plain stand-in for the robotic lawn mower cloud, for local runs and tests.
// One port plays the authentication host (POST /v1/token), the API host (/v1/mowers...)
// and the WebSocket host (/v1). It is not the real service; it only mimics its shape.
// Run: dotnet HusqvarnaCloud.dll --urls http://127.0.0.1:5099 [--account path/to/account.json]
// Each non-blank line on standard input is sent as-is as an event to every open WebSocket.

using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

string accountPath = Path.GetFullPath(app.Configuration["account"] ?? Path.Combine(AppContext.BaseDirectory, "account.json"));
var jsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const string ApiJson = "application/vnd.api+json";

// All state below is guarded by this one lock.
var gate = new object();
string key = "", secret = "";
int tokenSeconds = 3600;
var mowers = new List<JsonObject>();
var loadedWriteTime = DateTime.MinValue;
var tokens = new Dictionary<string, DateTime>();
var sockets = new List<(WebSocket Socket, SemaphoreSlim Send)>();

lock (gate) ReloadIfChanged(); // a missing or broken account file stops the program here

// Watch standard input: every non-blank line becomes an event. When input ends, the server keeps running.
_ = Task.Run(async () =>
{
    for (string line; (line = await Console.In.ReadLineAsync()) != null;)
        if (!string.IsNullOrWhiteSpace(line)) await Broadcast(line);
});

app.MapPost("/v1/token", async (HttpContext ctx) =>
{
    IFormCollection form = null;
    try { if (ctx.Request.HasFormContentType) form = await ctx.Request.ReadFormAsync(); }
    catch (Exception) { } // an unreadable form is an invalid client like any other
    lock (gate)
    {
        try { ReloadIfChanged(); } catch (Exception) { }
        if (form == null || form["grant_type"] != "client_credentials" || form["client_id"] != key || form["client_secret"] != secret)
            return Results.Json(new { error = "invalid_client" }, statusCode: 400);
        string token = Guid.NewGuid().ToString();
        tokens[token] = DateTime.UtcNow.AddSeconds(tokenSeconds);
        return Results.Json(new { access_token = token, expires_in = tokenSeconds, token_type = "Bearer" });
    }
});

app.MapGet("/v1/mowers", (HttpContext ctx) =>
{
    lock (gate)
    {
        var failure = Check(ctx, null, out _);
        if (failure != null) return failure;
        var data = new JsonArray(mowers.Select(m => m.DeepClone()).ToArray());
        return Results.Text(new JsonObject { ["data"] = data }.ToJsonString(jsonOut), ApiJson);
    }
});

app.MapPost("/v1/mowers/{id}/actions", async (HttpContext ctx, string id) =>
{
    var body = await ReadJson(ctx);
    string evt;
    lock (gate)
    {
        var failure = Check(ctx, id, out var attributes);
        if (failure != null) return failure;
        var section = Section(attributes, "mower");
        switch (Str(Obj(body, "data"), "type"))
        {
            case "ResumeSchedule" or "Start": section["state"] = "IN_OPERATION"; section["activity"] = "MOWING"; break;
            case "Pause": section["state"] = "PAUSED"; break;
            case "ParkUntilFurtherNotice" or "ParkUntilNextSchedule": section["state"] = "IN_OPERATION"; section["activity"] = "GOING_HOME"; break;
            default: return Error(400, "Bad Request", "Unreadable body or unknown action type.");
        }
        evt = MowerEvent(id, section);
    }
    await Broadcast(evt);
    return Results.StatusCode(202);
});

app.MapPost("/v1/mowers/{id}/settings", async (HttpContext ctx, string id) =>
{
    var body = await ReadJson(ctx);
    int? height;
    string mode;
    lock (gate)
    {
        var failure = Check(ctx, id, out var attributes);
        if (failure != null) return failure;
        var wanted = Obj(Obj(body, "data"), "attributes");
        height = wanted?["cuttingHeight"] is JsonValue v && v.TryGetValue<int>(out int h) ? h : null;
        mode = Str(Obj(wanted, "headlight"), "mode");
        if (height == null && mode == null)
            return Error(400, "Bad Request", "Expected attributes.cuttingHeight and/or attributes.headlight.mode.");
        var settings = Section(attributes, "settings");
        if (height != null) settings["cuttingHeight"] = height.Value;
        if (mode != null) Section(settings, "headlight")["mode"] = mode;
    }
    if (height != null)
        await Broadcast(Event(id, "cuttingHeight-event-v2", new JsonObject { ["cuttingHeight"] = new JsonObject { ["height"] = height.Value } }));
    if (mode != null)
        await Broadcast(Event(id, "headlights-event-v2", new JsonObject { ["headlight"] = new JsonObject { ["mode"] = mode } }));
    return Results.StatusCode(202);
});

app.MapPost("/v1/mowers/{id}/command-confirmation", async (HttpContext ctx, string id) =>
{
    string evt;
    lock (gate)
    {
        var failure = Check(ctx, id, out var attributes);
        if (failure != null) return failure;
        var section = Section(attributes, "mower");
        section["errorCode"] = 0;
        section["isErrorConfirmable"] = false;
        if (Str(section, "state") == "ERROR") section["state"] = "STOPPED";
        evt = MowerEvent(id, section);
    }
    await Broadcast(evt);
    return Results.StatusCode(202);
});

// The WebSocket host: needs a known bearer token on the upgrade request.
app.Map("/v1", async (HttpContext ctx) =>
{
    bool known;
    lock (gate) known = KnownToken(ctx);
    if (!known)
    {
        ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\", error_description=\"jwt unknown or expired\"";
        return Error(401, "Unauthorized", "Missing, unknown or expired bearer token.");
    }
    if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "Bad Request", "Expected a WebSocket upgrade.");
    var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    var entry = (Socket: socket, Send: new SemaphoreSlim(1, 1));
    lock (gate) sockets.Add(entry);
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    var buffer = new byte[4096];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, stop.Token); // anything the client sends is ignored
            if (result.MessageType != WebSocketMessageType.Close) continue;
            await entry.Send.WaitAsync();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            finally { entry.Send.Release(); }
        }
    }
    catch (Exception) { } // the client went away or the server is stopping
    finally { lock (gate) sockets.Remove(entry); }
    return Results.Empty;
});

app.Run();

// Re-reads the account file when its last-write time changed. Caller holds gate.
void ReloadIfChanged()
{
    var writeTime = File.GetLastWriteTimeUtc(accountPath);
    if (writeTime == loadedWriteTime) return;
    var root = JsonNode.Parse(File.ReadAllText(accountPath)).AsObject();
    mowers = root["mowers"]?.AsArray().Select(m => m.AsObject()).ToList() ?? new List<JsonObject>(); // may throw: nothing changed yet
    key = Str(root, "key") ?? "";
    secret = Str(root, "secret") ?? "";
    tokenSeconds = root["tokenSeconds"] is JsonValue v && v.TryGetValue<int>(out int s) ? s : 3600;
    loadedWriteTime = writeTime;
}

// Checks token, API key and (when id is given) the mower; returns an error result or null. Caller holds gate.
IResult Check(HttpContext ctx, string id, out JsonObject attributes)
{
    attributes = null;
    try { ReloadIfChanged(); } catch (Exception) { } // a half-written file: keep the last good state
    if (!KnownToken(ctx)) return Error(401, "Unauthorized", "Missing, unknown or expired bearer token.");
    if (ctx.Request.Headers["X-Api-Key"] != key) return Error(401, "Unauthorized", "Missing or wrong X-Api-Key header.");
    if (id == null) return null;
    var mower = mowers.FirstOrDefault(m => Str(m, "id") == id);
    if (mower == null) return Error(404, "Not Found", $"No mower with id '{id}'.");
    attributes = Section(mower, "attributes");
    return null;
}

// True when the Authorization header carries a known, unexpired bearer token. Caller holds gate.
bool KnownToken(HttpContext ctx)
{
    string header = ctx.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        && tokens.TryGetValue(header.Substring(7).Trim(), out var expires) && expires > DateTime.UtcNow;
}

IResult Error(int status, string title, string detail)
{
    var error = new JsonObject { ["status"] = status.ToString(), ["title"] = title, ["detail"] = detail };
    return Results.Text(new JsonObject { ["errors"] = new JsonArray(error) }.ToJsonString(jsonOut), ApiJson, statusCode: status);
}

string Event(string id, string type, JsonObject attributes) =>
    new JsonObject { ["id"] = id, ["type"] = type, ["attributes"] = attributes }.ToJsonString(jsonOut);
string MowerEvent(string id, JsonObject section) =>
    Event(id, "mower-event-v2", new JsonObject { ["mower"] = section.DeepClone() });

// Sends one text message to every open socket, one send at a time per socket.
async Task Broadcast(string text)
{
    List<(WebSocket Socket, SemaphoreSlim Send)> open;
    lock (gate) open = sockets.ToList();
    var bytes = Encoding.UTF8.GetBytes(text);
    foreach (var (socket, send) in open)
    {
        await send.WaitAsync();
        try { if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { } // a broken socket is removed by its own reader
        finally { send.Release(); }
    }
}

static async Task<JsonNode> ReadJson(HttpContext ctx)
{
    try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
    catch (Exception) { return null; }
}

static JsonObject Obj(JsonNode node, string name) => (node as JsonObject)?[name] as JsonObject;
static string Str(JsonNode node, string name) =>
    (node as JsonObject)?[name] is JsonValue v && v.TryGetValue<string>(out string s) ? s : null;

// Returns the named child object, adding an empty one when it is missing.
static JsonObject Section(JsonObject parent, string name)
{
    if (parent[name] is not JsonObject found) parent[name] = found = new JsonObject();
    return found;
}
