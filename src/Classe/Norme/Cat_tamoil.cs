/*
 * Pairs a number with a tax-inclusive amount. The constructor does not set _tva, so it stays 0
 * until assigned.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Cat_tamoil
    {
        public string _num;
        public decimal _mt_ttc;
        public Int32 _tva;

        public Cat_tamoil(string num, decimal ttc)
        {
            this._num = num;
            this._mt_ttc = ttc;
        }
    }
}
