// Stand-in for the ONYX service: the web app that ONYX Desktop shows (over HTTPS, with a
// self-signed certificate made at start) and the activity functions that ONYX Activity posts to
// (over plain HTTP, and over HTTPS for the web app's own calls). Bound to 127.0.0.1 only; all
// state is kept in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var httpsPort = int.Parse(Environment.GetEnvironmentVariable("ONYX_SERVICE_HTTPS_PORT") ?? "8443");
var httpPort = int.Parse(Environment.GetEnvironmentVariable("ONYX_SERVICE_HTTP_PORT") ?? "8080");
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(Certificate()));
    kestrel.Listen(IPAddress.Loopback, httpPort);
});
var app = builder.Build();
var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.html"));
var tokens = new ConcurrentDictionary<string, Pairing>();
var served = new ConcurrentQueue<string>();
// Hashes of tokens that asked to publish before they were confirmed: the pairings to confirm.
var pending = new ConcurrentDictionary<string, DateTime>();

IResult Page(HttpContext context)
{
    served.Enqueue(context.Request.Path + context.Request.QueryString);
    return Results.Content(page, "text/html");
}
app.MapGet("/", Page);
app.MapGet("/app/{**path}", Page);
app.MapGet("/login/", Page);
app.MapGet("/invite/{**path}", Page);
// The pages served, in order, for a check.
app.MapGet("/served", () => served.ToArray());

var functions = app.MapGroup("/functions/v1/activity");
functions.MapPost("/publish", async (HttpContext context) =>
{
    if (Authorized(context) is not { } pairing) return Results.Unauthorized();
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    string? Text(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    var activity = new Activity(Text("name"), Text("key"), Text("started_at"), null);
    lock (pairing)
    {
        if (Text("artwork") is { } artwork && activity.Key is not null) pairing.Artwork[activity.Key] = Hash(artwork);
        pairing.Current = activity with { ArtworkHash = activity.Key is null ? null : pairing.Artwork.GetValueOrDefault(activity.Key) };
        return Results.Json(new { enabled = pairing.Enabled, artwork_hash = pairing.Current.ArtworkHash });
    }
});
functions.MapPost("/disconnect", (HttpContext context) =>
{
    if (Authorized(context) is not { } pairing) return Results.Unauthorized();
    lock (pairing) { pairing.Revoked = true; pairing.Current = null; }
    return Results.Json(new { });
});
// The web app's side: confirming a pairing code and switching its sharing.
functions.MapPost("/confirm", (HashRequest request) =>
{
    if (!IsHash(request.Hash)) return Results.BadRequest();
    tokens.GetOrAdd(request.Hash!, _ => new()).Confirmed = true;
    return Results.Json(new { confirmed = true });
});
functions.MapPost("/sharing", (HashRequest request) =>
{
    if (!IsHash(request.Hash) || !tokens.TryGetValue(request.Hash!, out var pairing)) return Results.NotFound();
    lock (pairing) pairing.Enabled = request.Enabled ?? pairing.Enabled;
    return Results.Json(new { enabled = pairing.Enabled });
});
functions.MapGet("/pending", () => pending.Where(p => p.Value > DateTime.UtcNow.AddMinutes(-5) && !(tokens.TryGetValue(p.Key, out var t) && t.Confirmed)).Select(p => p.Key));
functions.MapGet("/current", () => tokens.Where(t => t.Value.Confirmed && !t.Value.Revoked && t.Value.Current is not null)
    .Select(t => new { hash = t.Key, enabled = t.Value.Enabled, name = t.Value.Current!.Name, key = t.Value.Current.Key, started_at = t.Value.Current.StartedAt, artwork_hash = t.Value.Current.ArtworkHash }));

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"ONYX service stand-in: web app https://127.0.0.1:{httpsPort}/app/, functions http://127.0.0.1:{httpPort}/functions/v1/activity/"));
app.Run();

// A publish or disconnect is allowed only for a confirmed token that has not been revoked.
Pairing? Authorized(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    var hash = Hash(header["Bearer ".Length..]);
    if (tokens.TryGetValue(hash, out var pairing) && pairing.Confirmed) return pairing.Revoked ? null : pairing;
    pending[hash] = DateTime.UtcNow;
    return null;
}

static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

static bool IsHash(string? text) => text is { Length: 64 } && text.All(Uri.IsHexDigit);

static X509Certificate2 Certificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=messenger.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("messenger.example");
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}

sealed class Pairing
{
    public bool Confirmed;
    public bool Revoked;
    public bool Enabled = true;
    public Activity? Current;
    public readonly Dictionary<string, string> Artwork = [];
}

sealed record Activity(string? Name, string? Key, string? StartedAt, string? ArtworkHash);

sealed record HashRequest(string? Hash, bool? Enabled);
