// Stand-in for the bank's reporting portal, which can't be reached here. It serves on loopback
// what the library calls: the OAuth token, the report blanks, file upload and queries on sent
// files. One account, taken from the command line:
//   dotnet NbuPortal.dll --urls http://127.0.0.1:PORT --login U --password P
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string login = app.Configuration["login"] ?? "";
string password = app.Configuration["password"] ?? "";
var blanks = JsonSerializer.Deserialize<List<Blank>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "blanks.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
var tokens = new ConcurrentDictionary<string, DateTime>();
var files = new ConcurrentDictionary<string, SentFile>();
const int TokenSeconds = 300;

// The token request carries its parameters in a form-urlencoded body, never in the URL.
app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var q = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    if (q["grant_type"] != "password" || q["client_id"] != "portal")
        return Results.BadRequest(new { error = "unsupported_grant_type" });
    if (login == "" || q["username"] != login || q["password"] != password)
        return Results.BadRequest(new { error = "invalid_grant", error_description = "Bad login or password" });
    string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTime.UtcNow.AddSeconds(TokenSeconds);
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = TokenSeconds });
});

// Every v1/ call needs a bearer token that this server issued and that has not expired.
var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
{
    string header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !tokens.TryGetValue(header.Substring("Bearer ".Length), out var expires) || expires < DateTime.UtcNow)
        return Results.Unauthorized();
    return await next(context);
});

v1.MapGet("/report", () => Results.Json(blanks));

v1.MapPost("/file", async (HttpRequest request) =>
{
    string reportId = request.Query["reportid"].ToString();
    string reportDate = request.Query["reportdate"].ToString();
    if (!blanks.Any(b => b.Id == reportId))
        return Results.BadRequest(new { error = "Unknown reportid " + reportId });
    if (ParseDate(reportDate) == null)
        return Results.BadRequest(new { error = "Bad reportdate " + reportDate });
    if (!request.HasFormContentType)
        return Results.BadRequest(new { error = "multipart/form-data expected" });
    var file = (await request.ReadFormAsync()).Files.GetFile("file");
    if (file == null)
        return Results.BadRequest(new { error = "No part named file" });
    using var data = new MemoryStream();
    await file.CopyToAsync(data);
    string fileId = Guid.NewGuid().ToString();
    files[fileId] = new SentFile(fileId, reportId, reportDate, file.FileName, data.ToArray());
    return Results.Json(new { fileid = fileId });
});

v1.MapGet("/file", (string? fileid, string? after, string? before) =>
{
    IEnumerable<SentFile> found = files.Values;
    if (!string.IsNullOrEmpty(fileid))
        found = found.Where(f => f.FileId == fileid);
    else
    {
        DateTimeOffset? min = ParseDate(after), max = ParseDate(before);
        if ((!string.IsNullOrEmpty(after) && min == null) || (!string.IsNullOrEmpty(before) && max == null))
            return Results.BadRequest(new { error = "Bad date" });
        found = found.Where(f => (min == null || ParseDate(f.ReportDate) >= min) && (max == null || ParseDate(f.ReportDate) <= max));
    }
    return Results.Json(found.Select(f => new { fileid = f.FileId, reportid = f.ReportId, reportdate = f.ReportDate, filename = f.FileName, size = f.Data.Length }));
});

app.Run();

// Takes YYYY-MM-DD or YYYY-MM-DDThh:mm:ss+0000; a date without an offset is taken as UTC.
static DateTimeOffset? ParseDate(string? value) =>
    DateTimeOffset.TryParseExact(value, new[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:sszzz" }, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal, out var date) ? date : null;

record Blank(string Id, string Name);
record SentFile(string FileId, string ReportId, string ReportDate, string FileName, byte[] Data);
