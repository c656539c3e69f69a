/*
 * Plain data holder for a credit client: identity, phone, email, two address lines, postal code,
 * region, linked user, type, vehicle tracking and detail. Every property is settable and there is
 * no logic.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class ClientCredit
    {
        public int Cc_id { get; set; }
        public string Nom { get; set; }
        public string Prenom { get; set; }
        public string Gsm { get; set; }
        public string Email { get; set; }
        public string Adr1 { get; set; }
        public string Adr2 { get; set; }
        public int? Cpost { get; set; }
        public string Bdis { get; set; }
        public short? Region { get; set; }
        public short? Utilisateur { get; set; }
        public string Type { get; set; }
        public string Suivi_Vehicule { get; set; }
        public string Detail { get; set; }
    }
}
