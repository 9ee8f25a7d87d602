/*
 * Starts and ends the browser's OpenID Connect session. Login challenges the "oidc" scheme with a
 * post-login return address and the current tenant name. Logout signs out of both the "Cookies"
 * and "oidc" schemes and then returns to the root.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.BFF.Controllers;

[Route("Account")]
public class LoginController : Controller
{
    private readonly ICurrentTenant _currentTenant;

    public LoginController(ICurrentTenant currentTenant)
    {
        _currentTenant = currentTenant;
    }

    [HttpGet("Login")]
    public ActionResult Login(string returnUrl = "/")
    {
        // Any returnUrl that is not local to this host, such as an absolute external address,
        // falls back to "/".
        var authenticationProperties = new AuthenticationProperties
        {
            RedirectUri = Url.IsLocalUrl(returnUrl) ? returnUrl : "/"
        };

        var tenant = _currentTenant.Name;
        if (!string.IsNullOrWhiteSpace(tenant))
        {
            // The tenant name goes into the challenge's property items. A null, empty or
            // whitespace name adds nothing.
            authenticationProperties.Items["tenant"] =  tenant;
        }

        return Challenge(authenticationProperties, "oidc");
    }

    [HttpGet("Logout")]
    public ActionResult Logout()
    {
        return SignOut(
            new AuthenticationProperties
            {
                RedirectUri = "/"
            },
            "Cookies",
            "oidc");
    }
}
