/*
 * Tests the client's SignalR hub behaviour: the agent status badge, the connection indicator, one
 * session per user, the incoming-call popup and the active-calls page. Tests sign in, connect the
 * hub through MainLayout or ConnectHubAsync, then trigger events by posting to the server's stub
 * endpoints or sending through its IHubContext. Both the rendered components and the server's
 * State are checked, with the longer Wait timeout because hub messages arrive off the test thread.
 */
using System.Net.Http.Json;
using Bunit;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Components;
using CallCenter.Windows.Layout;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Pages.Calls;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class HubTests : HubTestBase
{
    private NavigationManager Nav => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// The badge's status text is the sign that the hub connected after the layout rendered.
    /// </summary>
    private async Task<IRenderedComponent<MainLayout>> SignedInLayoutAsync()
    {
        await SignInAsync("operator", "Operator1!");
        var layout = Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.Contains("Musait", layout.Find(".status-badge").TextContent), Wait);
        return layout;
    }

    /// <summary>The operator signed in with the hub connected, and the incoming-call popup.</summary>
    private async Task<IRenderedComponent<IncomingCallNotification>> SignedInPopupAsync()
    {
        await SignInAsync("operator", "Operator1!");
        // No MainLayout is rendered here, so the hub is connected directly before the popup
        // renders.
        await ConnectHubAsync();
        return Render<IncomingCallNotification>();
    }

    /// <summary>
    /// Posts a login for the same user straight to the API, as another device would, without going
    /// through this client's auth service.
    /// </summary>
    private async Task<LoginResponse> SecondSignInAsync() =>
        (await (await StubPostAsync("api/auth/login", new LoginRequest { UserName = "operator", Password = "Operator1!" }))
            .Content.ReadFromJsonAsync<LoginResponse>())!;

    /// <summary>
    /// The server's hub context, used to send messages to every connected client directly.
    /// </summary>
    private IHubClients ServerHub => Server.Services.GetRequiredService<IHubContext<CallCenterHub>>().Clients;

    /// <summary>
    /// Queues an incoming call on the server; a null userName queues it for no particular user.
    /// </summary>
    private async Task<CallNotification> QueueCallAsync(string? userName) =>
        (await (await StubPostAsync("stub/queue-call", new QueueCallRequest("05321112233", "Satis", userName, 1)))
            .Content.ReadFromJsonAsync<CallNotification>())!;

    [Fact]
    public async Task Badge_turns_available_on_connect_and_the_dropdown_sets_the_servers_status()
    {
        var layout = await SignedInLayoutAsync();
        // Connecting makes the server record a status for the signed-in agent.
        await WaitUntilAsync(() => State.AgentStatusIds.GetValueOrDefault(1) == 2);

        await layout.InvokeAsync(() => layout.Find(".status-badge").Click());
        await layout.InvokeAsync(() => layout.FindAll(".status-option").Single(o => o.TextContent.Contains("Mola")).Click());

        // The picked option reaches the server before the badge text is checked.
        await WaitUntilAsync(() => State.AgentStatusIds[1] == 3);
        layout.WaitForAssertion(() => Assert.Contains("Mola", layout.Find(".status-badge").TextContent), Wait);

        // The server's change of this agent's status (the Dialer's after-call work) moves the badge; another agent's does not.
        await Hub.UpdateStatusAsync(6);
        layout.WaitForAssertion(() => Assert.Contains("Arama Sonrasi", layout.Find(".status-badge").TextContent), Wait);
        var otherAgent = new TaskCompletionSource();
        Hub.OnAgentStatusChanged += u => { if (u.UserId == 2) otherAgent.TrySetResult(); };
        // The TaskCompletionSource completes once this client has handled the other agent's
        // update.
        await ServerHub.All.SendAsync("AgentStatusChanged", new AgentStatusUpdate { UserId = 2, StatusId = 3 });
        await otherAgent.Task.WaitAsync(Wait);
        // An empty InvokeAsync lets any pending render finish, so the unchanged badge is checked
        // after the update was handled.
        await layout.InvokeAsync(() => { });
        Assert.Contains("Arama Sonrasi", layout.Find(".status-badge").TextContent);
    }

    [Fact]
    public async Task Wifi_off_shows_while_the_server_is_down_and_goes_when_it_is_back()
    {
        var layout = await SignedInLayoutAsync();
        // Taking the server offline shows the indicator and changes the agent's status on the
        // server.
        await StubPostAsync("stub/offline");
        layout.WaitForElement(".connection-indicator", Wait);
        await WaitUntilAsync(() => State.AgentStatusIds[1] == 1);

        // Once back online the indicator goes and both the badge and the server status return.
        await StubPostAsync("stub/online");
        layout.WaitForAssertion(() => Assert.Empty(layout.FindAll(".connection-indicator")), Wait);
        Assert.Contains("Musait", layout.Find(".status-badge").TextContent);
        await WaitUntilAsync(() => State.AgentStatusIds[1] == 2);
    }

    [Fact]
    public async Task Second_sign_in_logs_the_first_session_out()
    {
        var layout = await SignedInLayoutAsync();
        var firstToken = await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync();
        var warnings = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += m => warnings.Add(m.Message);

        Assert.True((await SecondSignInAsync()).Success);

        // The first session is told of the other sign-in and sent to /login, and its token no
        // longer maps to a user.
        await WaitUntilAsync(() => Nav.Uri.EndsWith("/login"));
        Assert.Contains(warnings, w => w.Contains("baska bir cihazda oturum acti"));
        Assert.Null(State.UserForToken(firstToken));
    }

    [Fact]
    public async Task Second_sign_in_is_refused_while_the_first_session_is_busy()
    {
        var layout = await SignedInLayoutAsync();
        // Sets the same status id that accepting a call sets, so the agent is busy.
        await Hub.UpdateStatusAsync(5);

        var second = await SecondSignInAsync();

        Assert.False(second.Success);
        Assert.Contains("Giris reddedildi", second.ErrorMessage);
        // The refused attempt is refused on the server, the first session shows a notice, and its
        // token stays valid.
        layout.WaitForAssertion(() => Assert.Contains("aktif gorusme nedeniyle reddedildi", layout.Markup), Wait);
        Assert.NotNull(State.UserForToken(await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync()));
    }

    [Fact]
    public async Task Queue_call_pops_up_and_accept_sets_busy_and_opens_the_dialer_with_its_number()
    {
        var popup = await SignedInPopupAsync();

        // The popup shows the queued call's caller, number and queue name.
        await QueueCallAsync("operator");
        popup.WaitForAssertion(() => Assert.Contains("Veli Ticaret", popup.Markup), Wait);
        Assert.Contains("Ali Veli", popup.Markup);
        Assert.Contains("05321112233", popup.Markup);
        Assert.Contains("Satis", popup.Markup);

        await popup.InvokeAsync(() => popup.Find(".call-action-btn.accept").Click());
        // Accepting sets the agent busy on the server, closes the popup and navigates to the
        // dialer with the number.
        await WaitUntilAsync(() => State.AgentStatusIds[1] == 5);
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")), Wait);
        Assert.EndsWith("/dialer?number=05321112233", Nav.Uri);

        var dialer = Render<Dialer>();
        // The Dialer takes the number from the query string.
        dialer.WaitForAssertion(() => Assert.Equal("05321112233", dialer.Find(".number-input").GetAttribute("value")), Wait);
    }

    [Fact]
    public async Task Accept_opens_the_dialer_when_the_call_ends_while_busy_is_being_set()
    {
        var popup = await SignedInPopupAsync();
        var call = await QueueCallAsync("operator");
        popup.WaitForElement(".call-action-btn.accept", Wait);

        // The stand-in's status change waits for its state, held here, while the caller hangs up.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A long-running task takes State.Lock and holds it until released; held.Wait makes sure
        // the lock is taken before the click.
        var holder = Task.Factory.StartNew(() => { lock (State.Lock) { held.Set(); release.Wait(); } }, TaskCreationOptions.LongRunning);
        held.Wait();
        var accept = Task.CompletedTask;
        // The click's task is kept but not awaited, so the accept handler is still waiting on the
        // server when the call ends.
        await popup.InvokeAsync(() => { accept = popup.Find(".call-action-btn.accept").ClickAsync(new()); });
        // The hub's CallEnded message closes the popup while the accept is still blocked.
        await ServerHub.All.SendAsync("CallEnded", call.CallId);
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")), Wait);
        release.Set();
        await holder;

        // Once the lock is released, the pending accept finishes and still navigates to the
        // dialer.
        await accept;
        Assert.EndsWith("/dialer?number=05321112233", Nav.Uri);
    }

    [Fact]
    public async Task Reject_ends_the_call_on_the_server_and_a_server_end_closes_the_popup()
    {
        var popup = await SignedInPopupAsync();

        var rejected = await QueueCallAsync("operator");
        popup.WaitForElement(".call-action-btn.reject", Wait);
        await popup.InvokeAsync(() => popup.Find(".call-action-btn.reject").Click());
        // Rejecting sets the server's call status to 7 and closes the popup.
        await WaitUntilAsync(() => State.Calls.Single(c => c.Id == rejected.CallId).StatusId == 7);
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")), Wait);

        var ended = await QueueCallAsync("operator");
        popup.WaitForElement(".incoming-call-popup", Wait);
        // Ending the call on the server also closes the popup.
        await StubPostAsync($"stub/calls/{ended.CallId}/end");
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")), Wait);
    }

    [Fact]
    public async Task Active_calls_page_lists_active_and_queued_calls_and_follows_hub_events()
    {
        await QueueCallAsync("operator");
        // One call is queued for the operator and one for nobody, both before the team leader
        // signs in.
        await QueueCallAsync(null);
        await SignInAsync("lider", "Lider123!");
        // Permissions are loaded and the hub connected directly because no MainLayout is rendered.
        await Services.GetRequiredService<WindowsPermissionService>().LoadAsync();
        await ConnectHubAsync();
        var page = Render<Active>();
        // At first one call card has actions, and the queued-calls section is shown.
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".call-card-actions")), Wait);
        Assert.Contains("Kuyrukta Bekleyen Aramalar", page.Markup);

        var call = await QueueCallAsync("lider");
        // A new call for the team leader arrives through the hub and adds a second card.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".call-card-actions").Count), Wait);

        await StubPostAsync($"stub/calls/{call.CallId}/end");
        // Ending that call on the server removes its card through the hub.
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".call-card-actions")), Wait);
    }
}
