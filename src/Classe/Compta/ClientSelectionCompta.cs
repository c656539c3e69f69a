/*
 * Loads the credit clients with their person's surname and first name, sorted by surname then
 * first name, for selection lists.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class ClientSelectionCompta
    {
        public int Csc_client_id { get; set; }
        public string Csc_nom { get; set; }
        public string Csc_prenom { get; set; }
        public bool Csc_actif { get; set; }

        /// <summary>
        /// Joins surname and first name with one space, so a null part leaves a leading or trailing
        /// space.
        /// </summary>
        public string Csc_nom_complet { get { return Csc_nom + " " + Csc_prenom; } }

        public static async Task<List<ClientSelectionCompta>> RecupererClients(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // The aliases match the property names, so the result fills them directly. The
                // CASE turns the 'O' flag into 1 or 0 for the bool.
                var sql = "SELECT cc_id AS Csc_client_id, p.pers_nom AS Csc_nom, p.pers_prenom AS Csc_prenom, CASE WHEN cc_actif = 'O' THEN 1 ELSE 0 END AS Csc_actif FROM client_credit JOIN personne p ON client_credit.cc_pers = p.pers_id ORDER BY pers_nom,pers_prenom";
                var clients = await dataService.QueryAsync<ClientSelectionCompta>(sql, m_cancellationToken);
                return clients?.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                // Callers get null after the error dialog, not an empty list, and must check for
                // it.
                return null;
            }
        }
    }
}
