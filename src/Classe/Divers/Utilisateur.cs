/*
 * Holds one user row (Util_id, Util_login, Util_pass, Util_niveau, Util_token and Util_coul2) as
 * plain properties, with no logic of its own.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Divers
{



    public class Utilisateur
    {
        public Int16 Util_id { get; set; }
        public string? Util_login { get; set; }
        public string? Util_pass { get; set; }
        
        public Int16 Util_niveau { get; set; }
        public string? Util_token { get; set; }
        public int? Util_coul2 { get; set; }
    }
}
