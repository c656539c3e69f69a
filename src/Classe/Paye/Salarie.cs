/*
 * Combines personal fields (the Pers_ prefix) and employee fields (the Sal_ prefix) in one object,
 * with Pers_id and Sal_pers as separate ints. Nothing here keeps them equal. Dates default to
 * DateTime.MinValue, ints to zero and strings to null. Sal_num_secu is a long, giving it a 64-bit
 * range.
 */
using System.Collections.Generic;
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class Salarie
    {
        public int Pers_id { get; set; }
        public string Pers_nom { get; set; }
        public string Pers_prenom { get; set; }
        public string Pers_civ { get; set; }
        public string Pers_tel { get; set; }
        public string Pers_gsm { get; set; }
        public string Pers_fax { get; set; }
        public string Pers_email { get; set; }
        public string Pers_adr1 { get; set; }
        public string Pers_adr2 { get; set; }
        public int Pers_cpost { get; set; }
        public string Pers_BDIS { get; set; }
        public string Pers_pays { get; set; }
        public DateTime Pers_date_naiss { get; set; }
        public string Pers_lieu_naiss { get; set; }
        public string Pers_effacer { get; set; }
        public string Pers_refus { get; set; }
        public int Sal_id { get; set; }
        public int Sal_pers { get; set; }
        public string Sal_situation { get; set; }
        public int Sal_enfants { get; set; }
        public string Sal_nom_jf { get; set; }
        public int Sal_departement_naissance { get; set; }
        public string Sal_commune_naissance { get; set; }
        public string Sal_pays_naissance { get; set; }
        public string Sal_nationalite { get; set; }
        public long Sal_num_secu { get; set; }
        public DateTime Sal_date_anciennete { get; set; }
        public string Sal_mode_reglement { get; set; }
        public string Sal_actif { get; set; }
        public string Sal_code_pays_naissance { get; set; }

        /// <summary>
        /// Declared without an access modifier, this list is private to Salarie, so code outside
        /// the class cannot read or set it. It has no initializer and is null until assigned.
        /// </summary>
        List<DroitsConges> Liste_DroitsConges { get; set; }

        /// <summary>
        /// Like Liste_DroitsConges, this list has default private access, so outside code cannot
        /// reach the Emploi records through it. It is null until assigned.
        /// </summary>
        List<Emploi> Liste_Emplois { get; set; }
    }
}
