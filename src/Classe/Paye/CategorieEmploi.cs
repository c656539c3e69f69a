/*
 * Holds a job category's code and label, with no behaviour of its own.
 */
using MudBlazor;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class CategorieEmploi
    {
        public string? Ce_code { get; set; }
        public string? Ce_libelle { get; set; }
    }
}
