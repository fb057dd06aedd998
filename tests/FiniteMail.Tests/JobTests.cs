using FiniteSuite.Core;
using Xunit;
using static FiniteMail.Tests.StandIn;

namespace FiniteMail.Tests;

/// <summary>
/// The jobs of FiniteMail, driven through MainViewModel as MainWindow drives it.
/// </summary>
[Collection("stand-in")]
public sealed class JobTests(StandIn server)
{
    private static readonly SessionStore Store = new(SuiteApps.Mail.Id);

    [Fact]
    public async Task SignIn_checks_fields_password_and_server_then_stores_the_session()
    {
        // Clear any stored session first, so that the Store.Load check below sees only what these
        // sign-ins save.
        Store.Clear();
        var vm = new MainViewModel { Email = "ann@finite.test" };
        await vm.SignInAsync(" ");
        Assert.Equal("Enter your email and password.", vm.Error);
        await vm.SignInAsync("wrong");
        Assert.Equal("Invalid email or password.", vm.Error);
        // The server is restarted in finally so that later tests in the collection still reach it
        // when an assert fails.
        server.Stop();
        try
        {
            await vm.SignInAsync("ann-secret");
            Assert.StartsWith("Could not reach FiniteMail. ", vm.Error);
        }
        finally { server.Start(); }
        Assert.False(vm.IsAuthenticated);
        Assert.Null(Store.Load());

        await vm.SignInAsync("ann-secret");
        Assert.True(vm.IsAuthenticated);
        Assert.Equal("", vm.Error);
        Assert.Equal("ann@finite.test", vm.UserName);
        Assert.NotNull(Store.Load());
    }

    [Fact]
    public async Task Start_restores_a_good_stored_session_and_discards_a_bad_one()
    {
        // The server matches the email ignoring case but returns the address as stored, so
        // UserName comes back in lower case.
        await SignedIn("BOB@finite.test", "bob-secret");
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        Assert.True(vm.IsAuthenticated);
        Assert.Equal("bob@finite.test", vm.UserName);

        // A token no session holds is refused, and it is dropped from the store.
        Store.Save("no-such-session");
        vm = new MainViewModel();
        await vm.InitializeAsync();
        Assert.False(vm.IsAuthenticated);
        Assert.Null(Store.Load());
    }

    [Fact]
    public async Task Folders_show_unread_counts_and_glyphs_with_the_inbox_chosen()
    {
        var vm = await SignedIn();
        Assert.Equal("INBOX", vm.SelectedFolder?.Name);
        Assert.Equal("Inbox", vm.FolderTitle);
        var spam = vm.Folders.Single(f => f.Name == "Spam");
        Assert.Equal((1, "1", "\uE730"), (spam.Unread, spam.UnreadText, spam.Glyph));
        var projects = vm.Folders.Single(f => f.Name == "Projects");
        // Projects has no entry in the server's icon list, yet it still gets a glyph, and its
        // unread text is empty.
        Assert.Equal(("", "\uE838"), (projects.UnreadText, projects.Glyph));
    }

    [Fact]
    public async Task Picking_a_folder_lists_its_messages()
    {
        var vm = await SignedIn();
        // The server lists messages newest first.
        Assert.Equal(["Lunch on Friday?", "Quarterly report", "What's new this month", "Contract draft"],
            vm.Messages.Select(m => m.Subject));
        Assert.True(vm.Messages.Single(m => m.Subject == "Contract draft").Starred);
        Assert.True(vm.Messages.Single(m => m.Subject == "Quarterly report").HasAttachments);

        vm.SelectedFolder = vm.Folders.Single(f => f.Name == "Archive");
        await Loaded(vm);
        Assert.Equal("Archive", vm.FolderTitle);
        var m = Assert.Single(vm.Messages);
        Assert.Equal(("Bob Baker <bob@finite.test>", "Holiday plans", "I'm away from the 22nd to the 2nd.", true),
            (m.From, m.Subject, m.Preview, m.Seen));
        Assert.Equal("20 Nov", m.DateText);
    }

    [Fact]
    public async Task Search_keeps_the_matching_messages_of_the_folder()
    {
        var vm = await SignedIn();
        // The server trims the query and matches it ignoring case.
        vm.SearchQuery = " CONTRACT ";
        vm.SearchCommand.Execute(null);
        await Loaded(vm);
        Assert.Equal("Contract draft", Assert.Single(vm.Messages).Subject);
    }

    [Fact]
    public async Task Reading_a_message_shows_its_headers_and_text_and_html_as_text()
    {
        var vm = await SignedIn();
        vm.SelectedMessage = vm.Messages.Single(m => m.Subject == "Lunch on Friday?");
        await Until(() => !vm.IsBusy && vm.HasSelection);
        Assert.Equal(("Bob Baker <bob@finite.test>", "Ann Archer <ann@finite.test>", "Lunch on Friday?"),
            (vm.MsgFrom, vm.MsgTo, vm.MsgSubject));
        Assert.Equal("Hi Ann,\nShall we try the new place on Friday at noon?\nBob", vm.MsgBody);

        vm.SelectedMessage = vm.Messages.Single(m => m.Subject == "What's new this month");
        await Until(() => !vm.IsBusy && vm.MsgSubject == "What's new this month");
        // A message without plain text is shown from its HTML as text.
        Assert.Equal("December news Faster search & a new tray icon.\n\n See you\nthe team", vm.MsgBody);
    }

    [Fact]
    public async Task Sent_mail_reaches_the_recipient_on_refresh()
    {
        var bob = await SignedIn("bob@finite.test", "bob-secret");
        // A second client holds its own cookie, so Ann and Bob each have their own session.
        var ann = new ApiClient(SuiteApps.Mail);
        await ann.PostJsonAsync("/api/login", new { email = "ann@finite.test", password = "ann-secret" });
        // The body that MainViewModel's compose window sends.
        await ann.PostJsonAsync("/api/send", new { to = "bob@finite.test", subject = "Minutes", body = "See below.", html = "" });

        bob.RefreshCommand.Execute(null);
        await Loaded(bob);
        var m = bob.Messages[0];
        // The copy in the recipient's inbox starts unread, and as the newest message it comes
        // first.
        Assert.Equal(("Ann Archer <ann@finite.test>", "Minutes", false), (m.From, m.Subject, m.Seen));
    }

    [Fact]
    public async Task Sign_out_drops_the_session_and_the_stored_token()
    {
        var vm = await SignedIn();
        vm.LogoutCommand.Execute(null);
        Assert.False(vm.IsAuthenticated);
        Assert.Empty(vm.Folders);
        Assert.Null(Store.Load());
        // The dropped session no longer reaches the mailbox.
        vm.RefreshCommand.Execute(null);
        await Until(() => !vm.IsBusy);
        Assert.Empty(vm.Messages);
    }

    [Fact]
    public async Task A_lost_session_signs_out_as_expired()
    {
        var vm = await SignedIn();
        server.Stop();
        // Sessions live only in the server's memory, so a restart loses them and the next call is
        // refused.
        server.Start();
        vm.RefreshCommand.Execute(null);
        await Until(() => !vm.IsAuthenticated);
        Assert.Equal("Session expired — please sign in again.", vm.Error);
    }

    [Fact]
    public async Task A_newer_version_on_the_server_shows_the_update_banner()
    {
        await SignedIn();
        var vm = new MainViewModel();
        await vm.InitializeAsync();
        // The update check finishes after InitializeAsync returns, so wait for the banner.
        await Until(() => vm.HasUpdate);
        Assert.Equal("Update available: v1.10.0", vm.UpdateText);
    }
}
