/*
 * Plain data holder with no logic: an int Poste, a string Intitule, six decimal amounts and the
 * bool m_is_resume, all freely settable.
 */
using BraleZo.Siteweb.Services;
using Dapper;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class BalanceComptable
    {
        public int Poste { get; set; }
        public string Intitule { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Solde_debit { get; set; }
        public decimal Solde_debit_n_1 { get; set; }
        public decimal Deb2 { get; set; }
        public decimal Cred2 { get; set; }
        public bool m_is_resume { get; set; }
    }
}
