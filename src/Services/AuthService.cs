/*
 * Checks a login and password against the database, then requires a matching security key on the
 * linked site account before returning it. SignInAsync hashes the password with
 * Constantes.Coder_mdp, finds the utilisateur row by login and hash, loads the utilisateur_siteweb
 * row whose util_site_id equals that user's Util_id, and compares its util_cle with the key
 * supplied. GetAuthenticatedUserAsync reads the current request principal instead of the database.
 */
using BraleZo.Siteweb.Classe.Divers;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using MudBlazor;
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;

namespace BraleZo.Siteweb.Services
{
	public class AuthService
	{
		private readonly IHttpContextAccessor m_httpContextAccessor;
		private readonly UtilisateurService m_utilisateurService;
		private readonly IDialogService m_dialog;
		private readonly IDataService m_dataService;
		private readonly HttpClient m_httpClient;
		private readonly NavigationManager m_navManager;
		private readonly IAuthenticationService _authenticationService;

		public AuthService(
			IHttpContextAccessor httpContextAccessor,
			UtilisateurService utilisateurService,
			IDialogService dialog,
			IDataService dataService,
			HttpClient httpClient,
			NavigationManager navigationManager,
			IAuthenticationService authenticationService)
		{
			m_utilisateurService = utilisateurService;
			m_httpContextAccessor = httpContextAccessor;
			m_dialog = dialog;
			m_dataService = dataService;
			m_httpClient = httpClient;
			m_navManager = navigationManager;
			_authenticationService = authenticationService;
		}

		/// <summary>
		/// Returns null when the hash is empty, when no user matches, or when the key differs. It
		/// throws when there is no HttpContext, or when the site row is missing or has an empty
		/// key. Any exception is written to the console and rethrown unchanged.
		/// </summary>
		public async Task<Utilisateur_siteweb?> SignInAsync(string login, string password,string cle_securite, CancellationToken token)
		{
			try
			{
				if (m_httpContextAccessor.HttpContext == null)
				{
					throw new Exception("HttpContext est null, impossible d'initialiser l'authentification.");
				}

				// mot de passe ansi haché pour la comparaison
				var password_ansi_hache = HashPassword(password);

				// An empty hash ends the sign-in here, before any query runs.
				if (string.IsNullOrEmpty(password_ansi_hache))
				{
					return null;
				}

				// 🔹 Récupérer l'utilisateur depuis la base de données
				const string sql = @"SELECT * from utilisateur WHERE util_login = @login and util_pass = @pass";
				var user = await m_dataService.QueryFirstOrDefaultAsync<Utilisateur>(sql, token, new { login, pass = password_ansi_hache });

				if (user == null)
				{
					return null;
				}
				const string sql_web = @"SELECT * from utilisateur_siteweb WHERE util_site_id = @util_id";

				var utilisateur_web = (await m_dataService.QueryFirstOrDefaultAsync<Utilisateur_siteweb>(sql_web, token, new { util_id = user.Util_id })) ;

				// A valid login with no usable site key throws instead of returning null, so
				// callers can tell it apart from wrong credentials.
				if (utilisateur_web == null || string.IsNullOrEmpty(utilisateur_web.util_cle))
					throw new Exception($"Aucun 'utilisateur_web' n'a été trouvé pour l'utilisateur '{user.Util_login}'.");

				// String == is an ordinal, case-sensitive comparison, so "Abc" does not match
				// "abc".
				if(utilisateur_web.util_cle == cle_securite)
				{
					// The base user is attached so that callers receive both records.
					utilisateur_web.util_site_utilisateur = user;
					return utilisateur_web;
				}
				else
				{
					return null;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"Erreur lors de l'authentification : {ex.Message}");
				throw;
			}
		}


		/// <summary>
		/// Touches no database. The returned Utilisateur has only Util_login set, taken from
		/// Identity.Name.
		/// </summary>
		public Task<Utilisateur?> GetAuthenticatedUserAsync()
		{
			// Vérifier si l'utilisateur est authentifié
			var user = m_httpContextAccessor.HttpContext?.User;
			if (user != null && user.Identity.IsAuthenticated)
			{
				// Extraire le login de l'utilisateur à partir des claims
				string login = user.Identity.Name!;
				
				// Retourner un utilisateur simulé avec les informations extraites
				return Task.FromResult<Utilisateur?>(new Utilisateur
				{
					Util_login = login
				});
			}

			// Si l'utilisateur n'est pas authentifié, retourner null
			return Task.FromResult<Utilisateur?>(null);
		}

		private string HashPassword(string password)
		{
			return Constantes.Coder_mdp(password);
		}
	}
}
