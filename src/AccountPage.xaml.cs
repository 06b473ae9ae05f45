/*
 * Shows one of two views chosen from the stored session: a signed-out panel with pair-code
 * sign-in, or a signed-in panel listing the account's linked servers. Sign-in asks the accounts
 * API for a code, shows it, opens the sign-in page in the browser, then polls until the code is
 * confirmed, expires, is not found, is cancelled or runs out of attempts. On confirmation the
 * session is saved and the signed-in view loads its servers. pollCts is shared by sign-in clicks
 * and OnDisappearing so that at most one live polling loop belongs to this page.
 */
using SmpEssentials.Services;

namespace SmpEssentials;

public partial class AccountPage : ContentPage
{
    // Cancelled if the user backs out while waiting for confirmation, so leftover polling
    // doesn't keep running after this page is gone.
    private CancellationTokenSource? pollCts;

    public AccountPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The view is re-chosen from the store each time the page appears rather than kept in a
        // field.
        var session = SessionStore.Load();
        if (session != null)
            ShowSignedIn(session);
        else
            ShowSignedOut();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        pollCts?.Cancel();
    }

    private void ShowSignedOut()
    {
        SignedOutPanel.IsVisible = true;
        SignedInPanel.IsVisible = false;
        PairCodePanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
    }

    /// <summary>
    /// async void lets OnAppearing and the polling loop switch views without awaiting, so the
    /// server list fills in after they return.
    /// </summary>
    private async void ShowSignedIn(SessionStore.Session session)
    {
        SignedOutPanel.IsVisible = false;
        SignedInPanel.IsVisible = true;
        AccountEmailLabel.Text = string.IsNullOrEmpty(session.DisplayName) ? session.Email : session.DisplayName;
        await LoadServersAsync(session);
    }

    private async Task LoadServersAsync(SessionStore.Session session)
    {
        // Cleared first so each appearance rebuilds the list instead of stacking duplicate rows.
        ServersLayout.Children.Clear();
        var servers = await AccountsApi.GetLinkedServersAsync(session.SessionToken);
        // A null list is taken to mean the session is invalid, while an empty list only shows the
        // empty label.
        if (servers == null)
        {
            // The stored session no longer validates (revoked/expired) -- drop back to sign-in.
            SessionStore.Clear();
            ShowSignedOut();
            return;
        }
        ServersEmptyLabel.IsVisible = servers.Count == 0;
        foreach (var server in servers)
        {
            var row = new Button { Text = server.MinecraftName + " → " + server.ServerAddress, Style = (Style)Resources["ServerRowStyle"] };
            // Copied into a local so each row's handler keeps its own server's address.
            var address = server.ServerAddress;
            row.Clicked += async (_, _) =>
            {
                RecentServersStore.AddOrPromote(address);
                await Navigation.PushAsync(new DashboardPage(address));
            };
            ServersLayout.Children.Add(row);
        }
    }

    private async void OnSignInClicked(object sender, EventArgs e)
    {
        ErrorLabel.IsVisible = false;
        // Disabled during the request to stop a second code being requested, and re-enabled
        // whatever the outcome.
        SignInButton.IsEnabled = false;
        var code = await AccountsApi.RequestPairCodeAsync();
        SignInButton.IsEnabled = true;
        if (code == null)
        {
            ErrorLabel.Text = "Couldn't reach the accounts server -- try again shortly.";
            ErrorLabel.IsVisible = true;
            return;
        }
        PairCodeLabel.Text = code;
        PairCodePanel.IsVisible = true;
        PairStatusLabel.Text = "Waiting for confirmation...";

        // Open the page automatically too (same as tapping the button below).
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://relay.pairing-portal.example/account.html"); }
        catch { /* the code is still shown, and can still be opened by hand */ }

        // Cancelling the previous source makes any older loop stop at its next check or delay, so
        // only the newest code is polled.
        pollCts?.Cancel();
        pollCts = new CancellationTokenSource();
        await PollForConfirmationAsync(code, pollCts.Token);
    }

    private async void OnOpenSignInPageClicked(object sender, EventArgs e)
    {
        try
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://relay.pairing-portal.example/account.html");
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Couldn't open the browser: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
    }

    private async Task PollForConfirmationAsync(string code, CancellationToken ct)
    {
        // ~10 minutes total (290 x 2s ticks + the request time each), matching the code's
        // own 10-minute expiry on the server.
        for (var i = 0; i < 290 && !ct.IsCancellationRequested; i++)
        {
            var result = await AccountsApi.PollPairCodeAsync(code);
            // Checked again after the request because the page may have disappeared or a newer
            // sign-in begun meanwhile; a stale result would otherwise overwrite the current view.
            if (ct.IsCancellationRequested) return;
            // A confirmed status without a token, or any status other than those checked here,
            // falls through to the delay and keeps polling; after the last attempt the loop ends
            // with the label unchanged.
            if (result.Status == "confirmed" && result.SessionToken != null)
            {
                var session = new SessionStore.Session
                {
                    SessionToken = result.SessionToken,
                    Email = result.Email ?? "",
                    DisplayName = result.DisplayName ?? "",
                };
                SessionStore.Save(session);
                ShowSignedIn(session);
                return;
            }
            if (result.Status == "expired")
            {
                PairStatusLabel.Text = "That code expired -- tap Sign In to get a new one.";
                return;
            }
            if (result.Status == "not_found")
            {
                PairStatusLabel.Text = "That code is no longer valid -- tap Sign In to get a new one.";
                return;
            }
            // The delay observes the token, so cancelling ends the wait at once instead of after
            // up to two seconds.
            try { await Task.Delay(2000, ct); } catch (TaskCanceledException) { return; }
        }
    }

    private async void OnSubmitIdeaClicked(object sender, EventArgs e)
    {
        var session = SessionStore.Load();
        if (session == null) { ShowSignedOut(); return; }
        // Null or whitespace-only text counts as empty.
        var text = IdeaEditor.Text?.Trim() ?? "";
        if (text.Length == 0) { IdeaStatusLabel.Text = "Type something first."; return; }
        IdeaStatusLabel.Text = "Sending...";
        var ok = await AccountsApi.SubmitIdeaAsync(session.SessionToken, text);
        IdeaStatusLabel.Text = ok ? "Thanks! Sent for review." : "Couldn't send -- try again shortly.";
        if (ok) IdeaEditor.Text = "";
    }

    private async void OnSignOutClicked(object sender, EventArgs e)
    {
        var session = SessionStore.Load();
        // The server's answer is not checked; the local session is cleared either way, so the page
        // always ends signed out.
        if (session != null)
            await AccountsApi.SignOutAsync(session.SessionToken);
        SessionStore.Clear();
        ShowSignedOut();
    }
}
