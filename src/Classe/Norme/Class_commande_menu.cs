/*
 * Records an order's name, table number, cover count and order number, all set once by the
 * constructor.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Class_commande_menu
    {
        public int _table;
        public int _couverts;
        public int _num_commande;
        public string _nom = "";

        public Class_commande_menu(string nom,  int table, int couverts, int num_commande)
        {
            this._nom = nom;
            this._table = table;
            this._couverts = couverts;
            this._num_commande = num_commande;
        }
    }
}
