// Stand-in for the ExcelDataReader.DataSet package (not served here): the AsDataSet extension and
// its two settings classes, as ExcelService and CSVService call them.
using System.Data;

namespace ExcelDataReader
{
    /// <summary>Settings of a whole AsDataSet read.</summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>True: a column takes the type of its first value; false: columns hold object.</summary>
        public bool UseColumnDataType { get; set; } = true;
        /// <summary>Gives the settings of each sheet, called once per sheet.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>Settings of one sheet.</summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>True: the first row gives the column names and is not returned as data.</summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>Reads every sheet of the reader into a DataTable of its own.</summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            configuration ??= new ExcelDataSetConfiguration();
            var dataSet = new DataSet();
            do
            {
                var tableConfiguration = configuration.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(reader.Name);
                bool premiereLigne = true;
                while (reader.Read())
                {
                    if (premiereLigne)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string nom = tableConfiguration.UseHeaderRow ? Convert.ToString(reader.GetValue(i)) : null;
                            if (string.IsNullOrEmpty(nom)) nom = "Column" + i;
                            while (table.Columns.Contains(nom)) nom += "_" + i;
                            Type type = configuration.UseColumnDataType && !tableConfiguration.UseHeaderRow ? reader.GetFieldType(i) ?? typeof(object) : typeof(object);
                            table.Columns.Add(nom, type);
                        }
                        premiereLigne = false;
                        if (tableConfiguration.UseHeaderRow) continue;
                    }
                    var valeurs = new object[table.Columns.Count];
                    for (int i = 0; i < valeurs.Length && i < reader.FieldCount; i++)
                    {
                        valeurs[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    table.Rows.Add(valeurs);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
