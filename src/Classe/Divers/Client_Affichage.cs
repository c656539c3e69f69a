/*
 * Display row for a client account, combining the person, account number, active flag and amounts
 * with a selection flag and an entries flag for the grid.
 */
using BraleZo.Siteweb.Interfaces;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class Client_Affichage : IParentComptable
    {
        public int PersId { get; set; }
        public string Nom { get; set; }
        public int Cc_Id { get; set; }
        public int Cc_Poste { get; set; }
        public string Cc_Actif { get; set; }
        public decimal? Impaye { get; set; }
        public decimal? AFacturer { get; set; }
        public decimal? Regle { get; set; }
        /// <summary>
        /// Missing amounts count as zero: Impaye 500, Regle 200 and AFacturer null give 300.
        /// </summary>
        public decimal Solde => (this.Impaye ?? 0) - (this.Regle ?? 0) + (this.AFacturer ?? 0);
        public bool IsSelected { get; set; }
        public bool m_contient_ecritures { get; set; } // Champ AJOUTÉ pour l'état
    }
}
