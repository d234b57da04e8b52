// Stand-in for the secret server and for a platform in front of it, for tries and tests. It serves
// the users and secrets of a JSON data file (setting DataFile, default data.json beside it), read
// on each request, so editing the file changes what it serves:
//   POST /SecretServer/oauth2/token            form grant_type=password, username, password[, domain]
//   GET  /SecretServer/api/v1/secrets/{id}     [?autoComment=]  with "Authorization: Bearer <token>"
//   GET  /SecretServer/api/v1/secrets/{id}/fields/{slug}
//   POST /platform/token                       form username, password: a platform whose vault is
//                                              this server's /SecretServer/ (404 under /SecretServer/)
// Tokens issued either way open its secrets.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataFile = app.Configuration["DataFile"] ?? Path.Combine(app.Environment.ContentRootPath, "data.json");
var tokens = new ConcurrentDictionary<string, DateTime>();

JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;

async Task<string?> SignIn(HttpRequest request, int lifetimeSeconds)
{
    var form = await request.ReadFormAsync();
    bool known = Data()["users"]!.AsArray().Any(u => (string?)u!["username"] == form["username"] && (string?)u["password"] == form["password"]);
    if (!known)
        return null;
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.UtcNow.AddSeconds(lifetimeSeconds);
    return token;
}

bool Authorized(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var expiry) && DateTime.UtcNow < expiry;
}

JsonNode? Secret(int id) => Data()["secrets"]!.AsArray().FirstOrDefault(s => (int)s!["id"]! == id);

app.MapPost("/SecretServer/oauth2/token", async (HttpRequest request) =>
    await SignIn(request, 1200) is string token
        ? Results.Json(new { access_token = token, token_type = "bearer", expires_in = 1200, refresh_token = Guid.NewGuid().ToString("N") })
        : Results.BadRequest(new { error = "invalid_grant" }));

app.MapPost("/platform/token", async (HttpRequest request) =>
    await SignIn(request, 3600) is string token
        ? Results.Json(new { access_token = token, expires_in = 3600, vault_url = $"{request.Scheme}://{request.Host}/SecretServer/" })
        : Results.Unauthorized());

app.MapGet("/SecretServer/api/v1/secrets/{id:int}", (int id, HttpRequest request) =>
{
    if (!Authorized(request))
        return Results.Unauthorized();
    if (Secret(id) is not JsonNode secret)
        return Results.NotFound();
    var items = secret["items"]!.AsArray().Select(i => new { fieldName = (string?)i!["fieldName"], slug = (string?)i["slug"], itemValue = (string?)i["itemValue"], isFile = (bool?)i["isFile"] ?? false });
    return Results.Json(new { id, name = (string?)secret["name"], items });
});

app.MapGet("/SecretServer/api/v1/secrets/{id:int}/fields/{slug}", (int id, string slug, HttpRequest request) =>
{
    if (!Authorized(request))
        return Results.Unauthorized();
    var item = Secret(id)?["items"]!.AsArray().FirstOrDefault(i => (string?)i!["slug"] == slug);
    if (item is null)
        return Results.NotFound();
    return Results.Text((string?)(item["fileContent"] ?? item["itemValue"]));
});

app.Run();
