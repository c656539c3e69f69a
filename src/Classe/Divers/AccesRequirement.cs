/*
 * Implements an ASP.NET Core authorization requirement that names one access-right property, and a
 * handler that grants it from the current user held by UtilisateurService. The handler reads that
 * user's m_util_acces object and uses reflection to find the property whose name equals the
 * requirement's string. It succeeds only when that property holds true. A null access object
 * counts as unrestricted.
 */
using Microsoft.AspNetCore.Authorization;
using BraleZo.Siteweb.Services;
using System.Reflection;

namespace BraleZo.Siteweb.Classe.Divers
{
    // Requirement : le droit spécifique (ex : "duc_vente_comptoir_avec_tarif")
    public class AccesRequirement : IAuthorizationRequirement
    {
        public string m_champAcces { get; }

        public AccesRequirement(string champAcces)
        {
            this.m_champAcces = champAcces;
        }
    }

    // Handler qui va vérifier si l'utilisateur a ce droit
    public class AccesRequirementHandler : AuthorizationHandler<AccesRequirement>
    {
        private readonly UtilisateurService m_utilisateurService;
        public AccesRequirementHandler(UtilisateurService utilisateurService)
        {
            this.m_utilisateurService = utilisateurService;
        }

        /// <summary>
        /// Returning without Succeed leaves the requirement unmet, so the policy fails unless
        /// another handler satisfies it. The user comes from the injected service, not from
        /// context.User.
        /// </summary>
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AccesRequirement requirement)
        {
            Utilisateur_siteweb? utilisateur = this.m_utilisateurService.utilisateur;

            if (utilisateur == null || !HasAccess(utilisateur, requirement.m_champAcces))
            {
                // Pas d'utilisateur connecté ou pas le droit
                return Task.CompletedTask;
            }
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        private bool HasAccess(Utilisateur_siteweb utilisateur, string champAcces)
        {
            // Si null, alors c'est un admin pas de restriction
            if (utilisateur.m_util_acces == null) { return true; }
            // Récupérer l'attribut dans utilisateur.m_acces
            // On va chercher la propriété par son nom (ex: "duc_vente_regularisation")
            PropertyInfo? prop = utilisateur.m_util_acces.GetType().GetProperty(champAcces);

            // The lookup uses the exact, case-sensitive public property name. An unknown name, a
            // null value or a non-bool property all fall through to false.
            if (prop != null)
            {
                object value = prop.GetValue(utilisateur.m_util_acces)!;
                // On suppose qu'il faut un 'true'
                if (value is bool b)
                {
                    return b;
                }
            }
            return false;
        }
    }

}
