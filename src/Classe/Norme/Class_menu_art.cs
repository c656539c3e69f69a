/*
 * Describes one item picked in a menu: section number and label, article id and label, extra cost
 * and a comment, all set by the constructor.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Class_menu_art
    {
        public int _rub;
        public string _rub_lib = "";
        public int _art_id;
        public string _art_lib = "";
        public decimal _surcout;
        public string _comm = "";


        public Class_menu_art(int rub, string rub_lib, int art_id, string art_lib, decimal surcout, string comm)
          
        {
            this._rub = rub;
            this._rub_lib = rub_lib;
            this._art_id = art_id;
            this._art_lib = art_lib;
            this._surcout = surcout;
            this._comm = comm;
        }
    }
}
