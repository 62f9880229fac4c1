// Stand-in for the Telnerio API and its login server. It answers the calls the plugin makes, working
// from the users, organizations, memories, glossaries and word lists in data.json beside it.
// Start: dotnet run --project stubs/TelnerioServer -- PORT (binds to 127.0.0.1).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
var tokens = new ConcurrentDictionary<string, Token>();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

// Login server: OAuth password grant, for the base client or a client of one of the user's organizations.
app.MapPost("/realms/{realm}/protocol/openid-connect/token", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string email = form["username"].ToString(), client = form["client_id"].ToString();
    var user = data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Password == form["password"]);
    var org = data.Organizations.FirstOrDefault(o => o.Client == client);
    var granted = form["grant_type"] == "password" && user != null && (client == data.BaseClientId || org != null && user.Organizations.Contains(client));
    Log(req, $"{email} via {client}", granted ? "token issued" : "refused");
    if (!granted)
        return Results.Json(new { error = "invalid_grant" }, statusCode: 401);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = new Token(user!, client, org, DateTime.UtcNow.AddSeconds(data.TokenLifetimeSeconds));
    return Results.Json(new { access_token = token, expires_in = data.TokenLifetimeSeconds, token_type = "Bearer" });
});

app.MapGet("/auth/v2/users/self/groups/clients", (HttpRequest req) => WithToken(req, t => data.Organizations
    .Where(o => t.User.Organizations.Contains(o.Client))
    .Select(o => new { organization_name = o.Name, client_name = o.Client })));

// Organization-scoped lists: those of the organization whose client the token was issued for.
app.MapGet("/processing/v2/domains", (HttpRequest req) => WithToken(req, t => new { domains = t.Org?.Domains ?? [] }));
app.MapGet("/vector-search/v1/memories", (HttpRequest req) => WithToken(req, t => new
{
    memories = (t.Org?.Memories ?? []).Select(m => new { memory_id = m.Id, name = m.Name })
}));
app.MapGet("/glossaries/v1/glossary", (HttpRequest req) => WithToken(req, t => new
{
    glossaries = (t.Org?.Glossaries ?? []).Select(g => new { id = g.Id, display_name = g.Name })
}));

app.MapPost("/processing/v2/translate", async (HttpRequest req) =>
{
    var payload = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    return WithToken(req, t => new { segments = Translate(payload, t.Org) }, Describe(payload));
});

// Fallback endpoint: word lists only, no token, memories or glossaries.
app.MapPost("/vcat/translate", async (HttpRequest req) =>
{
    var payload = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    Log(req, "anonymous", Describe(payload));
    return Results.Json(new { segments = Translate(payload, null) });
});

Console.WriteLine($"Telnerio server stand-in listening on http://127.0.0.1:{port}");
app.Run($"http://127.0.0.1:{port}");

IResult WithToken(HttpRequest req, Func<Token, object> answer, string detail = "")
{
    var header = req.Headers.Authorization.ToString();
    tokens.TryGetValue(header.StartsWith("Bearer ") ? header[7..] : "", out var token);
    if (token != null && token.ExpiresAt < DateTime.UtcNow)
        token = null;
    Log(req, token == null ? "no valid token" : $"{token.User.Email} via {token.Client}", detail);
    return token == null ? Results.Json(new { error = "unauthorized" }, statusCode: 401) : Results.Json(answer(token));
}

// An exact match in a selected memory first, else word by word; glossary terms take precedence
// over the word list and unknown words stay as they are.
string[] Translate(JsonObject payload, Organization? org)
{
    string source = (string)payload["source_lang"]!, target = (string)payload["target_lang"]!;
    var tmIds = Ids(payload["tm_ids"]);
    var glossaryIds = Ids(payload["terminology_ids"]);
    var handleXml = (bool?)payload["handle_xml"] ?? false;
    var memories = (org?.Memories ?? []).Where(m => tmIds.Contains(m.Id) && m.SourceLang == source && m.TargetLang == target).ToArray();
    var terms = (org?.Glossaries ?? []).Where(g => glossaryIds.Contains(g.Id) && g.SourceLang == source && g.TargetLang == target)
        .SelectMany(g => g.Terms).ToArray();
    var words = data.Words.GetValueOrDefault($"{source}-{target}") ?? new Dictionary<string, string>();
    // With handle_xml, tags and entities are kept whole; otherwise only words are looked at.
    var pattern = handleXml ? @"<[^>]*>|&\w+;|[\p{L}']+" : @"[\p{L}']+";
    return payload["segments"]!.AsArray().Select(s => (string)s!).Select(text =>
        memories.Select(m => m.Entries.GetValueOrDefault(text)).FirstOrDefault(t => t != null)
        ?? Regex.Replace(text, pattern, m =>
        {
            if (m.Value[0] is '<' or '&')
                return m.Value;
            var key = m.Value.ToLowerInvariant();
            var found = terms.FirstOrDefault(t => t.Key == key).Value ?? words.GetValueOrDefault(key);
            return found == null ? m.Value : char.IsUpper(m.Value[0]) ? char.ToUpper(found[0]) + found[1..] : found;
        })).ToArray();
}

static string[] Ids(JsonNode? node) => node?.AsArray().Select(x => (string)x!).ToArray() ?? [];

// Every field of the payload but the segments' text, which is given as a count.
static string Describe(JsonObject payload)
{
    var copy = payload.DeepClone().AsObject();
    copy["segments"] = $"{payload["segments"]?.AsArray().Count ?? 0} segment(s)";
    return copy.ToJsonString();
}

static void Log(HttpRequest req, string who, string detail) =>
    Console.WriteLine($"{req.Method} {req.Path} [{who}] {detail}");

record Data(string BaseClientId, int TokenLifetimeSeconds, User[] Users, Organization[] Organizations, Dictionary<string, Dictionary<string, string>> Words);
record User(string Email, string Password, string[] Organizations);
record Organization(string Name, string Client, string[] Domains, Memory[] Memories, Glossary[] Glossaries);
record Memory(string Id, string Name, string SourceLang, string TargetLang, Dictionary<string, string> Entries);
record Glossary(string Id, string Name, string SourceLang, string TargetLang, Dictionary<string, string> Terms);
record Token(User User, string Client, Organization? Org, DateTime ExpiresAt);
