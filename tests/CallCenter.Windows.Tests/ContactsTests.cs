using AngleSharp.Dom;
using Bunit;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class ContactsTests : AppTestBase
{
    private static string[] Names(IRenderedComponent<Contacts> page) =>
        page.FindAll(".list-group-item .fw-bold").Select(e => e.TextContent).ToArray();

    private static IElement Row(IRenderedComponent<Contacts> page, string name) =>
        page.FindAll(".list-group-item").Single(e => e.TextContent.Contains(name));

    [Fact]
    public async Task Contacts_lists_searches_shows_favourites_and_toggles_a_star()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(["Ali Veli", "Fatma Sahin", "Hasan Celik"], Names(page)));

        page.Find("input").Input("LOJISTIK");
        page.WaitForAssertion(() => Assert.Equal(["Fatma Sahin"], Names(page)));
        Row(page, "Fatma Sahin").QuerySelector("button[title=Favori]")!.Click();
        page.Find(".mb-2 > .btn").Click();

        page.WaitForAssertion(() => Assert.Equal(["Ali Veli", "Fatma Sahin"], Names(page)));
    }

    [Fact]
    public async Task Team_leader_adds_edits_and_deletes_but_an_empty_name_saves_nothing()
    {
        await SignInAsync("lider", "Lider123!");
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        page.Find(".page-header .btn-primary").Click();
        page.FindAll(".modal-body input")[1].Change("0 (544) 777-88-99");
        page.Find(".modal-footer .btn-primary").Click();
        Assert.Equal(3, State.Contacts.Count);
        page.FindAll(".modal-body input")[0].Change("Deniz Ak");
        page.Find(".modal-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Equal("05447778899", State.Contacts.Single(c => c.FullName == "Deniz Ak").PhoneNumber));

        page.WaitForAssertion(() => Row(page, "Deniz Ak").QuerySelector("button[title=Duzenle]")!.Click());
        page.FindAll(".modal-body input")[2].Change("Ak Ltd");
        page.Find(".modal-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Ak Ltd", Row(page, "Deniz Ak").TextContent));

        Row(page, "Deniz Ak").QuerySelector("button[title=Sil]")!.Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(State.Contacts, c => c.FullName == "Deniz Ak"));
    }

    [Fact]
    public async Task Operator_sees_no_add_edit_or_delete()
    {
        await SignInAsync("operator", "Operator1!");
        // MainLayout loads the permissions the page reads.
        await Services.GetRequiredService<WindowsPermissionService>().LoadAsync();
        var page = Render<Contacts>();
        page.WaitForAssertion(() => Assert.Equal(3, Names(page).Length));

        Assert.Empty(page.FindAll(".page-header .btn-primary, button[title=Duzenle], button[title=Sil]"));
    }

    [Fact]
    public async Task Dialer_contacts_tab_and_contact_picker_fill_the_number()
    {
        await SignInAsync("operator", "Operator1!");
        var dialer = Render<Dialer>();
        dialer.WaitForAssertion(() => Assert.Equal(3, dialer.FindAll(".contacts-panel-inner .list-group-item").Count));

        dialer.FindAll(".contacts-panel-inner .list-group-item")[1].QuerySelector("button[title=Ara]")!.Click();
        dialer.WaitForAssertion(() => Assert.Equal("05334445566", dialer.Find(".number-input").GetAttribute("value")));

        dialer.Find(".contacts-btn").Click();
        dialer.WaitForAssertion(() => Assert.Equal(["Ali Veli"], dialer.FindAll(".contact-pick-item .fw-medium").Select(e => e.TextContent)));
        var search = dialer.Find(".contact-picker-search input");
        search.Input("celik");
        search.KeyUp("k");
        dialer.WaitForAssertion(() => Assert.Equal(["Hasan Celik"], dialer.FindAll(".contact-pick-item .fw-medium").Select(e => e.TextContent)));
        dialer.Find(".contact-pick-item").Click();
        Assert.Equal("02125556677", dialer.Find(".number-input").GetAttribute("value"));
    }
}
