/*
 * Holds one vente row with properties named after its columns and sized numeric types, plus
 * display fields for family, user and payment mode and a sale id.
 */
using MudBlazor;
using System;
using System.Net.Mail;
using System.Security.Cryptography;

namespace BraleZo.Siteweb.Classe.Caisses
{  
    public class Vente
    {
        public Vente() {}
        public int v_caisse { get; set; }
        public short? v_sous_caisse { get; set; }
        public DateTime v_date { get; set; }
        public int v_art { get; set; }
        public short? v_ref { get; set; }
        /// <summary>
        /// null! marks the property as non-null without giving it a value, so it stays null until
        /// assigned.
        /// </summary>
        public string v_libelle { get; set; } = null!;
        public string? v_divers { get; set; }
        public short v_famille { get; set; }
        public decimal v_qte { get; set; }
        public decimal? v_pruht { get; set; }
        public decimal v_ht { get; set; }
        public decimal v_tva { get; set; }
        public decimal v_remise { get; set; }
        public byte v_ctva { get; set; }
        public short? v_modp { get; set; }
        public int? v_bl { get; set; }
        public int? v_fac { get; set; }
        public short v_util { get; set; }
        public string? v_transf { get; set; }
        public byte? v_poste { get; set; }
        public int? v_imput { get; set; }
        public long v_id { get; set; }
        public long v_id_seq { get; set; }
        public string? v_signature { get; set; }
        public string? v_origine_donnees { get; set; }
        /// <summary>
        /// Nullable here, while LigneVente maps the same column to a non-nullable long.
        /// </summary>
        public long? v_ticket { get; set; }
        public byte? v_agence { get; set; }

        public string Famille { get; set; }=null!;
        public string Util { get; set; } = null!;
        public string ModeReglement { get; set; } = null!;
        public long Id_Vente { get; set; }

    }
}
