/*
 * Tests the SipAccounts admin page against the server State: listing gateways with line counts,
 * creating, editing and deleting gateways and their lines, and saving while offline. Every test
 * starts signed in as admin, with toast messages collected in _toasts. It renders the list and
 * waits for the four seeded rows before clicking. Helpers find buttons and rows by their text.
 * WaitForLines waits out the form's line requests, so no assertion runs against a render still
 * due. The offline tests queue saves locally and push them with
 * BackgroundSyncService.FlushOnceAsync before checking State.
 */
using AngleSharp.Dom;
using Bunit;
using CallCenter.Server;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class SipAccountTests : AppTestBase
{
    /// <summary>
    /// Every toast message shown during a test, in order, added by the handler subscribed in
    /// InitializeAsync.
    /// </summary>
    private readonly List<string> _toasts = new();

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await SignInAsync("admin", "Admin123!");
        Services.GetRequiredService<ToastService>().OnShow += t => _toasts.Add(t.Message);
    }

    /// <summary>
    /// Takes the first button in document order whose text contains the given text, so a short text
    /// also matches longer labels.
    /// </summary>
    private static IElement Button(IRenderedComponent<SipAccounts> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Contains(text));

    /// <summary>
    /// Single fails the test if no row, or more than one row, contains the name.
    /// </summary>
    private static IElement Row(IRenderedComponent<SipAccounts> page, string name) =>
        page.FindAll("tbody tr").Single(r => r.TextContent.Contains(name));

    private IRenderedComponent<SipAccounts> RenderList()
    {
        var page = Render<SipAccounts>();
        // Four rows mean the seeded gateways have loaded.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("tbody tr").Count));
        return page;
    }

    /// <summary>
    /// Reads the server-side account by exact name under State.Lock, and returns null when no
    /// account has that name.
    /// </summary>
    private StubSipAccount? Gateway(string name) { lock (State.Lock) return State.SipAccounts.SingleOrDefault(a => a.Name == name); }

    /// <summary>Waits until the form shows the text and no line request is running, so no render is still due.</summary>
    private static void WaitForLines(IRenderedComponent<SipAccounts> page, Func<string, bool> condition) =>
        page.WaitForAssertion(() =>
        {
            Assert.True(condition(page.Find(".modal-body").TextContent));
            Assert.Empty(page.FindAll(".modal-body button[disabled]"));
        });

    private static async Task OpenEditAsync(IRenderedComponent<SipAccounts> page, string name)
    {
        await Row(page, name).QuerySelector("button[title=Duzenle]")!.ClickAsync(new());
        // "Kanal 1" appears once the gateway's lines have loaded into the form.
        WaitForLines(page, text => text.Contains("Kanal 1"));
    }

    /// <summary>Gives the open form "Sube Gateway" the server 127.0.0.1 and a line 3001, and saves it.</summary>
    private static async Task SaveWithLine3001Async(IRenderedComponent<SipAccounts> page)
    {
        await page.InvokeAsync(() => page.Find("input[placeholder='sip.example.com']").ChangeAsync(new() { Value = "127.0.0.1" }));
        await Button(page, "Hat Ekle").ClickAsync(new());
        // In a line box, input 0 is the channel, input 1 the username and input 2 the third field.
        await page.InvokeAsync(() => page.FindAll(".modal-body .border.rounded.p-2 input")[1].ChangeAsync(new() { Value = "3001" }));
        await page.InvokeAsync(() => page.FindAll(".modal-body .border.rounded.p-2 input")[2].ChangeAsync(new() { Value = "sip3001" }));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        // "1 / 1" in the new row shows the saved gateway with its one line.
        page.WaitForAssertion(() => Assert.Contains("1 / 1", Row(page, "Sube Gateway").TextContent));
    }

    [Fact]
    public async Task List_shows_gateways_with_line_counts_and_Yenile_reloads()
    {
        var page = RenderList();
        Assert.Contains("3 / 3", Row(page, "GoIP Merkez").TextContent);
        Assert.Contains("2 / 2", Row(page, "GoIP Yedek").TextContent);

        lock (State.Lock) State.SipAccounts.Add(new StubSipAccount { Id = 9, CustomerId = 1, Name = "Sube", Server = "127.0.0.1" });
        // The account was added to State directly, so it appears only after "Yenile" reloads, and
        // with no lines it shows "0 / 0".
        await Button(page, "Yenile").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Contains("0 / 0", Row(page, "Sube").TextContent));
    }

    [Fact]
    public async Task New_gateway_needs_name_and_server_keeps_codec_order_and_its_lines()
    {
        var page = RenderList();
        await Button(page, "Yeni Gateway").ClickAsync(new());
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        // The name is checked before the server, so an empty form reports the name first.
        Assert.Equal("Gateway adi zorunludur.", page.Find(".alert-danger").TextContent);
        await page.InvokeAsync(() => page.Find("input[placeholder='Ornek: Ofis Gateway']").ChangeAsync(new() { Value = "Sube Gateway" }));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        Assert.Equal("Sunucu adresi zorunludur.", page.Find(".alert-danger").TextContent);

        await page.InvokeAsync(() => page.Find("#codecPcma").ChangeAsync(new() { Value = true }));
        await page.InvokeAsync(() => page.Find("#codecOpus").ChangeAsync(new() { Value = true }));
        await SaveWithLine3001Async(page);

        // Only the two ticked codecs are stored, as a JSON array in the order pcma, opus.
        Assert.Equal("[\"pcma\",\"opus\"]", Gateway("Sube Gateway")!.PreferredCodecs);
        lock (State.Lock) Assert.Single(State.SipLines, l => l.SipAccountId == Gateway("Sube Gateway")!.Id && l.Username == "3001");
    }

    [Fact]
    public async Task Gateway_added_here_is_in_the_dialers_list_and_registers_on_its_line()
    {
        var page = RenderList();
        await Button(page, "Yeni Gateway").ClickAsync(new());
        await page.InvokeAsync(() => page.Find("input[placeholder='Ornek: Ofis Gateway']").ChangeAsync(new() { Value = "Sube Gateway" }));
        await SaveWithLine3001Async(page);

        await SignInAsync("operator", "Operator1!");
        var dialer = Render<Dialer>();
        dialer.WaitForAssertion(() => Assert.Contains("SIP Kayitli", dialer.Markup));
        var gateway = Gateway("Sube Gateway")!;
        Assert.Contains("Sube Gateway", dialer.Find(".dialer-header select").TextContent);
        // Selecting the gateway's id in the header select makes the Dialer register on one of its
        // lines.
        await dialer.InvokeAsync(() => dialer.Find(".dialer-header select").Change(gateway.Id.ToString()));

        await WaitUntilAsync(() =>
        {
            lock (State.Lock) return State.SipRegistrations.Any(r => State.SipLines.Single(l => l.Id == r.LineId).SipAccountId == gateway.Id);
        });
        dialer.WaitForAssertion(() => Assert.Contains("SIP Kayitli", dialer.Markup));
    }

    [Fact]
    public async Task Edit_loads_fields_and_lines_adds_and_deletes_a_line_and_saves()
    {
        var page = RenderList();
        await OpenEditAsync(page, "GoIP Merkez");
        Assert.Equal("GoIP Merkez", page.Find("input[placeholder='Ornek: Ofis Gateway']").GetAttribute("value"));
        Assert.True(page.Find("#codecPcmu").HasAttribute("checked"));

        await Button(page, "Hat Ekle").ClickAsync(new());
        // The new-line box's first button saves the line, and with only channel 7 entered, the
        // save is refused for the missing username.
        await page.InvokeAsync(() => page.FindAll(".border-primary input")[0].ChangeAsync(new() { Value = "7" }));
        await page.InvokeAsync(() => page.FindAll(".border-primary button")[0].ClickAsync(new()));
        Assert.Equal("Hat kullanici adi zorunludur.", page.Find(".alert-danger").TextContent);
        await page.InvokeAsync(() => page.FindAll(".border-primary input")[1].ChangeAsync(new() { Value = "1007" }));
        await page.InvokeAsync(() => page.FindAll(".border-primary input")[2].ChangeAsync(new() { Value = "sip1007" }));
        await page.InvokeAsync(() => page.FindAll(".border-primary button")[0].ClickAsync(new()));
        WaitForLines(page, text => text.Contains("Kanal 7 — 1007"));

        // The first delete button in the form removes the channel 1 line.
        await page.InvokeAsync(() => page.FindAll(".modal-body .btn-outline-danger")[0].ClickAsync(new()));
        WaitForLines(page, text => !text.Contains("Kanal 1 — 1001"));

        await page.InvokeAsync(() => page.Find("input[placeholder='Ornek: Ofis Gateway']").ChangeAsync(new() { Value = "GoIP Merkez 2" }));
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        // The count stays "3 / 3" because one line was added and one deleted.
        page.WaitForAssertion(() => Assert.Contains("3 / 3", Row(page, "GoIP Merkez 2").TextContent));
        Assert.Equal("127.0.0.1", Gateway("GoIP Merkez 2")!.Domain);
    }

    [Fact]
    public async Task Gateway_is_deleted_from_the_form_and_the_list_but_not_while_a_line_serves_a_signed_in_agent()
    {
        StubUser agent;
        lock (State.Lock)
        {
            agent = State.Users.Single(u => u.UserName == "operator");
            State.SipLines.Single(l => l.Id == 4).AssignedUserId = agent.Id;
        }
        State.IssueToken(agent);
        var page = RenderList();

        await Row(page, "GoIP Yedek").QuerySelector("button[title=Sil]")!.ClickAsync(new());
        // GoIP Yedek cannot be deleted while the signed-in operator holds its line: a failure
        // toast shows and the gateway stays in State.
        page.WaitForAssertion(() => Assert.Contains("Silme islemi basarisiz.", _toasts));
        Assert.NotNull(Gateway("GoIP Yedek"));

        await OpenEditAsync(page, "GoIP Merkez");
        await Button(page, "Sil").ClickAsync(new());
        await Button(page, "Evet, Sil").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("tbody tr").Count));
        Assert.Null(Gateway("GoIP Merkez"));

        // Revoking the operator's tokens ends that sign-in, so the same delete now succeeds.
        State.RevokeTokensOf(agent.Id);
        await Row(page, "GoIP Yedek").QuerySelector("button[title=Sil]")!.ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        // The lines of both deleted gateways, accounts 1 and 2, are removed as well.
        lock (State.Lock) Assert.DoesNotContain(State.SipLines, l => l.SipAccountId is 1 or 2);
    }

    [Fact]
    public async Task Gateway_saved_offline_is_queued_and_reaches_the_server_once_it_is_back()
    {
        var page = RenderList();
        await Button(page, "Yeni Gateway").ClickAsync(new());
        await page.InvokeAsync(() => page.Find("input[placeholder='Ornek: Ofis Gateway']").ChangeAsync(new() { Value = "Sube Gateway" }));
        await page.InvokeAsync(() => page.Find("input[placeholder='sip.example.com']").ChangeAsync(new() { Value = "127.0.0.1" }));
        await Button(page, "Hat Ekle").ClickAsync(new());
        await page.InvokeAsync(() => page.FindAll(".modal-body .border.rounded.p-2 input")[1].ChangeAsync(new() { Value = "3001" }));
        await page.InvokeAsync(() => page.FindAll(".modal-body .border.rounded.p-2 input")[2].ChangeAsync(new() { Value = "sip3001" }));
        // Going offline just before submitting sends the save to the local queue, which the queued
        // toast reports.
        State.Offline = true;
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        page.WaitForAssertion(() => Assert.Contains("Gateway eklendi (cevrimdisi kuyruga eklendi).", _toasts));

        State.Offline = false;
        await Services.GetRequiredService<BackgroundSyncService>().FlushOnceAsync(CancellationToken.None);

        Assert.NotNull(Gateway("Sube Gateway"));
        lock (State.Lock) Assert.Single(State.SipLines, l => l.SipAccountId == Gateway("Sube Gateway")!.Id && l.Username == "3001");
    }

    [Fact]
    public async Task Buffered_edit_updates_the_gateway_it_came_from_and_is_sent_once()
    {
        var page = RenderList();
        await OpenEditAsync(page, "GoIP Yedek");
        await page.InvokeAsync(() => page.Find("input[placeholder='Ornek: Ofis Gateway']").ChangeAsync(new() { Value = "GoIP Yedek 2" }));
        State.Offline = true;
        await page.InvokeAsync(() => page.Find("form").SubmitAsync());
        page.WaitForAssertion(() => Assert.Contains("Gateway guncellendi (cevrimdisi kuyruga eklendi).", _toasts));
        State.Offline = false;
        var sync = Services.GetRequiredService<BackgroundSyncService>();

        // The first flush renames account 2 in State instead of creating a new account.
        await sync.FlushOnceAsync(CancellationToken.None);
        // A later server-side rename reveals whether the second flush sends the edit again.
        lock (State.Lock) State.SipAccounts.Single(a => a.Id == 2).Name = "Sunucuda degisti";
        await sync.FlushOnceAsync(CancellationToken.None);

        // Account 1 is unchanged and account 2 keeps the server's newer name, so the edit reached
        // its own gateway only once.
        lock (State.Lock) Assert.Equal(["GoIP Merkez", "Sunucuda degisti"], State.SipAccounts.Take(2).Select(a => a.Name));
        Assert.Empty(await Services.GetRequiredService<ILocalRepository>().GetUnsyncedSipAccountsAsync());
    }
}
