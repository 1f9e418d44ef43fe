// Stand-ins, in one process, for the outside programs that the two services call and this machine
// lacks: the Kafka broker (librdkafka's mock cluster), the Confluent schema registry, the lap notice,
// segment notice and car configuration APIs, the release feed and the setups storage API.
// Each works from what it is sent and prints what it received.
using System.Text.Json.Nodes;
using StubServer;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var app = builder.Build();

Console.WriteLine($"Kafka bootstrap servers: {KafkaMockCluster.Start(1)}");

bool Authorized(HttpRequest request) =>
    string.IsNullOrEmpty(config["Stub:Token"]) || request.Headers.Authorization == "Bearer " + config["Stub:Token"];

async Task<JsonObject?> ReadJsonAsync(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    try { return JsonNode.Parse(text) as JsonObject; }
    catch (System.Text.Json.JsonException) { return null; }
}

bool HasNumbers(JsonObject body, params string[] names) =>
    names.All(n => body[n] is JsonValue v && v.TryGetValue<long>(out _));

// Every JSON stand-in checks the bearer token (where one is asked for) and the body, then prints the body.
async Task<(IResult? Error, JsonObject Body)> ReceiveAsync(HttpRequest request, bool checkToken = true)
{
    if (checkToken && !Authorized(request)) return (Results.Unauthorized(), null!);
    var body = await ReadJsonAsync(request);
    if (body == null) return (Results.BadRequest(new { error = "malformed JSON body" }), null!);
    Received.Add(request.Path, body);
    return (null, body);
}

// Lap notice, segment notice and car configuration sync (whose client sends no token).
async Task<IResult> AcceptNoticeAsync(HttpRequest request, bool checkToken) =>
    (await ReceiveAsync(request, checkToken)).Error ?? Results.Ok(new { received = true });

app.MapPost("/api/laps/finished", (HttpRequest request) => AcceptNoticeAsync(request, true));
app.MapPost("/api/track-segments/notify", (HttpRequest request) => AcceptNoticeAsync(request, true));
app.MapPut("/api/simulators/iracing/cars/{carId:int}/configuration/sync", (HttpRequest request) => AcceptNoticeAsync(request, false));

// Schema registry: schemas by id, and the ids registered under each subject.
var schemas = new List<string>();
var subjects = new Dictionary<string, List<int>>();

app.MapPost("/subjects/{subject}/versions", async (string subject, HttpRequest request) =>
{
    var schema = (await ReadJsonAsync(request))?["schema"]?.GetValue<string>();
    // Only a missing schema field gives 42201 here, whereas Confluent also gives it for a schema
    // that does not parse.
    if (schema == null) return Results.BadRequest(new { error_code = 42201, message = "Invalid schema" });
    lock (schemas)
    {
        int id = schemas.IndexOf(schema) + 1;
        if (id == 0) { schemas.Add(schema); id = schemas.Count; }
        var versions = subjects.TryGetValue(subject, out var list) ? list : subjects[subject] = new List<int>();
        if (!versions.Contains(id)) versions.Add(id);
        Received.Add(request.Path, new JsonObject { ["subject"] = subject, ["id"] = id });
        return Results.Json(new { id });
    }
});

app.MapGet("/subjects/{subject}/versions/latest", (string subject) =>
{
    lock (schemas)
    {
        if (!subjects.TryGetValue(subject, out var versions))
            return Results.Json(new { error_code = 40401, message = $"Subject '{subject}' not found." }, statusCode: 404);
        int id = versions[^1];
        return Results.Json(new { subject, version = versions.Count, id, schema = schemas[id - 1] });
    }
});

app.MapGet("/schemas/ids/{id:int}", (int id) =>
{
    lock (schemas)
    {
        return id >= 1 && id <= schemas.Count
            ? Results.Json(new { schema = schemas[id - 1] })
            : Results.Json(new { error_code = 40403, message = "Schema not found" }, statusCode: 404);
    }
});

// Release feed: the files of Stub:ReleaseFolder as the assets of the release tagged Stub:ReleaseTag.
app.MapGet("/releases/latest", (HttpRequest request) =>
{
    var folder = config["Stub:ReleaseFolder"];
    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return Results.NotFound();
    var assetsUrl = $"{request.Scheme}://{request.Host}/releases/assets/";
    // Each asset's url here serves the file itself; on GitHub an asset's url is an API address
    // that returns JSON unless octet-stream is asked for, and only browser_download_url gives the
    // bytes.
    var assets = Directory.GetFiles(folder).Select(Path.GetFileName).Select(name => new
    {
        name,
        browser_download_url = assetsUrl + Uri.EscapeDataString(name!),
        url = assetsUrl + Uri.EscapeDataString(name!)
    });
    Received.Add(request.Path, new JsonObject { ["tag_name"] = config["Stub:ReleaseTag"] });
    return Results.Json(new { tag_name = config["Stub:ReleaseTag"], assets });
});

app.MapGet("/releases/assets/{name}", (string name, HttpRequest request) =>
{
    var path = Path.Combine(config["Stub:ReleaseFolder"] ?? "", Path.GetFileName(name));
    if (!File.Exists(path)) return Results.NotFound();
    Received.Add(request.Path, new JsonObject { ["name"] = name });
    return Results.File(path, "application/octet-stream");
});

// Setups storage: setups by driver, track and car, their version ids, and the open setup sessions.
var setupIds = new Dictionary<string, Guid>();
var setupVersions = new Dictionary<Guid, List<Guid>>();
var setupSessions = new Dictionary<Guid, Guid>();

app.MapPost("/api/setups/import", async (HttpRequest request) =>
{
    var (error, body) = await ReceiveAsync(request);
    if (error != null) return error;
    if (!HasNumbers(body, "driverId", "trackId", "carId")) return Results.BadRequest(new { error = "driverId, trackId and carId must be numbers" });
    lock (setupIds)
    {
        var key = $"{body["driverId"]}_{body["trackId"]}_{body["carId"]}";
        var setupId = Guid.TryParse(body["setupId"]?.ToString(), out var given) ? given
            : setupIds.TryGetValue(key, out var known) ? known : Guid.NewGuid();
        setupIds.TryAdd(key, setupId);
        var versions = setupVersions.TryGetValue(setupId, out var list) ? list : setupVersions[setupId] = new List<Guid>();
        Guid? baseVersionId = versions.Count > 0 ? versions[^1] : null;
        versions.Add(Guid.NewGuid());
        var setupSessionId = Guid.NewGuid();
        setupSessions[setupSessionId] = setupId;
        return Results.Json(new
        {
            setupId,
            versionNumber = versions.Count,
            setupSessionId,
            baseVersionId,
            setupMakerTriggered = body["triggerSetupMaker"]?.GetValue<bool>() == true
        });
    }
});

app.MapPost("/api/setup-sessions/{id:guid}/cycle/continue", async (Guid id, HttpRequest request) =>
{
    var (error, body) = await ReceiveAsync(request);
    if (error != null) return error;
    lock (setupIds)
    {
        return setupSessions.TryGetValue(id, out var setupId)
            ? Results.Json(new { setupSessionId = id, setupId, triggered = true, message = $"Setup cycle continued for user {body["userId"]}" })
            : Results.NotFound(new { error = $"setup session {id} not found" });
    }
});

app.MapPost("/api/setup-sessions/{id:guid}/close", async (Guid id, HttpRequest request) =>
{
    var (error, body) = await ReceiveAsync(request);
    if (error != null) return error;
    lock (setupIds)
    {
        return setupSessions.Remove(id)
            ? Results.Json(new { setupSessionId = id, closed = true })
            : Results.NotFound(new { error = $"setup session {id} not found" });
    }
});

app.Run();
