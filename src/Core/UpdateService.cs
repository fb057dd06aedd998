using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FiniteSuite.Core;

public sealed record UpdateInfo(bool Available, string Version);

/// <summary>
/// Asks the app's server for the newest version of the app. The server answers only within a
/// session, so the check carries the app's stored session.
/// </summary>
public sealed class UpdateService
{
    private readonly AppDescriptor _app;
    private readonly string _current;

    public UpdateService(AppDescriptor app, string currentVersion) { _app = app; _current = currentVersion; }

    /// <summary>
    /// Available when the server's version is newer, compared as versions (1.10.0 is newer than
    /// 1.9.0). Null when the server can't be reached or gives no readable version.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var api = new ApiClient(_app);
        if (new SessionStore(_app.Id).Load() is { } token) api.RestoreSession(token);
        try
        {
            var r = await api.GetJsonAsync("/api/update?app=" + Uri.EscapeDataString(_app.Id));
            if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("version", out var v)
                && v.ValueKind == JsonValueKind.String && Version.TryParse(v.GetString(), out var newest)
                && Version.TryParse(_current, out var current))
                return new UpdateInfo(newest > current, v.GetString()!);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException or JsonException) { return null; }
    }
}
