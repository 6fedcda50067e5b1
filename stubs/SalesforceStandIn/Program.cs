// Stand-in of the Salesforce REST API written for this project (see README.md): answers what DordeTor's
// SalesforceIOManager (MIRODOR) calls, over records kept in the JSON file that the setting RecordsFile names.
// Settings (command line or environment): ClientId, ClientSecret, Username, Password (the password followed
// by the security token), RecordsFile (object name -> list of records), PageSize (query page, default 2000).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var recordsFile = config["RecordsFile"];
var pageSize = config.GetValue("PageSize", 2000);
var store = recordsFile != null && File.Exists(recordsFile) ? JsonNode.Parse(File.ReadAllText(recordsFile)).AsObject() : new JsonObject();
// Tokens live as long as the process and are never revoked, unlike Salesforce sessions, which
// expire after a period without use.
var tokens = new ConcurrentDictionary<string, bool>();
var cursors = new ConcurrentDictionary<string, List<JsonObject>>();
// Only one shape of SOQL is understood here: a field list, one object, a lower bound on
// LastModifiedDate and at most one "!= null" test, and any other query gets MALFORMED_QUERY, where
// Salesforce runs any valid SOQL.
var soql = new Regex(@"^\s*SELECT\s+(?<fields>.+?)\s+FROM\s+(?<type>\w+)\s+WHERE\s+LastModifiedDate\s*>\s*(?<after>\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?(Z|[+-]\d\d:?\d\d))(\s+AND\s+(?<notNull>\w+)\s*!=\s*null)?\s*$",
    RegexOptions.IgnoreCase);

IResult Error(int status, string errorCode, string message) => Results.Json(new[] { new { message, errorCode } }, statusCode: status);
IResult OauthError(string error, string description) => Results.Json(new { error, error_description = description }, statusCode: 400);
bool Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring(7));
}
IResult InvalidSession() => Error(401, "INVALID_SESSION_ID", "Session expired or invalid");
DateTimeOffset ParseDate(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
string KeyOf(JsonNode value) => value is JsonValue v && v.TryGetValue<string>(out var s) ? s : value?.ToJsonString();
object Failure(string statusCode, string message) => new { statusCode, message, fields = Array.Empty<string>() };

IResult Page(string version, string cursor, int offset)
{
    var rows = cursors[cursor];
    var done = offset + pageSize >= rows.Count;
    var page = new JsonObject { ["totalSize"] = rows.Count, ["done"] = done };
    if (!done) page["nextRecordsUrl"] = $"/services/data/{version}/query/{cursor}-{offset + pageSize}";
    page["records"] = new JsonArray(rows.Skip(offset).Take(pageSize).Select(r => r.DeepClone()).ToArray());
    return Results.Json(page);
}

app.MapPost("/services/oauth2/token", (HttpRequest request) =>
{
    var q = request.Query;
    // The credentials are read only from the query string, while Salesforce also takes them from a
    // form-encoded body.
    if (q["grant_type"] != "password") return OauthError("unsupported_grant_type", "grant type not supported");
    if (q["client_id"] != config["ClientId"]) return OauthError("invalid_client_id", "client identifier invalid");
    if (q["client_secret"] != config["ClientSecret"]) return OauthError("invalid_client", "invalid client credentials");
    if (q["username"] != config["Username"] || q["password"] != config["Password"]) return OauthError("invalid_grant", "authentication failure");
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Json(new
    {
        access_token = token,
        instance_url = $"{request.Scheme}://{request.Host}",
        token_type = "Bearer",
        issued_at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
    });
});

app.MapGet("/services/data/{version}/query", (string version, string q, HttpRequest request) =>
{
    if (!Authorized(request)) return InvalidSession();
    var m = soql.Match(q ?? "");
    if (!m.Success) return Error(400, "MALFORMED_QUERY", $"unexpected query: {q}");
    var type = m.Groups["type"].Value;
    var after = ParseDate(m.Groups["after"].Value);
    var fields = m.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();
    var notNull = m.Groups["notNull"].Success ? m.Groups["notNull"].Value : null;
    List<JsonObject> rows;
    lock (store)
    {
        rows = (store[type] as JsonArray ?? new JsonArray()).Select(n => n.AsObject())
            .Where(r => r["LastModifiedDate"] != null && ParseDate(r["LastModifiedDate"].GetValue<string>()) > after && (notNull == null || r[notNull] != null))
            .Select(r =>
            {
                var row = new JsonObject { ["attributes"] = new JsonObject { ["type"] = type, ["url"] = $"/services/data/{version}/sobjects/{type}/{r["Id"]}" } };
                // Field names match JSON keys case-sensitively, and a field a record lacks comes
                // back as null, where Salesforce ignores case and refuses an unknown field with
                // INVALID_FIELD.
                foreach (var f in fields) row[f] = r[f]?.DeepClone();
                return row;
            }).ToList();
    }
    var cursor = "01g" + Guid.NewGuid().ToString("N").Substring(0, 15);
    cursors[cursor] = rows;
    return Page(version, cursor, 0);
});

app.MapGet("/services/data/{version}/query/{locator}", (string version, string locator, HttpRequest request) =>
{
    if (!Authorized(request)) return InvalidSession();
    var dash = locator.LastIndexOf('-');
    if (dash < 0 || !cursors.ContainsKey(locator.Substring(0, dash)) || !int.TryParse(locator.Substring(dash + 1), out var offset))
        return Error(400, "INVALID_QUERY_LOCATOR", "invalid query locator");
    return Page(version, locator.Substring(0, dash), offset);
});

app.MapPatch("/services/data/{version}/composite/sobjects/{type}/{keyField}", async (string type, string keyField, HttpRequest request) =>
{
    if (!Authorized(request)) return InvalidSession();
    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    var allOrNone = body["allOrNone"]?.GetValue<bool>() ?? false;
    var records = body["records"].AsArray().Select(n => n.AsObject()).ToList();
    if (records.Count > 200) return Error(400, "EXCEEDED_ID_LIMIT", "record limit reached. cannot submit more than 200 records into this call");
    var failures = records.Select(r =>
        r["attributes"]?["type"]?.GetValue<string>() != type ? Failure("INVALID_TYPE", $"sObject type in attributes does not match {type}")
        : r[keyField] == null ? Failure("MISSING_ARGUMENT", $"{keyField} not specified")
        : null).ToList();
    var rollBack = allOrNone && failures.Any(f => f != null);
    var results = new List<object>();
    lock (store)
    {
        if (store[type] is not JsonArray held) store[type] = held = new JsonArray();
        for (var i = 0; i < records.Count; i++)
        {
            if (failures[i] != null || rollBack)
            {
                var failure = failures[i] ?? Failure("ALL_OR_NONE_OPERATION_ROLLED_BACK", "Record rolled back because not all records were valid and the request was using AllOrNone header");
                results.Add(new { id = (string)null, success = false, errors = new[] { failure }, created = false });
                continue;
            }
            var key = KeyOf(records[i][keyField]);
            var target = held.Select(n => n.AsObject()).FirstOrDefault(r => KeyOf(r[keyField]) == key);
            var created = target == null;
            if (created)
            {
                target = new JsonObject { ["Id"] = "a0" + Guid.NewGuid().ToString("N").Substring(0, 16) };
                held.Add(target);
            }
            foreach (var (name, value) in records[i].Where(p => p.Key != "attributes")) target[name] = value?.DeepClone();
            target["LastModifiedDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff+0000", CultureInfo.InvariantCulture);
            results.Add(new { id = target["Id"].GetValue<string>(), success = true, errors = Array.Empty<object>(), created });
        }
        if (recordsFile != null)
            File.WriteAllText(recordsFile, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
    return Results.Json(results);
});

app.Run();
