/*
 * Loads every row of the DECL_TVA table in date order and turns each into a Decl_tva holding its
 * date, integer VAT rate, base and VAT amount.
 */
using BraleZo.Siteweb.Services;
using Dapper;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class Decl_tva
    {
        public DateTime Dt_date { get; set; }
        public int Dt_taux_tva { get; set; }

        public decimal Dt_base_ht { get; set; }
        public decimal Dt_tva { get; set; }

        /// <summary>
        /// Returns an empty list when the table is empty (the VAT return then records the opening
        /// bases), and null after an error has been shown.
        /// </summary>
        public static async Task<List<Decl_tva>?> RecupererListeDeclTva(IDataService dataService, IDialogService dialogService)
        {
            try
            {
                string sql = "select * from DECL_TVA   order by dt_date";
                System.Data.DataTable? dt = await dataService.QueryDataTableAsync(sql);

                // A null table from the data service is passed on as null, without any message.
                if (dt == null)
                {
                    return null;
                }

                // Convert rejects a NULL cell, which arrives as DBNull, with an
                // InvalidCastException, so one bad row sends the whole call to the catch.
                // Convert.ToInt32 rounds a fractional rate, so 5.5 becomes 6.
                var ListeDeclTva = (from DataRow dr in dt.Rows
                                       select new { dr, Index = dt.Rows.IndexOf(dr) })
                                       .Select(a => new Decl_tva
                                       {
                                           Dt_date = Convert.ToDateTime(a.dr["dt_date"]),
                                           Dt_taux_tva = Convert.ToInt32(a.dr["dt_taux_tva"]),
                                           Dt_base_ht = Convert.ToDecimal(a.dr["dt_base_ht"]),
                                           Dt_tva = Convert.ToDecimal(a.dr["dt_tva"])

                                       }).ToList();

                return ListeDeclTva;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                return null;
            }
        }
    }
}
