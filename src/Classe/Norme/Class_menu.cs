/*
 * Holds one menu line: line number, menu id, its chosen items as Class_menu_art entries and its
 * price. The array is stored as passed, not copied.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Class_menu
    {
        public int _ligne;
        public int _menu_id;
        public Class_menu_art[] _elem_menu;
        public decimal _prix;
        
        public Class_menu(int ligne, int menu_id, Class_menu_art[] elem_menu, decimal prix)
        {
            this._ligne = ligne;
            this._menu_id = menu_id;
            this._elem_menu = elem_menu;
            this._prix = prix;
           
        }
    }
}
