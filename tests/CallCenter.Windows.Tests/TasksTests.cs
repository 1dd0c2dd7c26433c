/*
 * Tests the tasks panel (campaign contacts and callbacks), the history panel and page, and the
 * dashboard against the stub API's seeded state, with a hub connection available from HubTestBase.
 * SignedInPanelAsync renders the toast area and a TasksPanel whose OnCallRequested numbers go into
 * _requested instead of being dialled. StoreCall writes call records straight into the shared
 * state under its lock, so lists and figures pick them up on their next load. Assertions check
 * both the rendered markup and the records in State.
 */
using System.Net.Http.Json;
using Bunit;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Components;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Pages.Calls;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class TasksTests : HubTestBase
{
    /// <summary>
    /// Holds the numbers the panel asked to have dialled, in order. Nothing dials them.
    /// </summary>
    private readonly List<string> _requested = new();
    /// <summary>
    /// Each test assigns this before any action that raises a toast; until then it is null!.
    /// </summary>
    private IRenderedComponent<ToastNotification> _toasts = null!;

    private async Task<IRenderedComponent<TasksPanel>> SignedInPanelAsync()
    {
        await SignInAsync("operator", "Operator1!");
        _toasts = Render<ToastNotification>();
        return Render<TasksPanel>(p => p.Add(x => x.OnCallRequested, n => _requested.Add(n)));
    }

    /// <summary>A call as the call-record routes store it, started five minutes ago.</summary>
    private void StoreCall(int direction, int status, string number, int answeredSeconds)
    {
        // The start time is five minutes back, so the call counts as today's. Direction 1 makes
        // the number the caller and 1001 the callee; any other direction swaps them. AnsweredAt is
        // set only when answeredSeconds > 0. For example, StoreCall(2, 6, "05321112233", 90)
        // stores an outgoing call of 90 seconds answered at its start.
        var started = DateTime.UtcNow.AddMinutes(-5);
        lock (State.Lock)
            State.Calls.Add(new StubCall
            {
                Id = State.NextId(State.Calls, c => c.Id), CustomerId = 1, AgentUserId = 1, DirectionId = direction,
                StatusId = status, CallerNumber = direction == 1 ? number : "1001", CalleeNumber = direction == 1 ? "1001" : number,
                StartedAt = started, AnsweredAt = answeredSeconds > 0 ? started : null, DurationSeconds = answeredSeconds
            });
    }

    [Fact]
    public async Task Campaign_list_calls_a_contact_and_saves_a_result_with_its_note()
    {
        var panel = await SignedInPanelAsync();
        // The seeded campaign has 3 contacts, 2 of them pending.
        panel.WaitForAssertion(() => Assert.Contains("2 bekliyor / 3 toplam", panel.Markup), Wait);

        // Calling the first contact moves it to status 2 and passes its number through
        // OnCallRequested.
        await panel.InvokeAsync(() => panel.FindAll(".task-item")[0].QuerySelector("button[title=Ara]")!.Click());
        await WaitUntilAsync(() => _requested.Count == 1);
        Assert.Equal((2, "05321112233"), (State.CampaignContacts[0].StatusId, _requested[0]));

        await panel.InvokeAsync(() => panel.FindAll(".task-item")[1].QuerySelectorAll("button").Single(b => b.TextContent == "Ulasildi").Click());
        await panel.InvokeAsync(() => panel.Find("textarea").Change("Teklif kabul edildi"));
        await panel.InvokeAsync(() => panel.FindAll(".modal-footer button").Single(b => b.TextContent == "Kaydet").Click());

        // The count falls to 0 pending: the first contact is being called and the second now has
        // its result.
        panel.WaitForAssertion(() => Assert.Contains("0 bekliyor / 3 toplam", panel.Markup), Wait);
        Assert.Equal((3, "Teklif kabul edildi"), (State.CampaignContacts[1].StatusId, State.CampaignContacts[1].ResultNotes));

        // A result the server refuses (the contact went to another agent) says so.
        lock (State.Lock) State.CampaignContacts[0].AssignedUserId = 2;
        await panel.InvokeAsync(() => panel.FindAll(".task-item")[0].QuerySelectorAll("button").Single(b => b.TextContent == "Ulasildi").Click());
        await panel.InvokeAsync(() => panel.FindAll(".modal-footer button").Single(b => b.TextContent == "Kaydet").Click());
        _toasts.WaitForAssertion(() => Assert.Contains("Durum guncellenemedi.", _toasts.Markup), Wait);
    }

    [Fact]
    public async Task Callbacks_taken_in_the_dialer_revert_unanswered_complete_when_reached_and_new_ones_arrive_by_hub()
    {
        await SignInAsync("operator", "Operator1!");
        _toasts = Render<ToastNotification>();
        await ConnectHubAsync();
        var dialer = Render<Dialer>();
        dialer.WaitForAssertion(() => Assert.Contains("SIP Kayitli", dialer.Markup), Wait);
        var panel = dialer.FindComponent<TasksPanel>();
        // The second nav link shows the callbacks, and the badge shows one open callback.
        await panel.InvokeAsync(() => panel.FindAll(".nav-link")[1].Click());
        panel.WaitForAssertion(() => Assert.Equal("1", panel.Find(".badge.bg-danger").TextContent), Wait);

        // Busy on every line: the Dialer's failed attempts end in the revert.
        lock (State.Lock) State.SipNumbers.Insert(0, new StubSipNumber { Number = "05334445566", ResponseCode = 486 });
        await panel.InvokeAsync(() => panel.Find("button[title='Geri Ara']").Click());
        dialer.WaitForAssertion(() => Assert.Contains("Hat mesgul", dialer.Markup), Wait);
        panel.WaitForAssertion(() => Assert.Contains("BEKLIYOR", panel.Markup), Wait);
        // Then it rings unanswered until the agent hangs up.
        lock (State.Lock) State.SipNumbers[0] = new StubSipNumber { Number = "05334445566", RingMs = 60000 };

        await panel.InvokeAsync(() => panel.Find("button[title='Geri Ara']").Click());
        panel.WaitForAssertion(() => Assert.Contains("ARANIYOR", panel.Markup), Wait);
        await WaitUntilAsync(() => { lock (State.Lock) return State.SipCalls.LastOrDefault() is { Number: "05334445566", State: "Ringing" }; });
        // Hanging up while the call rings puts the callback back to pending.
        await dialer.InvokeAsync(() => dialer.Find("button.call-end").Click());
        panel.WaitForAssertion(() => Assert.Contains("BEKLIYOR", panel.Markup), Wait);

        // A missed call creates a new callback, and the hub pushes it to the panel with a toast.
        await StubPostAsync("stub/missed-call", new MissedCallRequest("05551234567", 1, "Iade"));
        _toasts.WaitForAssertion(() => Assert.Contains("Yeni bir geri arama gorevi atandi.", _toasts.Markup), Wait);
        Assert.Contains("05551234567", panel.Markup);

        // Reached: answered, then ended into after-call work.
        lock (State.Lock) State.SipNumbers.RemoveAll(n => n.Number == "05334445566");
        await panel.InvokeAsync(() => panel.Find("button[title='Geri Ara']").Click());
        dialer.WaitForElement("button.call-hold", Wait);
        await dialer.InvokeAsync(() => dialer.Find("button.call-end").Click());
        panel.WaitForAssertion(() => Assert.DoesNotContain("05334445566", panel.Markup), Wait);
    }

    [Fact]
    public async Task A_callback_taken_by_another_agent_is_refused()
    {
        var panel = await SignedInPanelAsync();
        await panel.InvokeAsync(() => panel.FindAll(".nav-link")[1].Click());
        panel.WaitForElement("button[title='Geri Ara']", Wait);

        // A second client signs in as the team leader with its own bearer token, so it takes the
        // callback before the operator does.
        using var other = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        var login = await (await other.PostAsJsonAsync("api/auth/login", new LoginRequest { UserName = "lider", Password = "Lider123!" }))
            .Content.ReadFromJsonAsync<LoginResponse>();
        other.DefaultRequestHeaders.Authorization = new("Bearer", login!.Token);
        Assert.True((await other.PostAsync("api/calls/2/start-callback", null)).IsSuccessStatusCode);

        await panel.InvokeAsync(() => panel.Find("button[title='Geri Ara']").Click());
        _toasts.WaitForAssertion(() => Assert.Contains("Gorev alinamadi: Bu geri arama baska bir temsilci tarafindan alinmis.", _toasts.Markup), Wait);
        // The refused callback never reaches OnCallRequested.
        Assert.Empty(_requested);
        // The callback stays with the agent whose id is 2, the one who took it first.
        Assert.Equal(2, State.Calls.Single(c => c.Id == 2).CallbackAgentUserId);
    }

    [Fact]
    public async Task History_panel_lists_the_agents_calls_filters_by_number_and_direction_and_refreshes()
    {
        await SignInAsync("operator", "Operator1!");
        var panel = Render<HistoryPanel>();
        // Two of the seeded calls belong to this agent.
        panel.WaitForAssertion(() => Assert.Equal(2, panel.FindAll("tbody tr").Count), Wait);

        await panel.InvokeAsync(() => panel.Find("input").Input("0533"));
        Assert.Single(panel.FindAll("tbody tr"));
        await panel.InvokeAsync(() => panel.Find("input").Input(""));
        // The text filter is cleared before the direction filter is set, so only direction 2
        // applies.
        await panel.InvokeAsync(() => panel.FindAll("select")[0].Change("2"));
        Assert.Contains("05321112233", panel.Find("tbody").TextContent);
        Assert.Single(panel.FindAll("tbody tr"));

        // The new outgoing call is stored behind the page, and it appears only after Yenile. The
        // direction filter stays set, so the count becomes 2.
        StoreCall(2, 8, "05009998877", 0);
        await panel.InvokeAsync(() => panel.Find("button[title=Yenile]").Click());
        panel.WaitForAssertion(() => Assert.Equal(2, panel.FindAll("tbody tr").Count), Wait);
    }

    [Fact]
    public async Task History_page_filters_by_status()
    {
        // Adding one call with status 7 to the seeded calls gives 3 rows, two of them with status
        // 7.
        StoreCall(1, 7, "05009998877", 0);
        await SignInAsync("operator", "Operator1!");
        var page = Render<History>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("tbody tr").Count), Wait);

        await page.InvokeAsync(() => page.FindAll("select")[1].Change("7"));

        Assert.Equal(2, page.FindAll("tbody tr").Count);
        Assert.All(page.FindAll("tbody tr"), r => Assert.Contains("Cevapsiz", r.TextContent));
    }

    [Fact]
    public async Task Dashboard_shows_todays_figures_from_the_stored_calls_and_call_back_links()
    {
        StoreCall(2, 6, "05321112233", 90);
        StoreCall(1, 7, "05334445566", 0);
        await SignInAsync("operator", "Operator1!");

        var page = Render<Dashboard>();

        // The four rows are the two seeded calls and the two stored here, yet the "today" figures
        // count only the two stored ones.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("tbody tr").Count), Wait);
        Assert.Contains("dialer?number=05321112233", page.FindAll("tbody a").Select(a => a.GetAttribute("href")));
        // Each card's text is split into lines, trimmed and joined with spaces, so a label and its
        // value compare as one string such as "Cevaplanan 1".
        var figures = page.FindAll(".card-body").Select(c => c.TextContent.Split('\n').Select(s => s.Trim())).Select(p => string.Join(" ", p)).ToList();
        Assert.Contains("Bugun Toplam 2", figures);
        Assert.Contains("Cevaplanan 1", figures);
        Assert.Contains("Cevapsiz 1", figures);
        Assert.Contains("Giden 1", figures);
        // The one answered call lasted 90 seconds, which shows as 1:30.
        Assert.Contains("Ort. Sure 1:30", figures);
    }

    [Fact]
    public async Task Dashboard_shows_a_company_admin_the_web_panel_notice()
    {
        await SignInAsync("admin", "Admin123!");
        var page = Render<Dashboard>();
        page.WaitForAssertion(() => Assert.Contains("Web Paneli", page.Markup), Wait);
        // The admin gets the notice and no call tables.
        Assert.Empty(page.FindAll("tbody"));
    }
}
