using CallCenter.Windows.Services;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

// Serves _framework/blazor.server.js from the build output in every environment.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
builder.Services.AddCallCenterServices(builder.Configuration);

var app = builder.Build();

app.UseStaticFiles();
// bootstrap and bootstrap-icons, installed by the build from npm.
var nodeModules = Path.Combine(builder.Environment.ContentRootPath, "node_modules");
if (Directory.Exists(nodeModules))
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(nodeModules), RequestPath = "/lib" });

app.UseRouting();
app.MapBlazorHub();
app.MapFallbackToPage("/_Host");

app.Run();
