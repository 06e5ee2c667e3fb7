// Stand-in for the Astrid server, which isn't on this machine: a small in-memory program that answers the calls
// Astrid.Tray's ApiClient makes, in the shapes the tray reads. Lines typed on its console stand in for what the
// real server does by itself (token, nudge, water, goal, accountant, lock, unlock, sign-out, language).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // every request logged would bury the console
var app = builder.Build();
var users = new Dictionary<string, User>();
var tokens = new Dictionary<string, User>();
var codes = new Dictionary<string, (string Code, DateTime Until)>();
var docs = new List<Doc>();
long nextId = 1;

// One call (or console line) at a time, so the plain collections above need no locks of their own. The event
// streams stay open for days, so they only pass through it to be let in.
var one = new SemaphoreSlim(1);
app.Use(async (c, next) =>
{
    var path = c.Request.Path.Value ?? "";
    await one.WaitAsync();
    try
    {
        if (path.StartsWith("/api/") && path is not ("/api/auth/request-code" or "/api/auth/verify"))
        {
            var header = c.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : "";
            if (!tokens.TryGetValue(token, out var u) || u.Locked)
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new { error = u is null ? "signed-out" : "locked" });
                return;
            }
            c.Items["u"] = u;
            c.Items["t"] = token;
        }
        if (path != "/api/events")
        {
            await next();
            return;
        }
    }
    finally { one.Release(); }
    await next();
});

app.MapPost("/api/auth/request-code", (SignIn b) =>
{
    var email = Norm(b.Email);
    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Err(400, "That isn't an email address.");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    codes[email] = (code, DateTime.UtcNow.AddMinutes(10));
    Console.WriteLine($"mail to {email}: your Astrid code is {code}");
    return Results.Ok();
});

app.MapPost("/api/auth/verify", (SignIn b) =>
{
    var email = Norm(b.Email);
    if (!codes.TryGetValue(email, out var sent) || sent.Code != b.Code?.Trim() || sent.Until < DateTime.UtcNow)
        return Err(400, "That code is wrong or has expired.");
    codes.Remove(email);
    return Results.Json(new { token = NewToken(email) });
});

app.MapPost("/api/auth/sign-out", (HttpContext c) =>
{
    var token = (string)c.Items["t"]!;
    tokens.Remove(token);
    Close(Me(c), token);
    return Results.Ok();
});

app.MapGet("/api/me", (HttpContext c) => Results.Json(new { user = new { id = Me(c).Id, isOwner = Me(c).IsOwner }, language = Me(c).Language }));

app.MapGet("/api/events", async (HttpContext c) =>
{
    var u = Me(c);
    var events = Channel.CreateUnbounded<string>();
    u.Streams[events] = (string)c.Items["t"]!;
    c.Response.ContentType = "text/event-stream";
    try
    {
        await c.Response.StartAsync();
        await c.Response.Body.FlushAsync(); // the headers go now, so the tray knows it is connected
        await foreach (var e in events.Reader.ReadAllAsync(c.RequestAborted))
        {
            await c.Response.WriteAsync(e);
            await c.Response.Body.FlushAsync();
        }
    }
    catch (OperationCanceledException) { }
    finally { u.Streams.TryRemove(events, out _); }
});

app.MapPost("/api/documents", async (HttpContext c) =>
{
    var u = Me(c);
    var form = await c.Request.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Err(400, "No file in the upload.");
    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    var bytes = content.ToArray();
    if (!Readable(bytes))
        return Results.Json(new { documents = new[] { new { status = "rejected", error = $"{file.FileName} isn't a PDF, photo, Word or Excel file." } } });

    var hash = Convert.ToHexString(SHA256.HashData(bytes));
    var earlier = docs.Find(d => d.Hash == hash && d.Status != "ignored");
    var path = form["path"].ToString().Replace('\\', '/');
    var folder = path.LastIndexOf('/') is > 0 and var slash ? path[..slash] : null;
    long id = nextId++;
    var doc = new Doc(id, u.Id, earlier is not null ? "ignored" : folder is null ? "needs_review" : "filed", folder,
        form["source"].ToString(), Path.GetFileNameWithoutExtension(file.FileName), file.FileName, file.FileName,
        $"{c.Request.Scheme}://{c.Request.Host}/app/?doc={id}",
        earlier is null ? null : $"The same file as document {earlier.Id} ({earlier.OriginalName}), filed before.") { Hash = hash };
    docs.Add(doc);
    Console.WriteLine($"document {id} from {u.Email}: {doc.OriginalName}, {doc.Status}");
    c.Response.OnCompleted(() => { Send(u, "document", doc); return Task.CompletedTask; });
    return Results.Json(new { documents = new[] { new { id, status = "received" } } });
});

app.MapPost("/api/messages/{id}/reply", (HttpContext c, long id, QuickReply b) =>
{
    var u = Me(c);
    if (!u.Nudges.TryGetValue(id, out var nudge) || nudge.QuickReplies.FirstOrDefault(r => r.Index == b.Index) is not { } reply)
        return Err(404, "No such quick reply.");
    Seen(u, id, b.Via);
    int? minutes = reply.Kind.StartsWith("pvt:") ? int.Parse(reply.Kind[4..]) : null;
    return Results.Json(new
    {
        handled = reply.Kind != "send",
        send = reply.Kind == "send" ? reply.Label : null,
        ack = reply.Kind == "ack" ? $"Got it: {reply.Label}" : null,
        open = minutes is null ? null : "pvt",
        minutes,
    });
});

app.MapPost("/api/nudges/seen", (HttpContext c, SeenBody b) => { Seen(Me(c), b.MessageId, b.How); return Results.Ok(); });
app.MapGet("/api/nudges/unseen", (HttpContext c) => Results.Json(Me(c).Nudges.Values.Where(n => !n.Seen)));

app.MapPost("/api/desktop/presence", (HttpContext c, Presence p) =>
{
    Console.WriteLine($"presence {Me(c).Email}: idle {p.IdleSeconds} s, locked {p.Locked}");
    return Results.Ok();
});

app.MapGet("/api/today", (HttpContext c) => Results.Json(Today(Me(c))));

new Thread(() =>
{
    // Stdin closed or not a terminal just ends the commands; the server keeps serving.
    for (string? line; (line = Console.ReadLine()) != null;)
    {
        if (line.Trim().Length == 0) continue;
        one.Wait();
        try { Command(line.Trim()); }
        catch (Exception e) { Console.WriteLine($"? {e.Message}"); }
        finally { one.Release(); }
    }
}) { IsBackground = true }.Start();

app.Run(app.Configuration["urls"] is null ? "http://localhost:5080" : null);

void Command(string line)
{
    var w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (w[0] == "token")
    {
        Console.WriteLine($"token for {Norm(w[1])}: {NewToken(Norm(w[1]))}");
        return;
    }
    if (w[0] == "accountant")
    {
        var doc = docs.First(d => d.Id == long.Parse(w[1]));
        doc.AccountantStatus = "sent";
        Send(users.Values.First(u => u.Id == doc.ImportedByUserId), "document", doc);
        Console.WriteLine("ok");
        return;
    }

    var parts = w[0] == "nudge" ? line[5..].Split('|', StringSplitOptions.TrimEntries) : w[1..];
    if (!users.TryGetValue(Norm(parts[0]), out var user)) throw new ArgumentException($"no user {parts[0]}");
    switch (w[0])
    {
        case "nudge":
            // "label=ack", "label=send" or "label=pvt:N", comma-separated.
            var replies = parts.Length < 4 ? [] : parts[3].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select((r, i) => new Reply(i, r[..r.LastIndexOf('=')].Trim()) { Kind = r[(r.LastIndexOf('=') + 1)..].Trim() }).ToArray();
            if (replies.FirstOrDefault(r => r.Kind is not ("ack" or "send") && !Regex.IsMatch(r.Kind, @"^pvt:\d+$")) is { } bad)
                throw new ArgumentException($"{bad.Label}: not ack, send or pvt:N");
            var nudge = new Nudge(nextId++, parts[1], parts[2], replies);
            user.Nudges[nudge.MessageId] = nudge;
            Send(user, "nudge", nudge);
            Console.WriteLine($"nudge {nudge.MessageId}");
            return;
        case "water": user.WaterMl += int.Parse(parts[1]); Send(user, "message", Today(user)); break;
        case "goal": user.GoalMl = parts[1] == "none" ? null : int.Parse(parts[1]); Send(user, "message", Today(user)); break;
        case "lock": user.Locked = true; Close(user, null); break;
        case "unlock": user.Locked = false; break;
        case "sign-out":
            foreach (var t in tokens.Where(p => p.Value == user).Select(p => p.Key).ToList()) tokens.Remove(t);
            Close(user, null);
            break;
        case "language": user.Language = parts[1] is "da" or "en" ? parts[1] : throw new ArgumentException("da or en"); break;
        default: throw new ArgumentException("token, nudge, water, goal, accountant, lock, unlock, sign-out or language");
    }
    Console.WriteLine("ok");
}

// A user is made on an address's first sign-in; the first of all owns the house.
string NewToken(string email)
{
    if (!users.TryGetValue(email, out var u)) users[email] = u = new User { Id = nextId++, Email = email, IsOwner = users.Count == 0 };
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    tokens[token] = u;
    return token;
}

void Seen(User u, long id, string? how)
{
    foreach (var n in u.Nudges.Values.Where(n => id == long.MaxValue || n.MessageId == id)) n.Seen = true;
    Send(u, "seen", new { messageId = id, how });
}

static void Send(User u, string name, object data)
{
    var e = $"event: {name}\ndata: {JsonSerializer.Serialize(data, JsonSerializerOptions.Web)}\n\n";
    foreach (var s in u.Streams.Keys) s.Writer.TryWrite(e);
}

/// <summary>Ends the user's open streams (those of one token, or all), so the tray reconnects and hears the 401.</summary>
static void Close(User u, string? token)
{
    foreach (var (s, t) in u.Streams) if (token is null || t == token) s.Writer.TryComplete();
}

/// <summary>By content, not name: PDF, JPEG, PNG, HEIC, old Word/Excel (OLE) and docx/xlsx (zip).</summary>
static bool Readable(byte[] b)
{
    var s = Encoding.Latin1.GetString(b, 0, Math.Min(b.Length, 12));
    return new[] { "%PDF", "\u00FF\u00D8\u00FF", "\u0089PNG", "\u00D0\u00CF\u0011\u00E0", "PK\u0003\u0004" }.Any(m => s.StartsWith(m, StringComparison.Ordinal))
        || s.Length == 12 && s[4..8] == "ftyp" && s[8..] is "heic" or "heix" or "mif1";
}

static object Today(User u) => new { waterMl = u.WaterMl, waterGoalMl = u.GoalMl };
static string Norm(string? email) => email?.Trim().ToLowerInvariant() ?? "";
static IResult Err(int status, string error) => Results.Json(new { error }, statusCode: status);
static User Me(HttpContext c) => (User)c.Items["u"]!;

record SignIn(string? Email, string? Code);
record QuickReply(int Index, string? Via);
record SeenBody(long MessageId, string? How);
record Presence(int IdleSeconds, bool Locked);

// Fields stay out of the JSON: they are the server's own bookkeeping.
record Reply(int Index, string Label) { public string Kind = ""; }
record Nudge(long MessageId, string Title, string Text, Reply[] QuickReplies) { public bool Toast => true; public bool Seen; }
record Doc(long Id, long ImportedByUserId, string Status, string? Folder, string Source, string? Title, string OriginalName,
    string FileName, string WebUrl, string? Error)
{
    public string Mode => "file";
    public string? AccountantStatus { get; set; }
    public bool IsMailCopy => false;
    public string Hash = "";
}

sealed class User
{
    public long Id;
    public string Email = "";
    public bool IsOwner, Locked;
    public string? Language;
    public int WaterMl;
    public int? GoalMl;
    public Dictionary<long, Nudge> Nudges = [];
    public ConcurrentDictionary<Channel<string>, string> Streams = new();
}
