/*
 * Tests the contacts page and the Dialer's contact tab and picker against the server's contact
 * list, which holds three contacts at the start of each test. Names and Row read the rendered
 * list, and each user action runs inside InvokeAsync. Team-leader tests add, edit and delete,
 * while the operator test checks those controls are absent. The last test makes changes while the
 * server is offline and checks that BackgroundSyncService later sends them in order.
 */
using AngleSharp.Dom;
using Bunit;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class ContactsTests : SipTestBase
{
    /// <summary>
    /// Returns the bold name text of each list item in display order.
    /// </summary>
    private static string[] Names(IRenderedComponent<Contacts> page) =>
        page.FindAll(".list-group-item .fw-bold").Select(e => e.TextContent).ToArray();

    /// <summary>
    /// Single throws unless exactly one list item contains the name.
    /// </summary>
    private static IElement Row(IRenderedComponent<Contacts> page, string name) =>
        page.FindAll(".list-group-item").Single(e => e.TextContent.Contains(name));

    [Fact]
    public async Task Contacts_lists_searches_shows_favourites_and_toggles_a_star()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(["Ali Veli", "Fatma Sahin", "Hasan Celik"], Names(page)));

        // The query is in upper case and still matches one contact.
        await page.InvokeAsync(() => page.Find("input").InputAsync(new() { Value = "LOJISTIK" }));
        Assert.Equal(["Fatma Sahin"], Names(page));
        // Stars the matched contact; the .mb-2 button then shows favourites, which list that
        // contact and one that was already a favourite.
        await Row(page, "Fatma Sahin").QuerySelector("button[title=Favori]")!.ClickAsync(new());
        await page.InvokeAsync(() => page.Find(".mb-2 > .btn").ClickAsync(new()));

        Assert.Equal(["Ali Veli", "Fatma Sahin"], Names(page));
    }

    [Fact]
    public async Task Team_leader_adds_edits_and_deletes_but_an_empty_name_saves_nothing()
    {
        await SignInAsync("lider", "Lider123!");
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        await page.InvokeAsync(() => page.Find(".page-header .btn-primary").ClickAsync(new()));
        // Only the second input, the phone, is filled; saving with an empty name adds nothing to
        // the server's three contacts.
        await page.InvokeAsync(() => page.FindAll(".modal-body input")[1].Change("0 (544) 777-88-99"));
        await page.InvokeAsync(() => page.Find(".modal-footer .btn-primary").ClickAsync(new()));
        Assert.Equal(3, State.Contacts.Count);
        // With the name filled the save goes through, and the phone typed with spaces, brackets
        // and dashes is stored as digits only.
        await page.InvokeAsync(() => page.FindAll(".modal-body input")[0].Change("Deniz Ak"));
        await page.InvokeAsync(() => page.Find(".modal-footer .btn-primary").ClickAsync(new()));
        Assert.Equal("05447778899", State.Contacts.Single(c => c.FullName == "Deniz Ak").PhoneNumber);

        await Row(page, "Deniz Ak").QuerySelector("button[title=Duzenle]")!.ClickAsync(new());
        // The third input is edited, and the list row shows the new value after saving.
        await page.InvokeAsync(() => page.FindAll(".modal-body input")[2].Change("Ak Ltd"));
        await page.InvokeAsync(() => page.Find(".modal-footer .btn-primary").ClickAsync(new()));
        Assert.Contains("Ak Ltd", Row(page, "Deniz Ak").TextContent);

        // Deleting brings the server back to three contacts and removes the row.
        await Row(page, "Deniz Ak").QuerySelector("button[title=Sil]")!.ClickAsync(new());
        Assert.Equal(3, State.Contacts.Count);
        Assert.DoesNotContain("Deniz Ak", Names(page));
    }

    [Fact]
    public async Task Operator_sees_no_add_edit_or_delete()
    {
        await SignInAsync("operator", "Operator1!");
        // MainLayout loads the permissions the page reads.
        await Services.GetRequiredService<WindowsPermissionService>().LoadAsync();
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        // None of the add, edit or delete buttons are rendered for the operator.
        Assert.Empty(page.FindAll(".page-header .btn-primary, button[title=Duzenle], button[title=Sil]"));
    }

    [Fact]
    public async Task Dialer_contacts_tab_and_contact_picker_fill_the_number()
    {
        await SignInAsync("operator", "Operator1!");
        var dialer = Render<Dialer>();
        // Registration re-renders the page; act on it once it is settled.
        dialer.WaitForAssertion(() => Assert.Contains("SIP Kayitli", dialer.Markup));
        // The Dialer's contacts tab lists the same three contacts.
        dialer.WaitForAssertion(() => Assert.Equal(3, dialer.FindAll(".contacts-panel-inner .list-group-item").Count));

        // Opening the picker first lists a single contact.
        await dialer.InvokeAsync(() => dialer.Find(".contacts-btn").ClickAsync(new()));
        Assert.Equal(["Ali Veli"], dialer.FindAll(".contact-pick-item .fw-medium").Select(e => e.TextContent));
        await dialer.InvokeAsync(() => dialer.Find(".contact-picker-search input").Input("celik"));
        // The search box gets both the input and a key-up, as a typed key would, before the
        // filtered list is checked.
        await dialer.InvokeAsync(() => dialer.Find(".contact-picker-search input").KeyUpAsync(new KeyboardEventArgs { Key = "k" }));
        Assert.Equal(["Hasan Celik"], dialer.FindAll(".contact-pick-item .fw-medium").Select(e => e.TextContent));
        // Picking a contact copies its number into the number field.
        await dialer.InvokeAsync(() => dialer.Find(".contact-pick-item").ClickAsync(new()));
        Assert.Equal("02125556677", dialer.Find(".number-input").GetAttribute("value"));

        // The call button on the second row of the contacts tab replaces the number.
        await dialer.InvokeAsync(() => dialer.FindAll(".contacts-panel-inner .list-group-item")[1].QuerySelector("button[title=Ara]")!.ClickAsync(new()));
        Assert.Equal("05334445566", dialer.Find(".number-input").GetAttribute("value"));
    }

    [Fact]
    public async Task Call_button_opens_the_dialer_with_the_contacts_number()
    {
        await RegisterAsync();
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        // The call button navigates to the dialer with the contact's number in the query string.
        await page.InvokeAsync(() => Row(page, "Fatma Sahin").QuerySelector("button[title=Ara]")!.Click());

        Assert.EndsWith("/dialer?number=05334445566", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Changes_made_offline_are_queued_then_sent_in_order_once_the_server_is_back_and_a_refused_one_is_dropped()
    {
        await SignInAsync("lider", "Lider123!");
        var toasts = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += toast => toasts.Add(toast.Message);
        var contacts = Services.GetRequiredService<CrmContactService>();
        var sync = Services.GetRequiredService<BackgroundSyncService>();
        var queue = Services.GetRequiredService<ILocalRepository>();
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        // Offline before the add, so the new contact goes to the local queue and the page says so.
        State.Offline = true;
        await page.InvokeAsync(() => page.Find(".page-header .btn-primary").ClickAsync(new()));
        await page.InvokeAsync(() => page.FindAll(".modal-body input")[0].Change("Deniz Ak"));
        await page.InvokeAsync(() => page.FindAll(".modal-body input")[1].Change("05447778899"));
        await page.InvokeAsync(() => page.Find(".modal-footer .btn-primary").ClickAsync(new()));
        Assert.Contains("Kisi eklendi (cevrimdisi kuyruga eklendi)", toasts);
        // Each of these returns false offline and adds one queued change; 99 is not a contact on
        // the server.
        Assert.False(await contacts.UpdateAsync(2, "Fatma Kaya", "05334445566", null, null, false));
        Assert.False(await contacts.DeleteAsync(99));
        Assert.False(await contacts.DeleteAsync(3));
        // A flush while the server is still offline sends nothing, so all four changes stay
        // queued.
        await sync.FlushOnceAsync(CancellationToken.None);
        Assert.Equal(4, (await queue.GetContactChangesAsync()).Count);

        State.Offline = false;
        // Back online, the changes apply in order: contact 2 is renamed, contact 3 is deleted, the
        // delete of 99 is refused and dropped, and the new contact is added last.
        await sync.FlushOnceAsync(CancellationToken.None);
        Assert.Equal(["Ali Veli", "Fatma Kaya", "Deniz Ak"], State.Contacts.Select(c => c.FullName));
        Assert.Empty(await queue.GetContactChangesAsync());

        await Server.StopAsync();
        // With the server stopped the delete fails and is queued, leaving one change.
        Assert.False(await contacts.DeleteAsync(1));
        Assert.Single(await queue.GetContactChangesAsync());
    }
}
