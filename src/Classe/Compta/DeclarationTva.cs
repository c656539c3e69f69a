/*
 * Works out the VAT declaration periodicity, the date of the last declaration and the date the
 * next one is due, and stores all three in static properties that every caller shares.
 * Determine_periode must run before the dates are read. It reads the periodicity table, takes the
 * later of the last collected-VAT debit entry and the latest decl_tva date, falls back to the
 * company creation date, then adds one period.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Dapper;
using MudBlazor;
using System;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class DeclarationTva
    {
        /// <summary>
        /// These are static, so the values outlive any page and the last call wins for everyone who
        /// reads them.
        /// </summary>
        public static string? Tva_Periode { get; set; }
        public static DateTime Tva_Dern_decl { get; set; }
        public static DateTime Tva_Prochaine_decl { get; set; }

        public static async Task<bool> Determine_periode(IDataService dataService, IDialogService dialogService)
        {
            try
            {
                var sql = "select * from periodicite_decl ";
                var result = await dataService.QueryDataTableAsync(sql);
                if (result != null && result.Rows.Count > 0)
                    Tva_Periode = result.Rows[0]["pd_tva"].ToString();
                else
                {
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", "Aucune périodicité n'a été paramétrée pour la déclaration de TVA, vous devez d'abord la définir !");
                    // Returns before any date is computed, so Tva_Dern_decl and Tva_Prochaine_decl
                    // keep their previous values.
                    return false;
                }
                sql = "select max(ec_date_ecr) as date from ecriture_comptable  where ec_poste=44571000 and ec_deb_cred='D' and ec_libelle='TVA COLLECTEE'";
                var tt = await dataService.QueryDataTableAsync(sql);
                if (tt != null && tt.Rows.Count > 0)
                {
                    if (tt.Rows[0]["date"] != DBNull.Value)
                    {
                        Tva_Dern_decl = Convert.ToDateTime(tt.Rows[0]["date"]);
                        // Controler Decl_tva pour vérifier la date
                        sql = "select max(dt_date) as date from decl_tva";
                        var Res_decl_tva = await dataService.QueryDataTableAsync(sql);
                        if (Res_decl_tva != null && Res_decl_tva.Rows.Count > 0 && Res_decl_tva.Rows[0]["date"] != DBNull.Value)
                        {
                            var res_decl = Convert.ToDateTime(Res_decl_tva.Rows[0]["date"]);
                            // Keeps the later of the two dates, so a declaration recorded in
                            // decl_tva without a matching accounting entry still moves the last
                            // date forward.
                            if (res_decl > Tva_Dern_decl)
                                Tva_Dern_decl = res_decl;
                        }
                    }
                    else
                    {
                        // Soc_date_creation.Value throws when the date is unset. The catch then
                        // shows the error and returns false.
                        if (Societe.Societe_en_cours != null)
                            Tva_Dern_decl = Societe.Societe_en_cours.Soc_date_creation.Value;
                        else
                            Tva_Dern_decl = Convert.ToDateTime("01/01/2000");
                    }
                }
                else
                {
                    if (Societe.Societe_en_cours != null)
                        Tva_Dern_decl = Societe.Societe_en_cours.Soc_date_creation.Value;
                    else
                        Tva_Dern_decl = Convert.ToDateTime("01/01/2000");
                }

                switch (Tva_Periode.ToUpper())
                {
                    case "M": // Mensuel
                        // Moving to the next day first makes month ends land on month ends: 28 Feb
                        // gives 1 Mar, then 1 Apr, then 31 Mar, whereas adding a month directly
                        // would give 28 Mar.
                        Tva_Prochaine_decl = Tva_Dern_decl.AddDays(1).AddMonths(+1).AddDays(-1);
                        break;
                    case "T": // Trimestriel
                        // The same rule over three months: 31 Mar gives 1 Apr, then 1 Jul, then 30
                        // Jun.
                        Tva_Prochaine_decl = Tva_Dern_decl.AddDays(1).AddMonths(+3).AddDays(-1);
                        break;
                    case "A": // Annuel
                        Tva_Prochaine_decl = Tva_Dern_decl.AddDays(1).AddYears(1).AddDays(-1);
                        break;
                    case "J": // Jamais
                        // Pushes the due date twenty years past now rather than leaving it unset.
                        Tva_Prochaine_decl = DateTime.Now.AddYears(20);
                        break;
                    default:
                        // An unknown code only shows a message. Tva_Prochaine_decl keeps its
                        // previous value and the method still returns true.
                        await ClassErreur.AfficheErreur(dialogService, "Erreur", "Code Periodicité: " + Tva_Periode + " inconnu ");
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                return false;
            }
        }
    }
}
