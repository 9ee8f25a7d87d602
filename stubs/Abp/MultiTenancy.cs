// Stand-in for ABP's multi-tenancy packages (Volo.Abp.MultiTenancy, Volo.Abp.AspNetCore.MultiTenancy),
// which NuGet here does not serve. The current tenant is the one that the request names in __tenant
// (query string, then header, then cookie), by name or id, case-insensitive, among the configuration
// section "Tenants" ([{ "Id": "<guid>", "Name": "acme" }]); no match means the host.
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }

        string? Name { get; }
    }
}

namespace Volo.Abp.AspNetCore.MultiTenancy
{
    public class AbpAspNetCoreMultiTenancyModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddScoped<ICurrentTenant, HttpContextCurrentTenant>();
        }
    }

    public class HttpContextCurrentTenant : ICurrentTenant
    {
        private const string TenantKey = "__tenant";
        private readonly Lazy<IConfigurationSection?> _tenant;

        public HttpContextCurrentTenant(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
        {
            _tenant = new Lazy<IConfigurationSection?>(() =>
            {
                var request = httpContextAccessor.HttpContext?.Request;
                if (request == null)
                {
                    return null;
                }

                var key = new[] { request.Query[TenantKey].ToString(), request.Headers[TenantKey].ToString(), request.Cookies[TenantKey] }
                    .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                return key == null
                    ? null
                    : configuration.GetSection("Tenants").GetChildren().FirstOrDefault(tenant =>
                        string.Equals(tenant["Name"], key, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tenant["Id"], key, StringComparison.OrdinalIgnoreCase));
            });
        }

        public Guid? Id => _tenant.Value == null ? null : Guid.Parse(_tenant.Value["Id"]!);

        public string? Name => _tenant.Value?["Name"];
    }
}
