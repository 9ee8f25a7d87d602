// The ABP host's part, done with Volo.Abp.Core alone: ABP's ASP.NET Core hosting package is not served here.
using Oblalix.Shared.Hosting.BFF;

var builder = WebApplication.CreateBuilder(args);
builder.Services
    .ConfigureCors(builder.Configuration)
    .ConfigureBundles()
    .ConfigureLocalization()
    .ConfigureMvcLibs()
    .ConfigureForwardedHeaders();
var abpApplication = builder.Services.AddApplication<TelvofenSharedHostingBffModule>();

var app = builder.Build();
abpApplication.Initialize(app.Services);

app.UseForwardedHeaders();
app.UseCors();
app.UseAuthentication();
app.MapControllers();
app.MapReverseProxy();
app.Run();
