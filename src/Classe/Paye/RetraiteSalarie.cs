/*
 * Links Rs_sal and Rs_emp to the id held in Rrs_retr_id, with an affiliation date and population
 * and option code strings. That id field keeps its Rrs_ prefix, so code that reads it by name must
 * use that spelling.
 */
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class RetraiteSalarie
    {
        public int Rs_sal { get; set; }
        public int Rs_emp { get; set; }
        public int Rrs_retr_id { get; set; }
        public DateTime Rs_date_affiliation { get; set; }
        public string Rs_code_population { get; set; }
        public string Rs_code_option { get; set; }
    }
}
