using Bunit;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class AuthTests : AppTestBase
{
    private NavigationManager Nav => Services.GetRequiredService<NavigationManager>();

    [Fact]
    public void Login_page_signs_in_and_goes_to_the_dialer()
    {
        var page = Render<Login>();
        page.Find("#username").Change("operator");
        page.Find("#password").Change("Operator1!");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.EndsWith("/dashboard", Nav.Uri));
    }
}
