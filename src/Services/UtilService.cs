/*
 * Helpers shared by UI code: a yes/no dialog wrapper, conversion of spreadsheet-style column
 * labels to zero-based indices, and two ways of turning a DataTable into objects. One gives
 * dynamic rows for querying; the other gives typed instances filled by property name.
 */
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Services
{
    public class UtilService : IUtilService
    {
        private readonly IDialogService m_dialogService;

        public UtilService(IDialogService dialog)
        {
            m_dialogService = dialog;
        }

        public async Task<bool> PoserQuestionBinaire(string titre, string question, string yes_message, string no_message)
        {
            try
            {
                bool result = false;

                var currentDate = await m_dialogService.ShowMessageBox(
                    titre,
                    question,
                    yesText: yes_message,
                    cancelText: no_message);

                // A dismissed dialog returns null, which becomes false, so only the yes button
                // yields true.
                result = currentDate ?? default;

                return result;
            }
            catch (Exception e)
            {
                // Rethrows as a plain Exception carrying the original's text, so callers cannot
                // catch it by its original type.
                throw new Exception(e.ToString());
            }
        }
        public int LettreEnIndexColonne(string lettre)
        {
            // Cas : Si la lettre est un chiffre, on suppose que c'est un index direct
            if (char.IsDigit(lettre[0]))
            {
                return int.Parse(lettre) - 1; // Index 1-based en 0-based
            }
            else
            {
                // Cas : Convertir la lettre en index colonne (A -> 0, B -> 1, ...)
                int numero_colonne = lettre.ToUpper().TakeWhile(char.IsLetter).Aggregate(0, (acc, c) => acc * 26 + (c - 'A' + 1)) - 1;

                return numero_colonne;
            }
        }
        public IQueryable ToQueryableCollection(DataTable dt)
        {
            var list = new List<ExpandoObject>();
            foreach (DataRow dataRow in dt.Rows)
            {
                IDictionary<string, object> myExpandoObject = new ExpandoObject();
                foreach (DataColumn dataColumn in dt.Columns)
                {
                    object value = dataRow[dataColumn.ColumnName];
                    // Database nulls become plain null so dynamic consumers see null rather than
                    // DBNull.
                    value = value == DBNull.Value ? null : value;
                    myExpandoObject.Add(dataColumn.ToString(), value);
                }
                list.Add((ExpandoObject)myExpandoObject);
            }
            return list.AsQueryable();
        }
        public List<T> ConvertDataTableToList<T>(DataTable dataTable) where T : new()
        {
            var list = new List<T>();
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (DataRow row in dataTable.Rows)
            {
                var item = new T();
                foreach (var prop in properties)
                {
                    // Properties with no column of the same name, or with a DBNull value, keep the
                    // default from new T().
                    if (dataTable.Columns.Contains(prop.Name) && row[prop.Name] != DBNull.Value)
                    {
                        // Nullable properties convert to their underlying type. For example, a
                        // long 5 in a column bound to an int? property becomes int 5.
                        prop.SetValue(item, Convert.ChangeType(row[prop.Name], Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType));
                    }
                }
                list.Add(item);
            }

            return list;
        }
    }
}
