using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;

namespace BraleZo.Siteweb.Components.Account
{
    /// <summary>
    /// Redirects from the statically rendered account pages: the navigation ends the request with
    /// a redirect, so nothing after the call runs.
    /// </summary>
    public sealed class IdentityRedirectManager
    {
        private readonly NavigationManager m_navigationManager;

        public IdentityRedirectManager(NavigationManager navigationManager)
        {
            m_navigationManager = navigationManager;
        }

        [DoesNotReturn]
        public void RedirectTo(string? uri)
        {
            uri ??= "";
            m_navigationManager.NavigateTo(uri);
            throw new InvalidOperationException($"{nameof(IdentityRedirectManager)} can only be used during static rendering.");
        }
    }
}
