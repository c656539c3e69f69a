/*
 * Holds one mvt_caisse row as stored, without the display labels that LigneMvtCaisse adds.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System;
using System.Net.Mail;
using System.Security.Cryptography;

namespace BraleZo.Siteweb.Classe.Caisses
{
    public class MvtCaisse
    {
        public int Mc_caisse { get; set; }
        public int Mc_sous_caisse { get; set; }
        public DateTime Mc_date_mvt { get; set; }
        public int Mc_util { get; set; }
        public string Mc_libelle { get; set; }
        public int Mc_client { get; set; }
        public decimal Mc_montant { get; set; }
        public string Mc_mode_p { get; set; }
        public int Mc_ref { get; set; }
        /// <summary>
        /// Code and account are nullable here, while LigneMvtCaisse makes only the account
        /// nullable.
        /// </summary>
        public string? Mc_code { get; set; }
        public string? Mc_imput_cpt { get; set; }
        public string? Mc_transf { get; set; }
        public int Mc_poste { get; set; }
        public long Mc_id { get; set; }
        public int Mc_agence { get; set; }
        public long Mc_id_seq { get; set; }
        public string? Mc_signature { get; set; }
    }
}
