/*
 * Holds the current site user for one scope, loading it once from the ASP.NET session as JSON.
 * InitAsync must run before GetUtilisateur, and SetUtilisateur writes the user back to the
 * session. Deconnecter clears the cookie, the session and protected session storage, resets the
 * service so it can reload, and raises OnChange.
 */
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Newtonsoft.Json;

namespace BraleZo.Siteweb.Services
{
    public class UtilisateurService
    {
        public Utilisateur_siteweb utilisateur { get; set; }
        public event Action OnChange;

        private readonly IHttpContextAccessor m_httpContextAccessor;
        private readonly ProtectedSessionStorage m_protectedSessionStorage;
        private bool _isInitialized = false;

        public UtilisateurService(IHttpContextAccessor httpContextAccessor, ProtectedSessionStorage protectedSessionStorage)
        {
            m_httpContextAccessor = httpContextAccessor;
            m_protectedSessionStorage = protectedSessionStorage;
            utilisateur = new Utilisateur_siteweb();
        }

        public async Task InitAsync()
        {
            if (_isInitialized) return;
            // The flag is set before reading, so later calls return immediately even if no session
            // or user data was found.
            _isInitialized = true;

            if (m_httpContextAccessor.HttpContext?.Session != null)
            {
                var userData = m_httpContextAccessor.HttpContext.Session.GetString("CurrentUser");
                if (!string.IsNullOrEmpty(userData))
                {
                    utilisateur = JsonConvert.DeserializeObject<Utilisateur_siteweb>(userData);
                }
            }
        }

        public Utilisateur_siteweb GetUtilisateur()
        {
            if (!_isInitialized)
            {
                // Callers must await InitAsync first; the constructor's empty user alone is not
                // enough.
                throw new InvalidOperationException("UtilisateurService non initialisé. Veuillez appeler InitAsync() avant d'accéder à l'utilisateur.");
            }
            return utilisateur;
        }

        /// <summary>
        /// False before initialisation, after Deconnecter, or when the user has no util_site_id.
        /// </summary>
        public bool EstConnecte => _isInitialized && utilisateur?.util_site_id != null;

        /// <summary>
        /// Updates the session when one exists, but never marks the service initialised.
        /// </summary>
        public async Task SetUtilisateur(Utilisateur_siteweb utilisateur)
        {
            if (m_httpContextAccessor.HttpContext?.Session != null)
            {
                string json = JsonConvert.SerializeObject(utilisateur);
                m_httpContextAccessor.HttpContext.Session.SetString("CurrentUser", json);
            }
            this.utilisateur = utilisateur;
        }

        public async Task Deconnecter()
        {
            var httpContext = m_httpContextAccessor.HttpContext;

            // Supprimer le cookie d'authentification
            httpContext?.Response.Cookies.Delete(".AspNetCore.Cookies");

            // Effacer la session
            httpContext?.Session.Clear();

            utilisateur = null;
            // Resetting the flag lets a later InitAsync read the session again. Until then,
            // GetUtilisateur throws.
            _isInitialized = false;

            // Supprimer les données dans l'état du circuit Blazor
            await m_protectedSessionStorage.DeleteAsync("CurrentUser");

            OnChange?.Invoke();
        }

        public void NotifyStateChanged() => OnChange?.Invoke();
    }
}
