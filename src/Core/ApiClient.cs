using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FiniteSuite.Core;

/// <summary>
/// JSON over HTTP to an app's server. The session travels as the server's "session" cookie.
/// A reply with an error status throws ApiException; network failures pass through unwrapped.
/// </summary>
public sealed class ApiClient
{
    private const string SessionCookie = "session";
    private readonly CookieContainer _cookies = new();
    private readonly Uri _base;
    private readonly HttpClient _http;

    public ApiClient(AppDescriptor app)
    {
        _base = new Uri(app.BaseUrl);
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = _base };
    }

    /// <summary>
    /// The session cookie's value, or null when there is none.
    /// </summary>
    public string? SessionToken => _cookies.GetCookies(_base)[SessionCookie]?.Value;

    public void RestoreSession(string token) => _cookies.Add(_base, new Cookie(SessionCookie, token, "/"));

    public void ClearSession()
    {
        foreach (Cookie c in _cookies.GetCookies(_base)) c.Expired = true;
    }

    public async Task<JsonElement> GetJsonAsync(string path) => await ReadAsync(await _http.GetAsync(path));

    /// <summary>
    /// The body is serialised with its property names as written.
    /// </summary>
    public async Task<JsonElement> PostJsonAsync(string path, object body)
        => await ReadAsync(await _http.PostAsync(path,
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")));

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage reply)
    {
        using (reply)
        {
            var text = await reply.Content.ReadAsStringAsync();
            if (!reply.IsSuccessStatusCode)
                throw new ApiException(reply.StatusCode, ErrorText(text) ?? $"{(int)reply.StatusCode} {reply.StatusCode}");
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.Clone();
        }
    }

    /// <summary>
    /// The "error" text of a JSON error reply, or null when the reply has none.
    /// </summary>
    private static string? ErrorText(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}

public sealed class ApiException : Exception
{
    public HttpStatusCode Status { get; }
    /// <summary>
    /// True for 401 and 403: the session is missing or no longer valid.
    /// </summary>
    public bool IsAuth => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    public ApiException(HttpStatusCode status, string message) : base(message) => Status = status;
}
