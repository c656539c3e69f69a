/*
 * Maps rows of the banque_societe table onto plain properties and loads every row through one
 * static helper that runs a single query with the caller's cancellation token. Failures are shown
 * in an error dialog instead of being thrown. Callers therefore get null either after an error or
 * when the data service yields no result, and otherwise a list, which may be empty.
 */
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Divers;
using MudBlazor;
using System.Threading;

namespace BraleZo.Siteweb.Classe
{
    public class BanqueSociete
    {
        public int Bs_id { get; set; }
        public string Bs_nom { get; set; }
        public string Bs_agence { get; set; }
        public string Bs_code_banque { get; set; }
        public string Bs_code_guichet { get; set; }
        public string Bs_compte { get; set; }
        public string Bs_cle_rib { get; set; }
        public int Bs_poste { get; set; }
        public string Bs_journal { get; set; }
        public string Bs_fac {  get; set; }
        public string Bs_paye { get; set; }
        public string Bs_afacturage { get; set; }
        public string Bs_code_iban { get; set; }
        public string Bs_bic { get; set; }
        /// <summary>
        /// Read-only label that joins Bs_nom, Bs_agence and Bs_compte with single spaces; a null
        /// part becomes an empty string, which leaves doubled spaces.
        /// </summary>
        public string Bs_nom_complet { get { return $@"{Bs_nom} {Bs_agence} {Bs_compte}"; } }

        public static async Task<List<BanqueSociete>> RecupererListeBanques(IDataService dataService,  IDialogService dialogService,CancellationToken m_cancellationToken)

        {
            try
            {
                // Rows are sorted on Bs_id first, so Bs_nom only orders rows that share the same
                // id.
                string requete = "select * from banque_societe   order by bs_id,bs_nom";
                var m_requete = dataService!.QueryAsync<BanqueSociete>(requete, m_cancellationToken, new { });
                var resu = await m_requete;
                if (resu != null)
                {
                    List<BanqueSociete> liste = resu.ToList();
                    return liste;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }

        }
    }
}
