/*
 * Runs the real client against the session's store and hub. Each test seeds players through the
 * store and starts the client. It then acts through the login panel or a hub push, and runs frames
 * until the screen shows the expected state. The using disposes the session, and most tests end by
 * checking that no callback raised an error.
 */
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>Start, login, log off, remembered login and server pushes, through the real client.</summary>
[Collection(ClientCollection.Name)]
public sealed class ClientStartTests
{
    [Fact]
    public void Login_reaches_the_city_view_showing_the_servers_resources()
    {
        using var s = new ClientSession();
        // The seeded 640 differs from the 1,200 a new player shows in the push test, so the label
        // can only match once the server's state has arrived.
        s.Store.GetOrCreate("alice", "pw1").Update(p => p.State.Resources.Food = 640);
        s.StartClient();

        s.LogIn("alice", "pw1");

        // Both conditions must hold together, because the panel hiding alone can come before the
        // state reaches the HUD.
        s.RunUntil(() => !s.LoginPanel.Visible && s.FoodLabel.TooltipText == "Food: 640", "the city view with the server's food");
        s.AssertNoCallbackErrors();
    }

    [Theory]
    [InlineData("", "pw1", "Please enter username/email and password.")]
    [InlineData("bob", "wrong", "Error: Invalid username or password.")]
    public void Login_is_refused_with_the_clients_message(string user, string password, string message)
    {
        using var s = new ClientSession();
        // Bob exists with another password, so the second case fails on the password and not on an
        // unknown user.
        s.Store.GetOrCreate("bob", "right");
        s.StartClient();

        s.LogIn(user, password);

        s.RunUntil(() => s.AuthStatus.Text == message, message);
        Assert.True(s.LoginPanel.Visible);
    }

    [Fact]
    public void Log_off_returns_to_the_login_panel_and_the_next_start_remembers_the_user()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogIn("carol", "pw1");
        s.RunUntil(() => !s.LoginPanel.Visible, "the city view");

        s.LogOff();
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel after log off");

        // Starting again in the same session stands for a relaunch, and the username field then
        // holds the last user who logged in.
        s.StartClient();
        Assert.Equal("carol", s.UsernameInput.Text);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_state_update_pushed_by_the_server_changes_the_city_view()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogIn("dave", "pw1");
        s.RunUntil(() => !s.LoginPanel.Visible && s.FoodLabel.TooltipText == "Food: 1,200", "the city view");

        var player = s.Store.Find("dave")!;
        player.Update(p => p.State.Resources.Food = 777);
        // The push is retried each frame until it reports more than zero recipients, so it is not
        // sent before the client's socket counts.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.PushStateAsync(player)) > 0, "the client's WebSocket");

        s.RunUntil(() => s.FoodLabel.TooltipText == "Food: 777", "the pushed food");
        s.AssertNoCallbackErrors();
    }
}
