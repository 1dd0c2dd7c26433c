/*
 * Sends the user to the /login route as soon as the component initializes, rendering nothing
 * itself.
 */
using Microsoft.AspNetCore.Components;

namespace CallCenter.Windows.Components
{
    public class RedirectToLogin : ComponentBase
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        protected override void OnInitialized()
        {
            NavigationManager.NavigateTo("/login");
        }
    }
}
