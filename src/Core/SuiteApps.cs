using System;

namespace FiniteSuite.Core;

/// <summary>
/// One app of the suite: its id (used for stored sessions and update checks), its display name
/// and the base address of its server.
/// </summary>
public sealed record AppDescriptor(string Id, string Name, string BaseUrl);

public static class SuiteApps
{
    /// <summary>
    /// The server is FINITEMAIL_URL when set, else http://localhost:5080.
    /// </summary>
    public static readonly AppDescriptor Mail = new("mail", "FiniteMail",
        Environment.GetEnvironmentVariable("FINITEMAIL_URL") is { Length: > 0 } url ? url : "http://localhost:5080");
}
