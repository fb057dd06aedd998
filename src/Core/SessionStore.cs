using System;
using System.IO;

namespace FiniteSuite.Core;

/// <summary>
/// Keeps an app's session token between runs, in one file under
/// LocalApplicationData/FiniteSuite/&lt;appId&gt;/.
/// </summary>
public sealed class SessionStore
{
    private readonly string _path;

    public SessionStore(string appId)
        => _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FiniteSuite", appId, "session");

    /// <summary>
    /// The stored token, or null when none is stored.
    /// </summary>
    public string? Load() => File.Exists(_path) && File.ReadAllText(_path).Trim() is { Length: > 0 } t ? t : null;

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, token);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
