/*
 * Holds the mail client's state for data binding. It restores or creates a session, loads the
 * folder list, then loads the messages of the selected folder, then the full message the user
 * picks. Folder and message selection drive these loads through property setters: assigning
 * SelectedFolder fetches its messages, and assigning SelectedMessage fetches that message. Every
 * server call goes through one shared API client. An authentication failure while loading folders
 * or messages signs the user out. Compose and reply open a modal compose window whose send
 * callback posts to the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FiniteSuite.Core;

namespace FiniteMail;

public sealed class MainViewModel : ObservableObject
{
    public const string Version = "1.0.0";
    private static readonly AppDescriptor App = SuiteApps.Mail;
    private readonly ApiClient _api = new(App);
    /// <summary>
    /// Keeps the session token between runs. InitializeAsync reads it, SignInAsync writes it, and
    /// Logout or a failed restore clears it.
    /// </summary>
    private readonly SessionStore _store = new(SuiteApps.Mail.Id);
    private readonly UpdateService _updater = new(SuiteApps.Mail, Version);

    public ObservableCollection<MailFolder> Folders { get; } = new();
    public ObservableCollection<MailSummary> Messages { get; } = new();

    #region State
    private bool _authed, _busy;
    private string _status = "", _error = "";
    private string _email = "", _userName = "";
    private MailFolder? _selectedFolder;
    private MailSummary? _selectedMessage;
    private bool _hasSelection;
    private string _searchQuery = "";
    private string _folderTitle = "Inbox";
    private string _mFrom = "", _mTo = "", _mSubject = "", _mDate = "", _mBody = "";
    private string _updateText = "";

    /// <summary>
    /// Setters with a derived partner (IsLoginVisible, NotBusy, HasError, NoSelection, HasUpdate)
    /// raise that partner's change only when Set reports a change. The partner getters read the
    /// same backing field and have no field of their own.
    /// </summary>
    public bool IsAuthenticated { get => _authed; set { if (Set(ref _authed, value)) OnPropertyChanged(nameof(IsLoginVisible)); } }
    public bool IsLoginVisible => !_authed;
    public bool IsBusy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(NotBusy)); } }
    public bool NotBusy => !_busy;
    public string Status { get => _status; set => Set(ref _status, value); }
    public string Error { get => _error; set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_error);
    public string Email { get => _email; set => Set(ref _email, value); }
    public string UserName { get => _userName; set => Set(ref _userName, value); }
    public string SearchQuery { get => _searchQuery; set => Set(ref _searchQuery, value); }
    public string FolderTitle { get => _folderTitle; set => Set(ref _folderTitle, value); }
    public MailFolder? SelectedFolder
    {
        get => _selectedFolder;
        // Only a non-null folder triggers work: the title updates, the open message is cleared,
        // and a message load starts without being awaited. Errors from that load surface through
        // LoadMessagesAsync's own handlers.
        set { if (Set(ref _selectedFolder, value) && value != null) { FolderTitle = value.Display; HasSelection = false; _ = LoadMessagesAsync(); } }
    }
    public MailSummary? SelectedMessage
    {
        get => _selectedMessage;
        // Runs on every change, including a change to null. OpenMessageAsync treats null as
        // clearing the reading pane.
        set { if (Set(ref _selectedMessage, value)) _ = OpenMessageAsync(value); }
    }
    public bool HasSelection
    {
        get => _hasSelection;
        // Also re-queries ReplyCommand, whose CanExecute reads HasSelection, so Reply enables and
        // disables together with the selection.
        set { if (Set(ref _hasSelection, value)) { OnPropertyChanged(nameof(NoSelection)); (ReplyCommand as RelayCommand)?.RaiseCanExecuteChanged(); } }
    }
    public bool NoSelection => !_hasSelection;
    public string MsgFrom { get => _mFrom; set => Set(ref _mFrom, value); }
    public string MsgTo { get => _mTo; set => Set(ref _mTo, value); }
    public string MsgSubject { get => _mSubject; set => Set(ref _mSubject, value); }
    public string MsgDate { get => _mDate; set => Set(ref _mDate, value); }
    public string MsgBody { get => _mBody; set => Set(ref _mBody, value); }
    public string UpdateText { get => _updateText; set { if (Set(ref _updateText, value)) OnPropertyChanged(nameof(HasUpdate)); } }
    public bool HasUpdate => !string.IsNullOrEmpty(_updateText);
    #endregion

    public ICommand RefreshCommand { get; }
    public ICommand SelectFolderCommand { get; }
    public ICommand ComposeCommand { get; }
    public ICommand ReplyCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand SearchCommand { get; }

    public MainViewModel()
    {
        // Refresh and Search both reload the current folder. The search text is read from
        // SearchQuery inside LoadMessagesAsync rather than passed in.
        RefreshCommand = new RelayCommand(() => _ = LoadMessagesAsync());
        SelectFolderCommand = new RelayCommand(p => { if (p is MailFolder f) _ = SelectFolderAsync(f); });
        ComposeCommand = new RelayCommand(() => OpenCompose());
        ReplyCommand = new RelayCommand(() => Reply(), () => HasSelection);
        LogoutCommand = new RelayCommand(Logout);
        SearchCommand = new RelayCommand(() => _ = LoadMessagesAsync());
    }

    #region Auth
    /// <summary>
    /// A saved token is checked against /api/session. Only a string "user" property counts as a
    /// valid session; a missing or non-string user, or an ApiException, discards the token and
    /// leaves the login form showing. The update check then starts without being awaited.
    /// </summary>
    public async Task InitializeAsync()
    {
        var token = _store.Load();
        if (!string.IsNullOrEmpty(token))
        {
            _api.RestoreSession(token);
            try
            {
                var s = await _api.GetJsonAsync("/api/session");
                if (s.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.String)
                {
                    UserName = u.GetString() ?? "";
                    IsAuthenticated = true;
                    await LoadFoldersAsync();
                }
                else _store.Clear();
            }
            catch (ApiException) { _store.Clear(); }
        }
        _ = CheckUpdateAsync();
    }

    /// <summary>
    /// Validates input locally before any network call. The token is read from the client after the
    /// login post, so it is saved only if that call set one. 401 and 400 both map to one
    /// credentials message, other API errors show their own message, and any other exception is
    /// reported as a connection failure.
    /// </summary>
    public async Task SignInAsync(string password)
    {
        Error = "";
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(password)) { Error = "Enter your email and password."; return; }
        IsBusy = true; Status = "Signing in…";
        try
        {
            await _api.PostJsonAsync("/api/login", new { email = Email.Trim(), password });
            var tok = _api.SessionToken;
            if (!string.IsNullOrEmpty(tok)) _store.Save(tok);
            UserName = Email.Trim();
            IsAuthenticated = true;
            await LoadFoldersAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Status == HttpStatusCode.Unauthorized || ex.Status == HttpStatusCode.BadRequest
                ? "Invalid email or password." : ex.Message;
        }
        catch (Exception ex) { Error = "Could not reach FiniteMail. " + ex.Message; }
        finally { IsBusy = false; Status = ""; }
    }

    /// <summary>
    /// Clears the stored and in-memory session first, then the visible state. The folder and
    /// message loaders also call it when the server reports an authentication failure.
    /// </summary>
    private void Logout()
    {
        _store.Clear();
        _api.ClearSession();
        IsAuthenticated = false;
        HasSelection = false;
        Folders.Clear(); Messages.Clear();
        Email = ""; UserName = ""; MsgBody = ""; MsgSubject = "";
    }
    #endregion

    #region Data
    /// <summary>
    /// Rebuilds Folders from the "folders" array; when "display" is absent, the name is used as the
    /// display text. A response without that array leaves the list empty.
    /// </summary>
    private async Task LoadFoldersAsync()
    {
        try
        {
            var r = await _api.GetJsonAsync("/api/folders");
            Folders.Clear();
            if (r.TryGetProperty("folders", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var f in arr.EnumerateArray())
                    Folders.Add(new MailFolder
                    {
                        Name = Str(f, "name"), Display = Str(f, "display", Str(f, "name")),
                        Icon = Str(f, "icon"), Total = Int(f, "total"), Unread = Int(f, "unread"),
                    });
            // Prefers INBOX by case-insensitive name, otherwise the first folder. The assignment
            // itself starts the message load. With no folders the value becomes null and nothing
            // loads.
            SelectedFolder = Folders.FirstOrDefault(x => x.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                             ?? Folders.FirstOrDefault();
        }
        catch (ApiException ex) when (ex.IsAuth) { Logout(); Error = "Session expired — please sign in again."; }
        catch (Exception ex) { Error = ex.Message; }
    }

    private async Task SelectFolderAsync(MailFolder f)
    {
        SelectedFolder = f;
        FolderTitle = f.Display;
        HasSelection = false;
        await LoadMessagesAsync();
    }

    /// <summary>
    /// Asks for at most 50 messages, adding q only when the search text is not blank. Example:
    /// folder "Sent Items" with search " bob " gives ?folder=Sent%20Items&amp;limit=50&amp;q=bob.
    /// </summary>
    private async Task LoadMessagesAsync()
    {
        if (SelectedFolder == null) return;
        IsBusy = true; Status = "Loading…"; Error = "";
        try
        {
            var q = "?folder=" + Uri.EscapeDataString(SelectedFolder.Name) + "&limit=50";
            if (!string.IsNullOrWhiteSpace(SearchQuery)) q += "&q=" + Uri.EscapeDataString(SearchQuery.Trim());
            var r = await _api.GetJsonAsync("/api/messages" + q);
            Messages.Clear();
            // Servers name fields differently, so each field has a fallback. Preview falls back to
            // snippet. Seen is true if seen is true or unread is false, so {"unread":true} and {}
            // both give Seen false. Starred comes from starred or flagged, and attachments from
            // has_attachments or a positive attachments count.
            if (r.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var m in arr.EnumerateArray())
                    Messages.Add(new MailSummary
                    {
                        Uid = Str(m, "uid"), From = AddrText(m, "from"), Subject = Str(m, "subject"),
                        Preview = Str(m, "preview", Str(m, "snippet")), Date = Str(m, "date"),
                        Seen = Bool(m, "seen", false) || !Bool(m, "unread", true),
                        Starred = Bool(m, "starred", false) || Bool(m, "flagged", false),
                        HasAttachments = Bool(m, "has_attachments", false) || Int(m, "attachments") > 0,
                    });
            // Reports the number of messages loaded, for example "3 message(s)", or "No messages"
            // when the list is empty.
            Status = Messages.Count == 0 ? "No messages" : $"{Messages.Count} message(s)";
        }
        catch (ApiException ex) when (ex.IsAuth) { Logout(); Error = "Session expired — please sign in again."; }
        catch (Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Fetches one message by folder name and uid. Plain text is preferred, and the HTML part is
    /// stripped to text only when the text part is blank. Unlike the list loaders, any failure
    /// here, authentication included, only shows an error and clears the selection; it does not
    /// sign out.
    /// </summary>
    private async Task OpenMessageAsync(MailSummary? m)
    {
        if (m == null || SelectedFolder == null) { HasSelection = false; return; }
        IsBusy = true; Error = "";
        try
        {
            var r = await _api.GetJsonAsync("/api/message?folder=" + Uri.EscapeDataString(SelectedFolder.Name)
                                            + "&uid=" + Uri.EscapeDataString(m.Uid));
            MsgFrom = AddrText(r, "from");
            MsgTo = AddrText(r, "to");
            MsgSubject = Str(r, "subject", "(No subject)");
            MsgDate = MailSummary.Format(Str(r, "date"));
            var text = Str(r, "text");
            if (string.IsNullOrWhiteSpace(text)) text = StripHtml(Str(r, "html"));
            MsgBody = text;
            HasSelection = true;
        }
        catch (Exception ex) { Error = "Could not open message: " + ex.Message; HasSelection = false; }
        finally { IsBusy = false; }
    }
    #endregion

    #region Compose / reply
    /// <summary>
    /// Replies to the first address in the sender text and quotes the plain body below a separator
    /// line. "Re: " is added unless the subject already starts with it in any letter case: "RE:
    /// Lunch" stays as is, while "Lunch" becomes "Re: Lunch".
    /// </summary>
    private void Reply()
    {
        if (!HasSelection) return;
        var quoted = "\r\n\r\n----- Original message -----\r\n" + MsgBody;
        OpenCompose(FirstAddress(MsgFrom),
            MsgSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? MsgSubject : "Re: " + MsgSubject,
            quoted);
    }

    /// <summary>
    /// The send callback posts to /api/send with an empty html field. Any exception it throws is
    /// shown by the compose window, which stays open. The main window becomes owner only once it is
    /// loaded, and ShowDialog blocks until the dialog closes.
    /// </summary>
    private void OpenCompose(string? to = null, string? subject = null, string? body = null)
    {
        var win = new ComposeWindow(async (t, s, b) =>
        {
            await _api.PostJsonAsync("/api/send", new { to = t, subject = s, body = b, html = "" });
        })
        { To = to ?? "", Subject = subject ?? "", Body = body ?? "" };
        var owner = Application.Current?.MainWindow;
        if (owner != null && owner.IsLoaded) win.Owner = owner;
        win.ShowDialog();
    }
    #endregion

    #region Updates
    /// <summary>
    /// Sets UpdateText, and with it HasUpdate, only when an update is reported. Nothing here clears
    /// it.
    /// </summary>
    private async Task CheckUpdateAsync()
    {
        var info = await _updater.CheckAsync();
        if (info != null && info.Available) UpdateText = "Update available: v" + info.Version;
    }
    #endregion

    #region Helpers
    // The server returns flexible JSON; these tolerate missing or null values.
    private static string Str(JsonElement e, string prop, string def = "")
        => e.TryGetProperty(prop, out var v) && v.ValueKind != JsonValueKind.Null
           ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : v.ToString()) : def;
    /// <summary>
    /// Str above turns a number such as a uid of 42 into "42". Int instead yields 0 for a missing
    /// value, a non-number, or a number that doesn't fit Int32 exactly, such as 3.5.
    /// </summary>
    private static int Int(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
    /// <summary>
    /// Accepts JSON booleans, and numbers where nonzero means true. A string such as "true", a
    /// null, or a missing property gives the default.
    /// </summary>
    private static bool Bool(JsonElement e, string prop, bool def = false)
    {
        if (!e.TryGetProperty(prop, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.True => true, JsonValueKind.False => false,
            JsonValueKind.Number => v.GetInt32() != 0,
            _ => def,
        };
    }

    // The server returns addresses either as "Name <addr>, ..." strings or as
    // structured arrays — flatten both into display text.
    private static string AddrText(JsonElement e, string prop)
    {
        if (!e.TryGetProperty(prop, out var v)) return "";
        if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        if (v.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var a in v.EnumerateArray())
            {
                if (a.ValueKind == JsonValueKind.String) parts.Add(a.GetString() ?? "");
                else
                {
                    // Structured entries use name and email, falling back to address, and a blank
                    // name leaves the bare address. Blank entries are dropped when joining.
                    // Example: [{"name":"Ann","email":"a@x"},{"address":"b@y"}] gives "Ann <a@x>,
                    // b@y".
                    var name = Str(a, "name"); var addr = Str(a, "email", Str(a, "address"));
                    parts.Add(string.IsNullOrWhiteSpace(name) ? addr : $"{name} <{addr}>");
                }
            }
            return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
        // Objects, numbers and other kinds produce empty text.
        return "";
    }

    // "Name <addr>" -> addr, or the first address in a list.
    private static string FirstAddress(string addrText)
    {
        // "Ann <a@x>, Bob <b@y>" gives "a@x". "a@x, b@y" and "a@x, Bob <b@y>" give "a@x".
        var first = addrText.Split(',')[0].Trim();
        if (first.Contains('@') && !first.Contains('<')) return first;
        // The regex scans the whole text, not just the first part. So "Ann, Bob <b@y>", whose
        // first part has neither @ nor brackets, yields "b@y". With no match at all, the trimmed
        // first part is returned.
        var m = Regex.Match(addrText, "<([^>]+)>");
        if (m.Success) return m.Groups[1].Value;
        return first;
    }

    /// <summary>
    /// Script and style blocks go first, together with their content. Line breaks are added next,
    /// then remaining tags become spaces. Entities are decoded only after tag removal, so an
    /// escaped &amp;lt;b&amp;gt; survives as text. Example:
    /// "&lt;p&gt;Hi&amp;amp;bye&lt;/p&gt;&lt;br&gt;x" becomes "Hi&amp;bye", a blank line, then "x".
    /// </summary>
    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var t = Regex.Replace(html, @"(?is)<(script|style).*?</\1>", " ");
        t = Regex.Replace(t, @"(?i)<br\s*/?>", "\n");
        t = Regex.Replace(t, @"(?i)</p>", "\n\n");
        t = Regex.Replace(t, "<[^>]+>", " ");
        t = WebUtility.HtmlDecode(t);
        t = Regex.Replace(t, @"[ \t]+", " ");
        t = Regex.Replace(t, @"\n{3,}", "\n\n");
        return t.Trim();
    }
    #endregion
}
