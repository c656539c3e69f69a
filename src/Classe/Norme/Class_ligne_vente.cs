/*
 * Represents one sale line with article, reference, quantity, cost, pre-tax and tax amounts, tax
 * code, discount and stock data.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Norme
{
    public class Class_ligne_vente
    {
        public int art_id;
        public int ref_id;
        public string lib = "";
        public int famille;
        public decimal qte;
        public decimal pruht;
        public decimal ht;
        public decimal tva;
        public int ctva;
        public decimal remise;
        public int imput;
        /// <summary>
        /// Stays -1 only until the constructor copies num_ardp.
        /// </summary>
        public int _num_ardp = -1;
        public string divers = "";
        public int code_stock;
        public int stk_id;
        public int ligne;
        public decimal art_puvttc;
        public string art_type = "";

        public DateTime? date_limite;

        public Class_ligne_vente(IDataService dataService,IDialogService dialogService,
            int art_id, int ref_id, string lib, int famille, decimal qte, decimal pruht, decimal ht, decimal tva, int ctva, decimal remise, int imput,
            int num_ardp, int code_liv, int ligne, string type, decimal puvttc)
        {
            this.art_id = art_id;
            this.ref_id = ref_id;
            this.lib = lib;
            this.famille = famille;
            this.qte = qte;
            this.pruht = pruht;
            this.ht = ht;
            this.tva = tva;
            this.ctva = ctva;
            // Looks up the tax rate by ctva in the static list, and First throws if ctva is
            // absent. When the label contains "NP" in any case, the tax is folded into the pre-tax
            // amount and zeroed: ht 100 and tva 20 become ht 120 and tva 0.
            if (Compta.Tva.Liste_tva_static.Where(x => x.Tva_id == ctva).First().Tva_libelle.ToUpper().Contains("NP"))
            {
                this.ht = ht + tva;
                this.tva = 0;
            }
            this.remise = remise;
            this.imput = imput;
            this._num_ardp = num_ardp;
            // The code_liv argument is stored as code_stock. The constructor leaves stk_id, divers
            // and date_limite at their defaults.
            this.code_stock = code_liv;
            this.ligne = ligne;
            this.art_puvttc = puvttc;
            this.art_type = type;
        }

    }
}
