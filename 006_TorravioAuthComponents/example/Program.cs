// Example host of TorravioLogin: one page that signs in against the sign-in service (AuthUrl) and shows the result.
using Torravio.Auth.Components;
using Torravio.Auth.Example;

var builder = WebApplication.CreateBuilder(args);
// Serves the library's _content/ files from the build output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddTorravioAuthComponents(o => o.BaseUrl = builder.Configuration["AuthUrl"] ?? "http://127.0.0.1:5080");

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
