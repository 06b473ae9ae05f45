/*
 * Shows either a signed-out or a signed-in view, depending on whether the global session store
 * holds a session. Signing in gets an approval code from the coordinator, opens its verification
 * address, shows the formatted user code and waits on the bot client's pairing poll. The poll's
 * result picks the signed-in view or a message on the error label. ShowSignedOut resets every
 * control, then switches to ShowSignedIn when a session is stored, so calling it always ends in
 * the view that matches the store. The signed-in view lists owned server sessions, and submitting
 * an idea needs a session.
 */
using SmpEssentials.Services;
using SmpEssentials.Services.SessionStore;

namespace SmpEssentials;

public partial class AccountPage : ContentPage
{
    public AccountPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Because ShowSignedOut falls through to ShowSignedIn when a session exists, appearing
        // picks the right view either way.
        ShowSignedOut();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    private async void OnSignInClicked(object? sender, EventArgs e)
    {
        // An existing session skips pairing and only refreshes the signed-in view.
        if (App.GlobalSessionStore.CurrentSession is Session session)
        {
            ShowSignedIn(session);
            return;
        }

        try
        {
            var approvalCode = AccountPairCoordinator.CreateApprovalCode(App.GlobalSessionStore);
            await Launcher.Default.OpenAsync(approvalCode.VerificationUri);

            PairCodePanel.IsVisible = true;
            PairCodeLabel.Text = AccountPairCoordinator.FormatApprovalCode(approvalCode.UserCode);
            ErrorLabel.Text = "Opening Discord...";

            // Polling runs through Task.Run so the UI thread stays free. The callback returns null
            // once a result is Complete and the formatted user code for any other result.
            var sessionOutcome = await Task.Run(() =>
                App.GlobalDiscordBotClient.PollPairSessionAsync(
                    approvalCode.UserCode,
                    approvalCode.PollCode,
                    sessionResult => sessionResult is Result<Session>.Complete
                        ? null
                        : AccountPairCoordinator.FormatApprovalCode(approvalCode.UserCode)));

            PairCodePanel.IsVisible = false;
            // There are three outcomes: Complete shows the session, Error shows its message or a
            // default when the message is blank, and any other result counts as still pending.
            if (sessionOutcome is Result<Session>.Complete complete)
            {
                ErrorLabel.Text = "";
                ShowSignedIn(complete.Value);
            }
            else if (sessionOutcome is Result<Session>.Error error)
            {
                var message = string.IsNullOrWhiteSpace(error.Message)
                    ? "Discord denied approval."
                    : error.Message;
                ErrorLabel.Text = $"Error: {message}";
            }
            else
            {
                ErrorLabel.Text = "Discord sign-in is still pending.";
            }
        }
        catch (Exception ex)
        {
            PairCodePanel.IsVisible = false;
            ErrorLabel.Text = $"Error: {ex.Message}";
        }

        // Resets the view whenever the store still has no session after this attempt, keeping the
        // message just written to the error label.
        if (App.GlobalSessionStore.CurrentSession == null)
        {
            // ShowSignedOut clears ErrorLabel, so the text has to be captured before it runs and
            // written back after.
            var errorText = ErrorLabel.Text;
            ShowSignedOut();
            ErrorLabel.Text = errorText;
        }
    }
    
    private void OnOpenSignInPageClicked(object? sender, EventArgs e)
    {
    }
    
    private async void OnSubmitIdeaClicked(object? sender, EventArgs e)
    {
        if (App.GlobalSessionStore.CurrentSession is not Session session)
        {
            IdeaStatusLabel.Text = "Please login with Discord before submitting an idea.";
            return;
        }

        IdeaStatusLabel.Text = "";
        try
        {
            // A null editor text is sent as an empty string. The editor is cleared only after the
            // send returns without throwing, so a failed idea stays in place.
            await App.GlobalDiscordBotClient.SubmitIdeaAsync(session, session.UserId, IdeaEditor.Text ?? "");
            IdeaEditor.Text = "";
            IdeaStatusLabel.Text = "Thanks! Your idea has been sent.";
        }
        catch (Exception ex)
        {
            IdeaStatusLabel.Text = $"Something went wrong: {ex.Message}";
        }
    }
    
    private void OnSignOutClicked(object? sender, EventArgs e)
    {
        // The session has to be cleared before ShowSignedOut, which would otherwise switch
        // straight back to the signed-in view.
        App.GlobalSessionStore.ClearSession();
        AccountPairCoordinator.Clear();
        ShowSignedOut();
    }

    private void ShowSignedOut()
    {
        SignedOutPanel.IsVisible = true;
        SignedInPanel.IsVisible = false;
        PairCodePanel.IsVisible = false;
        PairCodeLabel.Text = "";
        SignInButton.IsEnabled = true;
        PairStatusLabel.IsVisible = false;
        PairStatusLabel.Text = "";
        ErrorLabel.Text = "";
        IdeaStatusLabel.Text = "";
        IdeaEditor.Text = "";
        IdeaEditor.IsEnabled = false;
        // Dynamic resources make these colours follow later changes to the named resources.
        ServersEmptyLabel.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
        ServersEmptyLabel.SetDynamicResource(Label.BackgroundColorProperty, "PageBackgroundColor");
        AccountEmailLabel.Text = "";
        ServersEmptyLabel.Text = "Please login with Discord to view your servers.";
        ServersEmptyLabel.IsVisible = true;
        ServersLayout.Children.Clear();

        if (App.GlobalSessionStore.CurrentSession is Session session)
            ShowSignedIn(session);
    }

    private void ShowSignedIn(Session session)
    {
        SignedOutPanel.IsVisible = false;
        SignedInPanel.IsVisible = true;
        PairCodePanel.IsVisible = false;
        PairCodeLabel.Text = "";
        SignInButton.IsEnabled = true;
        PairStatusLabel.Text = "";
        ErrorLabel.Text = "";
        IdeaEditor.IsEnabled = true;

        // The same owned sessions go to SapphireAccounts and are rendered below, one
        // SapphireServersView each.
        var ownerSessions = App.GlobalMinecraftBridge.GetOwnedServerSessions(session);
        SapphireAccounts.SetOwnedServerSessions(ownerSessions);

        // A blank DisplayName falls back to UserId, so UserId "42" with no owned servers shows
        // "42, your servers list is empty."
        var displayName = string.IsNullOrWhiteSpace(session.DisplayName) ? session.UserId : session.DisplayName;
        AccountEmailLabel.Text = session.DiscordUsername;
        ServersEmptyLabel.Text = ownerSessions.Count == 0
            ? $"{displayName}, your servers list is empty."
            : "";
        ServersEmptyLabel.IsVisible = ownerSessions.Count == 0;
        // Clearing first keeps repeated calls from stacking duplicate server views.
        ServersLayout.Children.Clear();

        foreach (var ownerSession in ownerSessions)
        {
            ServersLayout.Children.Add(new SapphireServersView(ownerSession));
        }
    }
}
