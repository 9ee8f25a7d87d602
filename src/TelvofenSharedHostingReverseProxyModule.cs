/*
 * Registers a YARP reverse proxy whose routes are loaded from the "ReverseProxy" configuration
 * section. A request transform runs on each forwarded request: it copies the signed-in user's
 * saved access token into a Bearer Authorization header and the current tenant's id into a
 * "__tenant" header. It also relaxes ABP anti-forgery handling: tokens are not validated
 * automatically, and the token cookie is SameSite Lax and sent only over HTTPS.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblalix.Shared.Hosting.AspNetCore;
using Volo.Abp.AspNetCore.Mvc.AntiForgery;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace Oblalix.Shared.Hosting.BFF;

[DependsOn(
    typeof(TelvofenSharedHostingAspNetCoreModule)
)]
public class TelvofenSharedHostingReverseProxyModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        
        context.Services.AddReverseProxy()
            .LoadFromConfig(configuration.GetSection("ReverseProxy"))
            .AddTransforms(builderContext =>
            {
                builderContext.AddRequestTransform(async transformContext =>
                {
                    var httpContext = transformContext.HttpContext;

                    var accessToken = await httpContext.GetTokenAsync("access_token");
                    // Requests from anonymous users, or sessions with no saved token, are
                    // forwarded without this Authorization header.
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        transformContext.ProxyRequest.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    }
                    
                    var currentTenant = httpContext.RequestServices.GetRequiredService<ICurrentTenant>();
                    if (currentTenant.Id != null)
                    {
                        var id = currentTenant.Id.Value.ToString();
                        // Removing first means the resolved tenant id replaces any "__tenant"
                        // value already on the proxy request rather than sitting beside it. When
                        // no tenant id is resolved, this transform leaves that header untouched.
                        transformContext.ProxyRequest.Headers.Remove("__tenant");
                        transformContext.ProxyRequest.Headers.TryAddWithoutValidation("__tenant", id);
                    }
                });
            });

        Configure<AbpAntiForgeryOptions>(o =>
        {
            o.AutoValidate = false;
            o.TokenCookie.SameSite = SameSiteMode.Lax;
            o.TokenCookie.SecurePolicy = CookieSecurePolicy.Always;
        });
    }
}
