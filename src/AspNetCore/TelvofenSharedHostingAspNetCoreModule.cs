/*
 * An empty ABP module whose only effect is that the MVC and multi-tenancy modules load before it.
 */
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.MultiTenancy;
using Volo.Abp.Modularity;

namespace Oblalix.Shared.Hosting.AspNetCore;

[DependsOn(
    typeof(AbpAspNetCoreMvcModule),
    typeof(AbpAspNetCoreMultiTenancyModule)
)]
public class TelvofenSharedHostingAspNetCoreModule : AbpModule
{
}
