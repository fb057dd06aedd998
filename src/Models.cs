/*
 * Holds plain records for a folder and a message summary, filled by the view model from server
 * JSON. Each record exposes derived display text, such as an unread badge, a star glyph, fallback
 * sender and subject, and a bold weight for unread rows.
 */
using System;
using System.Globalization;

namespace FiniteMail;

public sealed class MailFolder
{
    public string Name { get; init; } = "";
    public string Display { get; init; } = "";
    public string Icon { get; init; } = "";
    public int Total { get; init; }
    public int Unread { get; init; }

    // System folders get a Segoe Fluent glyph; custom folders fall back to a
    // generic folder glyph. Mapped from the server's icon hint.
    public string Glyph => Icon switch
    {
        "inbox" => G(0xE8A5), "sent" => G(0xE724), "drafts" => G(0xE70F),
        "scheduled" => G(0xE823), "archive" => G(0xE7B8), "spam" => G(0xE730),
        "trash" => G(0xE74D), _ => G(0xE838),
    };
    /// <summary>
    /// Zero unread gives empty text, so no badge number is shown.
    /// </summary>
    public string UnreadText => Unread > 0 ? Unread.ToString() : "";
    public bool HasUnread => Unread > 0;
    private static string G(int code) => char.ConvertFromUtf32(code);
}

public sealed class MailSummary
{
    public string Uid { get; init; } = "";
    public string From { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Preview { get; init; } = "";
    public string Date { get; init; } = "";
    public bool Seen { get; init; }
    public bool Starred { get; init; }
    public bool HasAttachments { get; init; }

    public string DateText => Format(Date);
    public string FromShort => string.IsNullOrWhiteSpace(From) ? "(unknown)" : From;
    public string SubjectText => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject;
    /// <summary>
    /// Standard font weights: unread rows are bold and read rows are normal.
    /// </summary>
    public double UnreadWeight => Seen ? 400 : 700;
    public string StarGlyph => Starred ? char.ConvertFromUtf32(0xE735) : "";

    /// <summary>
    /// Parses with invariant culture and treats a string without an offset as UTC before converting
    /// it to local time. Today's dates show hours and minutes; other dates show day and abbreviated
    /// month. Text that doesn't parse is returned unchanged.
    /// </summary>
    internal static string Format(string iso)
    {
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt))
        {
            var local = dt.ToLocalTime();
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd MMM");
        }
        return iso;
    }
}
