using System.Net;
using FiniteSuite.Core;
using Xunit;
using static FiniteMail.Tests.StandIn;

namespace FiniteMail.Tests;

/// <summary>
/// The rules of FiniteSuite.Core that the jobs rest on.
/// </summary>
[Collection("stand-in")]
public sealed class CoreTests
{
    [Fact]
    public async Task ApiException_carries_the_servers_error_text_else_the_status_and_marks_auth_failures()
    {
        // Before signing in, the client holds no session cookie, so the server answers 401 with
        // its own error text.
        var api = new ApiClient(SuiteApps.Mail);
        var e = await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/folders"));
        Assert.Equal((HttpStatusCode.Unauthorized, true, "Not signed in."), (e.Status, e.IsAuth, e.Message));

        await api.PostJsonAsync("/api/login", new { email = "ann@finite.test", password = "ann-secret" });
        // Splitting " , " on commas with empty entries removed and entries trimmed leaves no
        // recipient, so the server answers 400.
        e = await Assert.ThrowsAsync<ApiException>(() => api.PostJsonAsync("/api/send", new { to = " , " }));
        Assert.Equal((false, "Add a recipient."), (e.IsAuth, e.Message));
        // With no folder in the query the server answers 400 without an error field, so the
        // message falls back to the status.
        e = await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/messages"));
        Assert.Equal((false, "400 BadRequest"), (e.IsAuth, e.Message));
        Assert.True(new ApiException(HttpStatusCode.Forbidden, "").IsAuth);
    }

    [Fact]
    public async Task UpdateService_compares_versions_as_versions_and_gives_null_when_unreachable()
    {
        await SignedIn();
        // Compared as strings, "1.9.0" would sort after "1.10.0"; compared as versions, 1.10.0 is
        // newer.
        Assert.Equal(new UpdateInfo(true, "1.10.0"), await new UpdateService(SuiteApps.Mail, "1.9.0").CheckAsync());
        Assert.Equal(new UpdateInfo(false, "1.10.0"), await new UpdateService(SuiteApps.Mail, "1.10.0").CheckAsync());
        var nowhere = SuiteApps.Mail with { BaseUrl = "http://127.0.0.1:" + FreePort() };
        Assert.Null(await new UpdateService(nowhere, "1.0.0").CheckAsync());
    }
}
