/*
 * Plain data record of account identifiers linked to a person through the integer Bp_pers; every
 * other property is nullable text, so any of them may be absent.
 */
using Microsoft.Data.Sql;
using Microsoft.EntityFrameworkCore;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class BanquePersonne
    {
        public Int32 Bp_pers { get; set; }
        public string? Bp_code_banque { get; set; }
        public string? Bp_code_guichet { get; set; }
        public string? Bp_compte { get; set; }
        public string? Bp_cle_rib { get; set; }
        public string? Bp_bic { get; set; }
        public string? Bp_iban { get; set; }

    }


}
