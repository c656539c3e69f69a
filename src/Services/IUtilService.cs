/*
 * Declares shared helpers: an awaited yes/no prompt, converting a column letter to an index, and
 * turning a DataTable into an IQueryable or a typed list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Services
{
    public interface IUtilService
    {
        public Task<bool> PoserQuestionBinaire(string titre, string question, string yes_message, string no_message);
        public int LettreEnIndexColonne(string lettre);
        IQueryable ToQueryableCollection(System.Data.DataTable dt);
        /// <summary>
        /// T must have a public parameterless constructor.
        /// </summary>
        List<T> ConvertDataTableToList<T>(System.Data.DataTable dataTable) where T : new();
    }
}
