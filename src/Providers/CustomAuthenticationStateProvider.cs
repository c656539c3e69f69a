/*
 * Supplies the Blazor authentication state by authenticating the current HTTP request against the
 * cookie scheme. When there is no HTTP context, or the cookie does not authenticate, it falls back
 * to an anonymous principal. The two public notify methods re-run that lookup and push the result
 * to subscribers of the base provider.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace BraleZo.Siteweb.Providers
{
    public class CustomAuthenticationStateProvider : AuthenticationStateProvider
    {
        private readonly IHttpContextAccessor m_httpContextAccessor;

        public CustomAuthenticationStateProvider(IHttpContextAccessor httpContextAccessor)
        {
            m_httpContextAccessor = httpContextAccessor;
        }

        // Obtient l'état d'authentification depuis HttpContext
        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            var httpContext = m_httpContextAccessor.HttpContext;

            if (httpContext == null)
            {
                return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
            }

            // A signed-in user comes back only when authentication succeeds with a non-null
            // principal. A missing or rejected cookie falls through to an identity with no
            // authentication type, which reads as not authenticated.
            var result = await httpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);

            if (result.Succeeded && result.Principal != null)
            {
                return new AuthenticationState(result.Principal);
            }

            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        // **Nouvelle méthode pour forcer l'actualisation de l'état d'authentification**
        public async Task ForceUpdateAuthenticationState()
        {
            // Hands the still-pending lookup task to subscribers.
            // NotifyAuthenticationStateChangedAsync instead awaits the lookup first and passes an
            // already completed task.
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        }

        // Méthode pour déclencher la notification de changement d'état
        public async Task NotifyAuthenticationStateChangedAsync()
        {
            var authState = await GetAuthenticationStateAsync();
            NotifyAuthenticationStateChanged(Task.FromResult(authState));
        }
    }
}
