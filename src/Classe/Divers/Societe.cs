/*
 * Describes the company record and loads it from the societe table. RecupSociete stores the first
 * row returned in the static Societe_en_cours, which is shared by all sessions. RecupNomSociete
 * returns only soc_nom_courant and stores nothing. Both methods turn an empty result into an
 * exception and wrap every failure, cancellation included, in a new Exception. The type_ constants
 * are plain string values, and nothing in this class compares them with Soc_type_societe.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class Societe
    {
        public const string type_vetement = "vetement";
        public const string type_meuble = "meuble";
        public const string type_piece = "pieces detachees";
        public const string type_garage = "garage";
        public const string type_commerce = "commerce";
        public const string type_station = "station";
        public const string type_bralezo = "bralezo";
        public const string type_librairie = "librairie";
        public const string type_habitat = "habitat";
        public const string type_vin = "VIN";
        public const string type_orsa = "ORSA";
        /// <summary>
        /// Remains null until RecupSociete succeeds, and a failed call leaves the previous value in
        /// place.
        /// </summary>
        public static Societe? Societe_en_cours { get; set; } = null;
        public Int16 Soc_Id { get; set; }
        public string? Soc_Nom_Courant { get; set; }
        public string? Soc_adresse1 { get; set; }
        public string? Soc_adresse2 { get; set; }
        public int? Soc_cpost { get; set; }
        public string? Soc_bdis { get; set; }
        public string? Soc_tel { get; set; }
        public string? Soc_gsm { get; set; }
        public string? Soc_fax { get; set; }
        public string? Soc_email { get; set; }
        public string? Soc_raison_sociale { get; set; }
        public string? Soc_forme_juridique { get; set; }
        public decimal? Soc_capital { get; set; }
        public string? Soc_siret { get; set; }
        public string? Soc_registre_com { get; set; }
        public string? Soc_gerant { get; set; }
        public string? Soc_gerant_mandataire { get; set; }
        public DateTime? Soc_date_creation { get; set; }
        public Int32? Soc_code_courant { get; set; }
        public Int32? Soc_code_suivant { get; set; }
        public string? Soc_opt { get; set; }
        public Int16? Soc_tentatives { get; set; }
        public Decimal? Soc_prorata_tva { get; set; }
        public DateTime? Soc_verrou { get; set; }
        public DateTime? Soc_date_situation { get; set; }
        public string? Soc_type_societe { get; set; }
        public string? Soc_petrolier { get; set; }
        public string? Soc_site_internet { get; set; }
        public string? Soc_numero_tva { get; set; }
        public string? Soc_ajoute_0_fac_achat { get; set; }
        public byte[]? Soc_logo_societe { get; set; }

        public static async Task RecupSociete(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = "SELECT * from societe";            
                // The query has no ORDER BY, so when the table holds several rows, which one comes
                // first is not fixed by this code.
                var societe = await dataService.QueryFirstOrDefaultAsync<Societe?>(requete, m_cancellationToken, null);
                if (societe != null)
                {
                    Societe_en_cours = societe;                    
                }
                else
                {
					throw new Exception("Recupération de société a échoué");
                }
            }
            catch (Exception ex)
            {
                // The new exception's message is the full ToString of the original, stack trace
                // included. The specific type, such as a cancellation exception, is lost to
                // callers, who only see Exception.
                throw new Exception(ex.ToString());
            }
        }

        public static async Task<string> RecupNomSociete(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = "SELECT soc_nom_courant from societe";
                var nomSociete = await dataService.QueryFirstOrDefaultAsync<string?>(requete, m_cancellationToken, null);
                // An empty string is treated as a failure, just like null, and leads to the
                // exception below.
                if (!string.IsNullOrEmpty(nomSociete))
                {
                    return nomSociete;
                }
                else
                {
					throw new Exception("La récupération du nom courant de la société a échoué");
				}
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }
        
    }
}
