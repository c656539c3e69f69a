

/*
 * Groups per-user web data: the Utilisateur row, Util_acces flags, a Droit_Util_Compta list and a
 * role; util_site_utilisateur is a public field, not a property.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class Utilisateur_siteweb
    {
        public Utilisateur? util_site_utilisateur;
        public Int16? util_site_id { get; set; }
        public int? util_coul2 { get; set; }
        public int? util_coul2_texte {  get; set; }
        public string? util_cle { get; set; }
        public int? journal_conn_index_session { get; set; }
        public List<Droit_Util_Compta>? Droit { get; set; }
        public Util_acces? m_util_acces { get; set; }
        public string? Role { get; set; }
    }
}
