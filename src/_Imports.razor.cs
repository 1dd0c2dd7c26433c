/*
 * Holds the namespace imports shared by the Razor components; the class itself renders nothing,
 * and its Execute method is empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using CallCenter.Windows;
using CallCenter.Windows.Layout;
namespace CallCenter.Windows
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
