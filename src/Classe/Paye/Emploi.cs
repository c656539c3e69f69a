/*
 * Holds one employment record identified by Emp_id and tied to Emp_num_sala, with dates, hours,
 * pay figures, category and contract codes, mutuelle and prevoyance affiliation data, and three
 * child lists. Each child type carries its own pair of integers naming the salary and employment
 * numbers. Nothing in these classes keeps those integers in step with Emp_num_sala or Emp_id, so
 * callers must set them consistently.
 */
using System.Collections.Generic;
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class Emploi
    {
        public int Emp_id { get; set; }
        public int Emp_num_sala { get; set; }
        public DateTime Emp_date_debut { get; set; }
        public string Emp_libelle { get; set; }
        public string Emp_categorie { get; set; }
        public string Emp_contrat { get; set; }
        public decimal Emp_heures_semaine { get; set; }
        public int Emp_coef { get; set; }
        public decimal Emp_salaire_base { get; set; }
        public decimal Emp_thor { get; set; }
        public decimal Emp_mut_po { get; set; }
        public decimal Emp_mut_pp { get; set; }
        /// <summary>
        /// DateTime cannot be null, so an unset end date reads as DateTime.MinValue. Code that
        /// tests for an open-ended record must check for that value.
        /// </summary>
        public DateTime Emp_date_fin { get; set; }
        public string Emp_code_motif { get; set; }
        public int Emp_agence { get; set; }
        public string Emp_statut { get; set; }
        public string Emp_code_pcs_ese { get; set; }
        /// <summary>
        /// The mutuelle and prevoyance groups each hold an affiliation date plus population and
        /// option code strings, the same shape as RetraiteSalarie's fields.
        /// </summary>
        public DateTime Emp_mut_date_affiliation { get; set; }
        public string Emp_mut_code_population { get; set; }
        public string Emp_mut_code_option { get; set; }
        public DateTime Emp_prev_date_affiliation { get; set; }
        public string Emp_prev_code_population { get; set; }
        public string Emp_prev_code_option { get; set; }
        public decimal Emp_pourc_prelev { get; set; }
        /// <summary>
        /// These two strings correspond by name to Cotsal_id_taux_pas and Cotsal_type_taux_pas in
        /// CotisationSal.
        /// </summary>
        public string Emp_id_taux_pas { get; set; }
        public string Emp_type_taux_pas { get; set; }
        public string Emp_forfait_jour { get; set; }
        public string Emp_boeth { get; set; }
        public string Emp_diplome_apprenti { get; set; }

        /// <summary>
        /// The three lists have no initializer, so each one is null until assigned. Callers must
        /// create a list before adding to it.
        /// </summary>
        public List<RetraiteSalarie> Liste_RetraiteSal { get; set; }
        public List<SuspensionContrat> Liste_SuspensionContrat { get; set; }
        public List<TempsPartielTherapeutique> Liste_TempsPartielTherapeutique { get; set; }
    }
}
