/*
 * Plain data record linked to a person through the integer Perm_pers; besides that key, only
 * Perm_date_permis is non-nullable, and nothing here holds logic.
 */
using Microsoft.Data.Sql;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BraleZo.Siteweb.Classe.Divers
{

    public class Permis
    {
        public Int32 Perm_pers { get; set; }
        public string? Perm_num_permis { get; set; }
        public DateTime Perm_date_permis { get; set; }
        public string? Perm_lieu_permis { get; set; }
        public string? Perm_delivre_par { get; set; }

    }


}
