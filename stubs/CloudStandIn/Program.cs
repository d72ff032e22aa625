// Small working replacement of the cloud services the sync code calls: Google Drive v3, the Microsoft
// Graph app folder, Dropbox and the CloudKit web services, with a plain sign-in stand-in (authorize
// pages that approve at once, or refuse; token endpoints). Only what the four sync helpers send.
// Requests arrive as /<original host>/<path> (the device routes the cloud hosts so); files are kept
// in a folder. Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:8090
//   [--Folder DIR (cloud-data)] [--TokenSeconds N (3600)] [--Refuse true]
// POST /standin?refuse=true|false&tokenSeconds=N&recordError=CODE changes the settings while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var folder = Path.GetFullPath(app.Configuration["Folder"] ?? "cloud-data");
int tokenSeconds = int.Parse(app.Configuration["TokenSeconds"] ?? "3600");
bool refuse = app.Configuration["Refuse"] == "true";
string recordError = null; // a CloudKit serverErrorCode that records/modify answers for each record
var codes = new ConcurrentDictionary<string, string>(); // issued sign-in code -> PKCE challenge
var sessions = new ConcurrentDictionary<string, (string Name, JsonNode Info, byte[] Data)>();
var gate = new object();
const string Account = "standin@example.com";

app.MapPost("/standin", (HttpRequest r) => {
	if (r.Query.ContainsKey("refuse")) refuse = r.Query["refuse"] == "true";
	if (r.Query.ContainsKey("tokenSeconds")) tokenSeconds = int.Parse(r.Query["tokenSeconds"]);
	if (r.Query.ContainsKey("recordError")) recordError = r.Query["recordError"] is { Count: > 0 } e && e != "" ? e.ToString() : null;
	return Results.Ok();
});

app.Map("/{host}/{**path}", async (HttpContext ctx, string host, string path) => {
	var r = ctx.Request;
	path = "/" + path;
	IResult result;
	try {
		result = host switch {
			_ when path.EndsWith("/token") => await Token(r, host == "login.microsoftonline.com"),
			"accounts.google.com" or "login.microsoftonline.com" or "www.dropbox.com" => Authorize(r),
			"www.googleapis.com" => await Drive(r, path),
			"graph.microsoft.com" => await Graph(r, path),
			"api.dropboxapi.com" or "content.dropboxapi.com" => await Dropbox(r, path),
			"api.apple-cloudkit.com" or "cvws.icloud-content.com" => await CloudKit(r, path),
			_ => Results.NotFound(),
		};
	}
	catch (Exception e) when (e is JsonException or FormatException or InvalidDataException or KeyNotFoundException) {
		result = Results.BadRequest(e.Message);
	}
	await result.ExecuteAsync(ctx);
	Console.WriteLine($"{r.Method} {host}{path}{r.QueryString} -> {ctx.Response.StatusCode}");
});

app.Run();

// ---- sign-in ----

IResult Authorize(HttpRequest r)
{
	var redirect = r.Query["redirect_uri"].ToString();
	if (redirect == "")
		return Results.BadRequest("redirect_uri missing");
	var sep = redirect.Contains('?') ? '&' : '?';
	if (refuse || r.Query["refuse"] == "1")
		return Results.Redirect($"{redirect}{sep}error=access_denied&error_description=The+user+denied+access");
	var code = "code." + Guid.NewGuid().ToString("N");
	codes[code] = r.Query["code_challenge"].ToString();
	// OAuth servers must send back any state parameter, but this redirect carries only the code,
	// and client_id and scope are never checked.
	return Results.Redirect($"{redirect}{sep}code={code}");
}

async Task<IResult> Token(HttpRequest r, bool graph)
{
	var form = await r.ReadFormAsync();
	var grant = form["grant_type"].ToString();
	// Any refresh token beginning with rt. is accepted. A code passes when no challenge came with
	// it or when the challenge matches the S256 hash of the verifier. Unlike a real token
	// endpoint, client_id and redirect_uri are not compared.
	bool ok = grant == "refresh_token" ? form["refresh_token"].ToString().StartsWith("rt.")
		: grant == "authorization_code" && codes.TryRemove(form["code"].ToString(), out var challenge)
			&& (challenge == "" || challenge == Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(form["code_verifier"].ToString()))));
	Console.WriteLine($"token: {grant} {(ok ? "granted" : "refused")}");
	if (!ok)
		return Results.Json(new { error = "invalid_grant", error_description = "The code or refresh token is not valid." }, statusCode: 400);
	var body = new JsonObject {
		["access_token"] = $"at.{DateTimeOffset.UtcNow.AddSeconds(tokenSeconds).ToUnixTimeSeconds()}.{Guid.NewGuid():N}",
		["token_type"] = "Bearer",
		["expires_in"] = tokenSeconds,
	};
	// Google and Dropbox give a refresh token only with the code; Microsoft gives a new one each time.
	if (grant == "authorization_code" || graph)
		body["refresh_token"] = "rt." + Guid.NewGuid().ToString("N");
	if (graph) {
		var claims = new JsonObject { ["preferred_username"] = Account, ["name"] = "Stand-in", ["tid"] = "9188040d-6c67-4c5b-b112-36a304b66dad" };
		// The id token is unsigned (alg none), where Microsoft signs its tokens, so only its
		// claims are of use.
		body["id_token"] = Base64Url("{\"alg\":\"none\"}"u8.ToArray()) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";
	}
	return Results.Json(body);
}

// Null when the bearer token is good, else "expired" or "invalid".
string CheckToken(HttpRequest r)
{
	var parts = r.Headers.Authorization.ToString().Split('.');
	if (parts.Length != 3 || parts[0] != "Bearer at" || !long.TryParse(parts[1], out var expires))
		return "invalid";
	return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : "expired";
}

// ---- Google Drive v3 ----

async Task<IResult> Drive(HttpRequest r, string path)
{
	if (CheckToken(r) != null)
		return Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.",
			errors = new[] { new { domain = "global", reason = "authError", message = "Invalid Credentials" } } } }, statusCode: 401);
	var files = Load("drive");
	if (path == "/drive/v3/about")
		return Results.Json(new { user = new { emailAddress = Account, displayName = "Stand-in" } });
	if (path == "/drive/v3/files" && r.Method == "GET") {
		var q = r.Query["q"].ToString();
		// Only name=, mimeType= and in-parents terms are read, and every name= term counts as an
		// alternative whatever operators join them, where Drive evaluates the whole query; the
		// fields parameter is ignored too, so all stored metadata comes back.
		var names = Regex.Matches(q, @"name='([^']*)'").Select(m => m.Groups[1].Value).ToList();
		var mime = Regex.Match(q, @"mimeType='([^']*)'");
		var parent = Regex.Match(q, @"'([^']*)' in parents");
		var found = files.Select(f => f.Value).Where(f => (names.Count == 0 || names.Contains((string)f["name"]))
			&& (!mime.Success || (string)f["mimeType"] == mime.Groups[1].Value)
			&& (!parent.Success || f["parents"]?.AsArray().Any(p => (string)p == parent.Groups[1].Value) == true));
		return Results.Json(new { files = found });
	}
	if (path == "/drive/v3/files" && r.Method == "POST") {
		var file = JsonNode.Parse(await ReadBody(r)).AsObject();
		file["id"] = Guid.NewGuid().ToString("N");
		Save("drive", file["id"].ToString(), file, null);
		return Results.Json(file);
	}
	var m = Regex.Match(path, @"^(/upload)?/drive/v3/files/?([^/]*)$");
	if (!m.Success)
		return DriveError(404, "notFound");
	string id = m.Groups[2].Value;
	if (id != "" && !files.ContainsKey(id))
		return DriveError(404, "notFound");
	if (!m.Groups[1].Success)
		return r.Query["alt"] == "media" ? Results.File(File.ReadAllBytes(Path.Combine(folder, "drive", id)), "application/octet-stream") : Results.Json(files[id]);
	// Upload: multipart is metadata then media; media is the bytes alone.
	JsonObject meta = null;
	byte[] data;
	if (r.Query["uploadType"] == "multipart") {
		var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).Value, r.Body);
		meta = JsonNode.Parse(await ReadBody((await reader.ReadNextSectionAsync()).Body)).AsObject();
		data = await ReadBody((await reader.ReadNextSectionAsync()).Body);
	}
	else
		data = await ReadBody(r.Body);
	var target = id == "" ? new JsonObject { ["id"] = Guid.NewGuid().ToString("N") } : files[id];
	// Drive clears a property that is sent as null; here the null is stored as a value.
	foreach (var p in meta ?? [])
		if (p.Key == "properties" && target["properties"] is JsonObject old)
			foreach (var prop in p.Value.AsObject())
				old[prop.Key] = prop.Value?.DeepClone();
		else
			target[p.Key] = p.Value?.DeepClone();
	Save("drive", target["id"].ToString(), target, data);
	return Results.Json(target);
}

IResult DriveError(int code, string reason) =>
	Results.Json(new { error = new { code, message = reason, errors = new[] { new { domain = "global", reason, message = reason } } } }, statusCode: code);

// ---- Microsoft Graph: the app folder ----

async Task<IResult> Graph(HttpRequest r, string path)
{
	var session = Regex.Match(path, "^/standin/upload/(.+)$");
	if (session.Success)
		return await UploadRange(r, session.Groups[1].Value);
	if (CheckToken(r) is { } bad)
		return GraphError(401, "InvalidAuthenticationToken", bad == "expired" ? "Lifetime validation failed, the token is expired." : "IDX14100: JWT is not well formed.");
	var m = Regex.Match(path, "^/v1.0/me/drive/special/approot(?::/([^:/]+):(/content|/createUploadSession)?)?$");
	if (!m.Success)
		return GraphError(400, "invalidRequest", "Invalid request");
	if (!m.Groups[1].Success)
		return Results.Json(new { id = "approot", name = "SubTotal", folder = new { childCount = Load("graph").Count } });
	var name = m.Groups[1].Value;
	var items = Load("graph");
	switch (r.Method, m.Groups[2].Value) {
		case ("GET", ""):
			return items.TryGetValue(name, out var item) ? Results.Json(item) : GraphError(404, "itemNotFound", "The resource could not be found.");
		case ("GET", "/content"):
			return items.ContainsKey(name) ? Results.File(File.ReadAllBytes(Path.Combine(folder, "graph", name)), "application/octet-stream")
				: GraphError(404, "itemNotFound", "The resource could not be found.");
		case ("PUT", "/content"):
			return Results.Json(SaveItem(name, null, await ReadBody(r.Body)), statusCode: 201);
		case ("POST", "/createUploadSession"):
			var body = JsonNode.Parse(await ReadBody(r));
			var id = Guid.NewGuid().ToString("N");
			sessions[id] = (name, body?["item"]?["fileSystemInfo"]?.DeepClone(), null);
			return Results.Json(new { uploadUrl = "https://graph.microsoft.com/standin/upload/" + id, expirationDateTime = DateTimeOffset.UtcNow.AddHours(1) });
	}
	return GraphError(405, "invalidRequest", "Method not allowed");
}

async Task<IResult> UploadRange(HttpRequest r, string id)
{
	if (!sessions.TryGetValue(id, out var s))
		return GraphError(404, "itemNotFound", "Upload session not found");
	// Fragments of any size are accepted in any order, where Graph requires each one but the last
	// to be a multiple of 320 KiB; the expiration time given out is never enforced.
	var range = ContentRangeHeaderValue.Parse(r.Headers.ContentRange.ToString());
	var data = s.Data ?? new byte[range.Length.Value];
	var chunk = await ReadBody(r.Body);
	if (data.Length != range.Length || range.From + chunk.Length > data.Length)
		return GraphError(416, "invalidRange", "The range does not fit");
	chunk.CopyTo(data, (int)range.From.Value);
	sessions[id] = (s.Name, s.Info, data);
	if (range.To + 1 < range.Length)
		return Results.Json(new { nextExpectedRanges = new[] { $"{range.To + 1}-" } }, statusCode: 202);
	sessions.TryRemove(id, out _);
	return Results.Json(SaveItem(s.Name, s.Info, data), statusCode: 201);
}

JsonObject SaveItem(string name, JsonNode info, byte[] data)
{
	var now = DateTimeOffset.UtcNow.ToString("o");
	var item = new JsonObject {
		["id"] = name, ["name"] = name, ["size"] = data.Length, ["lastModifiedDateTime"] = now,
		["fileSystemInfo"] = info ?? new JsonObject { ["lastModifiedDateTime"] = now },
	};
	Save("graph", name, item, data);
	return item;
}

IResult GraphError(int status, string code, string message) =>
	Results.Json(new { error = new { code, message } }, statusCode: status);

// ---- Dropbox ----

async Task<IResult> Dropbox(HttpRequest r, string path)
{
	if (CheckToken(r) is { } bad)
		return Results.Json(new JsonObject { ["error_summary"] = $"{bad}_access_token/", ["error"] = new JsonObject { [".tag"] = $"{bad}_access_token" } }, statusCode: 401);
	if (path == "/2/users/get_current_account")
		return Results.Json(new { account_id = "dbid:standin", email = Account, name = new { display_name = "Stand-in" } });
	var arg = JsonNode.Parse(r.Query.ContainsKey("arg") ? r.Query["arg"].ToString() : Encoding.UTF8.GetString(await ReadBody(r.Body)));
	// Files are keyed by their lowercased name alone, so equal names in different folders share
	// one entry, unlike Dropbox, which keys on the whole path.
	var key = Path.GetFileName(arg["path"].ToString().ToLowerInvariant());
	var files = Load("dropbox");
	files.TryGetValue(key, out var meta);
	switch (path) {
		case "/2/files/get_metadata" when meta != null:
			return Results.Json(meta);
		case "/2/files/download" when meta != null:
			r.HttpContext.Response.Headers["Dropbox-API-Result"] = meta.ToJsonString();
			return Results.File(File.ReadAllBytes(Path.Combine(folder, "dropbox", key)), "application/octet-stream");
		// The mode argument is ignored and an upload always overwrites, where Dropbox's default
		// add mode answers a path conflict for an existing file.
		case "/2/files/upload":
			var data = await ReadBody(r.Body);
			var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			meta = new JsonObject {
				[".tag"] = "file", ["name"] = Path.GetFileName(arg["path"].ToString()), ["path_display"] = arg["path"].ToString(), ["id"] = "id:" + key,
				["client_modified"] = arg["client_modified"]?.ToString() ?? now, ["server_modified"] = now, ["size"] = data.Length,
			};
			Save("dropbox", key, meta, data);
			return Results.Json(meta);
		case "/2/files/get_metadata" or "/2/files/download":
			return Results.Json(new JsonObject { ["error_summary"] = "path/not_found/", ["error"] = new JsonObject { [".tag"] = "path", ["path"] = new JsonObject { [".tag"] = "not_found" } } }, statusCode: 409);
	}
	return Results.NotFound();
}

// ---- CloudKit web services (private database) and its asset host ----

async Task<IResult> CloudKit(HttpRequest r, string path)
{
	var asset = Regex.Match(path, "^/standin/(upload|download)/([0-9a-f]+)$");
	if (asset.Success && asset.Groups[1].Value == "download")
		return Results.File(File.ReadAllBytes(Path.Combine(folder, "assets", asset.Groups[2].Value)), "application/octet-stream");
	if (asset.Success) {
		var data = await ReadBody(r.Body);
		Save("assets", asset.Groups[2].Value, null, data);
		return Results.Json(new { singleFile = new { fileChecksum = Convert.ToBase64String(SHA256.HashData(data)), size = data.Length,
			receipt = asset.Groups[2].Value, wrappingKey = "", referenceChecksum = "" } });
	}
	var login = Regex.Match(path, "^/standin/signin/([^/]+)$");
	if (login.Success) {
		var callback = $"cloudkit-{login.Groups[1].Value.ToLowerInvariant()}://redirect";
		return Results.Redirect(refuse || r.Query["refuse"] == "1" ? callback + "?error=access_denied" : $"{callback}?ckWebAuthToken=ck.{Guid.NewGuid():N}");
	}
	var m = Regex.Match(path, "^/database/1/([^/]+)/[^/]+/private/(records/lookup|records/modify|assets/upload)$");
	if (!m.Success)
		return Results.Json(new { serverErrorCode = "BAD_REQUEST", reason = "unknown request" }, statusCode: 400);
	if (!r.Query["ckWebAuthToken"].ToString().StartsWith("ck."))
		return Results.Json(new { uuid = Guid.NewGuid(), serverErrorCode = "AUTHENTICATION_REQUIRED", reason = "request needs authorization",
			redirectURL = $"https://api.apple-cloudkit.com/standin/signin/{m.Groups[1].Value}" }, statusCode: 421);
	var body = JsonNode.Parse(await ReadBody(r));
	var records = Load("records");
	var answer = new JsonArray();
	switch (m.Groups[2].Value) {
		case "records/lookup":
			foreach (var name in body["records"].AsArray().Select(x => x["recordName"].ToString()))
				if (records.TryGetValue(name, out var record)) {
					if (record["fields"]?["data"]?["value"] is JsonObject value)
						value["downloadURL"] = $"https://cvws.icloud-content.com/standin/download/{value["receipt"]}";
					answer.Add(record);
				}
				else
					answer.Add(new JsonObject { ["recordName"] = name, ["reason"] = "Record not found", ["serverErrorCode"] = "NOT_FOUND" });
			break;
		case "records/modify":
			foreach (var op in body["operations"].AsArray()) {
				var record = op["record"].DeepClone().AsObject();
				if (recordError != null) {
					answer.Add(new JsonObject { ["recordName"] = record["recordName"]?.ToString(), ["reason"] = "refused by the stand-in", ["serverErrorCode"] = recordError });
					continue;
				}
				// operationType and the recordChangeTag that was sent are not checked, so every
				// operation saves the record and none fails with CONFLICT as CloudKit does for a
				// stale tag; a new tag is made each time.
				record["recordChangeTag"] = Guid.NewGuid().ToString("N")[..8];
				Save("records", record["recordName"].ToString(), record, null);
				answer.Add(record.DeepClone());
			}
			break;
		default:
			return Results.Json(new { tokens = body["tokens"].AsArray().Select(t => new { recordName = t["recordName"]?.ToString(), fieldName = t["fieldName"]?.ToString(),
				url = $"https://cvws.icloud-content.com/standin/upload/{Guid.NewGuid():N}" }) });
	}
	return Results.Json(new { records = answer });
}

// ---- storage: <folder>/<area>.json holds the metadata by key, <folder>/<area>/<key> the bytes ----

Dictionary<string, JsonObject> Load(string area)
{
	lock (gate) {
		var file = Path.Combine(folder, area + ".json");
		return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonObject>>(File.ReadAllText(file)) : new();
	}
}

void Save(string area, string key, JsonObject meta, byte[] data)
{
	key = Path.GetFileName(key);
	lock (gate) {
		Directory.CreateDirectory(folder);
		if (data != null)
			File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, area)).FullName, key), data);
		if (meta != null) {
			var all = Load(area);
			all[key] = meta.DeepClone().AsObject();
			File.WriteAllText(Path.Combine(folder, area + ".json"), JsonSerializer.Serialize(all));
		}
	}
}

static async Task<byte[]> ReadBody(object source)
{
	var stream = source is HttpRequest r ? r.Body : (Stream)source;
	using var buffer = new MemoryStream();
	await stream.CopyToAsync(buffer);
	return buffer.ToArray();
}

static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
