/*
 * Holds one balance value together with its date.
 */
namespace BraleZo.Siteweb.Classe
{
    public class BanqueTotauxPointage
    {
        public DateTime Date { get; set; }
        public decimal Solde { get; set; }

    }
}
