// Stand-in for the FiniteMail server, which can't be had here: a small working replacement that
// serves the API FiniteMail calls. Users and their mailboxes are read from mailbox.json at start
// and held in memory; sessions are random tokens in the "session" cookie.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5080");
var server = builder.Build();

var data = JsonSerializer.Deserialize<MailData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mailbox.json")), JsonSerializerOptions.Web)!;
var sessions = new ConcurrentDictionary<string, User>();
var gate = new object();
var icons = new Dictionary<string, string>
{
    ["INBOX"] = "inbox", ["Sent"] = "sent", ["Drafts"] = "drafts", ["Archive"] = "archive", ["Spam"] = "spam", ["Trash"] = "trash",
};

User? Current(HttpContext c) => c.Request.Cookies["session"] is { } t && sessions.TryGetValue(t, out var u) ? u : null;
IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
IResult SignedOut() => Error(401, "Not signed in.");
Folder? FindFolder(User u, string name) => u.Folders.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

server.MapPost("/api/login", (Login body, HttpContext c) =>
{
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
        return Error(400, "Enter your email and password.");
    var user = data.Users.FirstOrDefault(u => u.Email.Equals(body.Email.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
    if (user == null) return Error(401, "Invalid email or password.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = user;
    c.Response.Cookies.Append("session", token, new CookieOptions { HttpOnly = true, Path = "/" });
    return Results.Json(new { user = user.Email });
});

server.MapGet("/api/session", (HttpContext c) => Current(c) is { } u ? Results.Json(new { user = u.Email }) : SignedOut());

server.MapGet("/api/folders", (HttpContext c) =>
{
    if (Current(c) is not { } user) return SignedOut();
    lock (gate)
        return Results.Json(new
        {
            folders = user.Folders.Select(f => new
            {
                name = f.Name, display = f.Name == "INBOX" ? "Inbox" : f.Name, icon = icons.GetValueOrDefault(f.Name, ""),
                total = f.Messages.Count, unread = f.Messages.Count(m => !m.Seen),
            }).ToList(),
        });
});

server.MapGet("/api/messages", (HttpContext c, string folder, int? limit, string? q) =>
{
    if (Current(c) is not { } user) return SignedOut();
    lock (gate)
        return Results.Json(new
        {
            messages = (FindFolder(user, folder)?.Messages ?? [])
                .Where(m => string.IsNullOrWhiteSpace(q) || m.Matches(q.Trim()))
                .OrderByDescending(m => DateTimeOffset.Parse(m.Date)).Take(limit ?? 50)
                .Select(m => new
                {
                    uid = m.Uid, from = m.From, subject = m.Subject, preview = m.Preview(), date = m.Date,
                    seen = m.Seen, flagged = m.Flagged, attachments = m.Attachments,
                }).ToList(),
        });
});

server.MapGet("/api/message", (HttpContext c, string folder, string uid) =>
{
    if (Current(c) is not { } user) return SignedOut();
    lock (gate)
    {
        var m = FindFolder(user, folder)?.Messages.FirstOrDefault(x => x.Uid == uid);
        if (m == null) return Error(404, "No such message.");
        m.Seen = true;
        return Results.Json(new { uid = m.Uid, from = m.From, to = m.To, subject = m.Subject, date = m.Date, text = m.Text, html = m.Html });
    }
});

server.MapPost("/api/send", (Outgoing body, HttpContext c) =>
{
    if (Current(c) is not { } user) return SignedOut();
    var to = (body.To ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (to.Length == 0) return Error(400, "Add a recipient.");
    var date = DateTimeOffset.Now.ToString("o");
    Message Copy(bool seen) => new()
    {
        Uid = Guid.NewGuid().ToString("N"), From = [new(user.Name, user.Email)], To = to.Select(a => new Address("", a)).ToList(),
        Subject = body.Subject ?? "", Date = date, Text = body.Body ?? "", Html = body.Html ?? "", Seen = seen,
    };
    lock (gate)
    {
        FindFolder(user, "Sent")!.Messages.Add(Copy(true));
        foreach (var r in data.Users.Where(u => to.Contains(u.Email, StringComparer.OrdinalIgnoreCase)))
            FindFolder(r, "INBOX")!.Messages.Add(Copy(false));
    }
    return Results.Json(new { });
});

server.MapGet("/api/update", (HttpContext c, string app) =>
    Current(c) == null ? SignedOut()
    : data.Versions.TryGetValue(app, out var v) ? Results.Json(new { version = v }) : Error(404, "Unknown app."));

server.Run();

record Login(string? Email, string? Password);
record Outgoing(string? To, string? Subject, string? Body, string? Html);
record Address(string Name, string Email);

sealed class MailData
{
    public List<User> Users { get; set; } = [];
    /// <summary>The newest version of each app, by app id.</summary>
    public Dictionary<string, string> Versions { get; set; } = [];
}

sealed class User
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public List<Folder> Folders { get; set; } = [];
}

sealed class Folder
{
    public string Name { get; set; } = "";
    public List<Message> Messages { get; set; } = [];
}

sealed class Message
{
    public string Uid { get; set; } = "";
    public List<Address> From { get; set; } = [];
    public List<Address> To { get; set; } = [];
    public string Subject { get; set; } = "";
    public string Date { get; set; } = "";
    public string Text { get; set; } = "";
    public string Html { get; set; } = "";
    public bool Seen { get; set; }
    public bool Flagged { get; set; }
    public int Attachments { get; set; }

    /// <summary>Subject, a sender's name or address, or the text contains q, in any case.</summary>
    public bool Matches(string q)
        => new[] { Subject, Text }.Concat(From.SelectMany(a => new[] { a.Name, a.Email }))
            .Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase));

    /// <summary>The start of the text, or of the HTML without its tags, scripts and styles when there is no text.</summary>
    public string Preview()
    {
        var body = string.IsNullOrWhiteSpace(Text) ? Regex.Replace(Html, @"(?is)<(script|style).*?</\1>|<[^>]+>", " ") : Text;
        body = Regex.Replace(WebUtility.HtmlDecode(body), @"\s+", " ").Trim();
        return body.Length > 100 ? body[..100] : body;
    }
}
