using SmpEssentials.Services;

namespace SmpEssentials.Tests;

public class AccountTests : AppTest
{
    private static async Task PostForm(string path, params (string Key, string Value)[] fields)
    {
        using var content = new FormUrlEncodedContent(fields.ToDictionary(f => f.Key, f => f.Value));
        using var response = await Http.PostAsync(StubUrl + path, content);
        response.EnsureSuccessStatusCode();
    }

    private static string NewEmail() => $"staff-{Guid.NewGuid():N}@example.net";

    /// <summary>Signs in at the stand-in as the website would, and saves the session as the app does.</summary>
    private static async Task<SessionStore.Session> SavedSession(string email, string displayName)
    {
        string? code = await AccountsApi.RequestPairCodeAsync();
        await PostForm($"api/pair/{code}/confirm", ("email", email), ("displayName", displayName));
        var confirmed = await AccountsApi.PollPairCodeAsync(code!);
        var session = new SessionStore.Session
        {
            SessionToken = confirmed.SessionToken!, Email = email, DisplayName = displayName,
        };
        SessionStore.Save(session);
        return session;
    }

    private static async Task<AccountPage> OpenAccountPage(Shell shell)
    {
        ButtonWithText(shell.CurrentPage, "👤 My Account").SendClicked();
        await Until(() => shell.CurrentPage is AccountPage);
        return (AccountPage)shell.CurrentPage;
    }

    [Fact]
    public async Task Sign_in_by_pair_code_saves_the_session_and_lists_linked_servers()
    {
        string email = NewEmail();
        await PostForm("api/link", ("email", email), ("minecraftName", "Steve"), ("serverAddress", "mc.example.net"));
        var page = await OpenAccountPage(StartApp());
        Assert.True(Shows(page, "SignedOutPanel"));

        ButtonWithText(page, "Sign In").SendClicked();
        await Until(() => Shows(page, "PairCodePanel"));
        string code = page.FindByName<Label>("PairCodeLabel").Text;
        await PostForm($"api/pair/{code}/confirm", ("email", email), ("displayName", "Alex"));

        await Until(() => page.FindByName<VerticalStackLayout>("ServersLayout").Children.Count == 1);
        Assert.True(Shows(page, "SignedInPanel"));
        Assert.Equal("Alex", page.FindByName<Label>("AccountEmailLabel").Text);
        var row = (Button)page.FindByName<VerticalStackLayout>("ServersLayout").Children[0];
        Assert.Equal("Steve → mc.example.net", row.Text);
        Assert.Equal(email, SessionStore.Load()!.Email);
    }

    [Fact]
    public async Task A_linked_server_row_connects()
    {
        string email = NewEmail();
        await PostForm("api/link", ("email", email), ("minecraftName", "Steve"), ("serverAddress", "mc.example.net"));
        await SavedSession(email, "Alex");
        var shell = StartApp();
        var page = await OpenAccountPage(shell);
        await Until(() => page.FindByName<VerticalStackLayout>("ServersLayout").Children.Count == 1);

        ((Button)page.FindByName<VerticalStackLayout>("ServersLayout").Children[0]).SendClicked();

        await DashboardFor(shell, "mc.example.net");
        Assert.Equal("mc.example.net", RecentServersStore.Load()[0]);
    }

    [Fact]
    public async Task A_saved_session_opens_signed_in_showing_the_email_when_no_name_was_given()
    {
        string email = NewEmail();
        await SavedSession(email, "");
        var page = await OpenAccountPage(StartApp());

        await Until(() => Shows(page, "ServersEmptyLabel"));
        Assert.True(Shows(page, "SignedInPanel"));
        Assert.False(Shows(page, "SignedOutPanel"));
        Assert.Equal(email, page.FindByName<Label>("AccountEmailLabel").Text);
    }

    [Fact]
    public async Task Submitting_an_idea_needs_text_and_reaches_the_server()
    {
        await SavedSession(NewEmail(), "Alex");
        var page = await OpenAccountPage(StartApp());
        var status = page.FindByName<Label>("IdeaStatusLabel");
        var submit = ButtonWithText(page, "Submit Idea");

        page.FindByName<Editor>("IdeaEditor").Text = "   ";
        submit.SendClicked();
        Assert.Equal("Type something first.", status.Text);

        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try
        {
            page.FindByName<Editor>("IdeaEditor").Text = "A map of every claim";
            submit.SendClicked();
            await Until(() => status.Text == "Thanks! Sent for review.");
            Assert.Contains("A map of every claim", console.ToString());
            Assert.Equal("", page.FindByName<Editor>("IdeaEditor").Text);
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public async Task Sign_out_tells_the_server_and_clears_the_session()
    {
        var session = await SavedSession(NewEmail(), "Alex");
        var page = await OpenAccountPage(StartApp());
        await Until(() => Shows(page, "SignedInPanel"));

        ButtonWithText(page, "Sign Out").SendClicked();

        await Until(() => Shows(page, "SignedOutPanel"));
        Assert.False(Shows(page, "SignedInPanel"));
        Assert.Null(SessionStore.Load());
        Assert.Null(await AccountsApi.GetLinkedServersAsync(session.SessionToken));
    }

    [Fact]
    public async Task A_refused_token_drops_back_to_sign_in()
    {
        SessionStore.Save(new SessionStore.Session { SessionToken = "revoked", Email = NewEmail() });
        var page = await OpenAccountPage(StartApp());

        await Until(() => SessionStore.Load() == null && Shows(page, "SignedOutPanel") &&
                          !Shows(page, "SignedInPanel"));
    }

    [Fact]
    public async Task A_code_used_up_elsewhere_says_it_is_no_longer_valid()
    {
        var page = await OpenAccountPage(StartApp());
        ButtonWithText(page, "Sign In").SendClicked();
        await Until(() => Shows(page, "PairCodePanel"));
        string code = page.FindByName<Label>("PairCodeLabel").Text;
        // Another client confirms the code and takes its token before the page polls again.
        await PostForm($"api/pair/{code}/confirm", ("email", NewEmail()), ("displayName", "Alex"));
        await AccountsApi.PollPairCodeAsync(code);

        var status = page.FindByName<Label>("PairStatusLabel");
        await Until(() => status.Text == "That code is no longer valid -- tap Sign In to get a new one.");
        Assert.Null(SessionStore.Load());
    }

    [Fact]
    public async Task An_unreachable_accounts_server_shows_a_message()
    {
        Environment.SetEnvironmentVariable("SMPE_ACCOUNTS_URL", $"http://127.0.0.1:{FreePort()}/");
        var page = await OpenAccountPage(StartApp());

        ButtonWithText(page, "Sign In").SendClicked();

        var error = page.FindByName<Label>("ErrorLabel");
        await Until(() => error.IsVisible);
        Assert.Equal("Couldn't reach the accounts server -- try again shortly.", error.Text);
        Assert.False(Shows(page, "PairCodePanel"));
    }
}
