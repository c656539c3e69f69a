/*
 * Plain data record for one personne row, with identity, contact, address and birth fields as
 * settable properties and no behaviour. The SQL in DiffCliCentr joins personne on pers_id to build
 * client names from pers_nom and pers_prenom. Pers_date_naiss and Pers_cpost are non-nullable, so
 * unset values read as DateTime.MinValue and 0.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraleZo.Siteweb.Classe.Divers

{
    public class Personne
    {
        public Int32 Pers_id { get; set; }
        public string? Pers_nom { get; set; }
        public string Pers_prenom { get; set; }
        public string? Pers_civ { get; set; }
        public string? Pers_tel { get; set; }
        public string? Pers_gsm { get; set; }
        public string? Pers_fax { get; set; }
        public string? Pers_email { get; set; }
        public string? Pers_adr1 { get; set; }
        public string? Pers_adr2 { get; set; }
        public Int32 Pers_cpost { get; set; }
        public string? Pers_BDIS { get; set; }
        public string? Pers_pays { get; set; }
        public DateTime Pers_date_naiss { get; set; }
        public string? Pers_lieu_naiss { get; set; }
        public string? Pers_effacer { get; set; }
        public string? Pers_refus { get; set; }


    }


}
