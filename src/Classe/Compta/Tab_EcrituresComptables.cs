/*
 * Holds the state behind one tab of accounting entries for an account: the entry lists, the chosen
 * dates, the fiscal year and the debit, credit and matched totals, each also kept as display text.
 * Calcul_montants_periode rebuilds every total from the original list and the prior-year sums.
 * Calculer_montants_lettrage recomputes the matched totals, either in full or by adjusting them
 * for one entry. ServerDataFunc serves the virtualized grid by sorting, filtering and paging the
 * working list. Any failure in a calculation is rethrown as a plain Exception whose message holds
 * the full text of the first one.
 */
using MethodBoundaryAspect.Fody.Attributes;
using MudBlazor;
using System.Globalization;
using BraleZo.Siteweb.Classe.Divers;
using static BraleZo.Siteweb.Classe.Divers.Constantes;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class Tab_EcrituresComptables
    {
        public bool ShowCloseIcon { get; set; } = true;
        public string m_Label { get; set; }
        public string m_nom_compte { get; set; }
        public MODE_AFFICHAGE m_mode_affichage { get; set; }
        public int m_poste_plan_comptable { get; set; }
        public Guid m_id_tab { get; set; }

        /// <summary>
        /// Working list that the grid reads in ServerDataFunc. All totals are summed from
        /// m_OriginalEcritures_Comptable instead, so filtering this list does not change them.
        /// </summary>
        public List<EcritureComptable> m_Ecritures_Comptable { get; set; }
        public List<EcritureComptable> m_OriginalEcritures_Comptable { get; set; }

        public DateTime? m_StartDate { get; set; }
        public DateTime? m_EndDate { get; set; }
        public DateTime? m_DateMinSelect { get; set; }
        public DateTime? m_DateMaxSelec { get; set; }

        public int m_CurrentPlanIndex { get; set; }

        /// <summary>
        /// Both sets start empty and never null. How entries are told apart depends on
        /// EcritureComptable's equality.
        /// </summary>
        public HashSet<EcritureComptable> m_SelectedEcritures_Comptable { get; set; } = new HashSet<EcritureComptable>();
        public HashSet<EcritureComptable> m_LettreesEcritures_Comptable { get; set; } = new HashSet<EcritureComptable>();

        public List<EcritureComptable> m_matchListeComptable { get; set; }

        public PlanComptable m_planComptable { get; set; }

        public ExerciceComptable m_exerciceComptable { get; set; }

        public string currentLettrage { get; set; }

        public string m_selection = "Tout voir";

        public string m_OutilsSelection { get; set; } = "";

        public decimal m_let_debit;
        public decimal m_let_credit;
        public decimal m_let_total;

        public decimal m_total_debit;
        public decimal m_total_credit;
        public decimal m_total_diff;

        public decimal m_deb_prec;
        public decimal m_cred_prec;

        public decimal m_debit_courant;
        public decimal m_credit_courant;

        private DateTime m_date_solde_fin;
        private DateTime m_deb;
        private DateTime m_fin;

        public Client_Affichage m_clientAffichage { get; set; }

        /// <summary>
        /// These strings are filled by the calculation methods as culture-formatted amounts ("N")
        /// ending in " DB" or " CR". The m_tot_cour_deb and m_tot_cour_cred values carry no suffix.
        /// </summary>
        public string m_total_debit_texte;
        public string m_total_credit_texte;
        public string m_total_diff_texte;
        public string m_let_debit_texte;
        public string m_let_credit_texte;
        public string m_let_total_texte;

        public string m_tot_prec_sold;
        public string m_tot_prec_deb;
        public string m_tot_prec_cred;
        public string m_tot_cour_sold;
        public string m_tot_cour_deb;
        public string m_tot_cour_cred;

        public int m_index_ligne_selectionnee { get; set; } = -1;
        /// <summary>
        /// Prior-year sums keyed "D" and "C". A missing key reads as 0 in Calcul_montants_periode.
        /// </summary>
        public Dictionary<string, decimal> m_dic_sum_exercice_prec;

        /// <summary>
        /// Calculer_montants_lettrage
        /// </summary>
        [Log(AttributeExclude = true)]
        public void Calculer_montants_lettrage()
        {
            // Any exception below, including a null m_OriginalEcritures_Comptable, is rethrown as
            // a new Exception carrying the original's ToString text, so its type is lost to
            // callers.
            try
            {
                m_let_debit = m_let_credit = m_let_total = 0;

                // Only entries with a non-empty match code count. An entry whose side is neither
                // "D" nor "C" is left out of both sums.
                m_let_debit = m_OriginalEcritures_Comptable
                       .Where(e => e.Ec_deb_cred == "D" && !string.IsNullOrEmpty(e.Ec_lettrage))
                       .Sum(e => e.Ec_montant);

                m_let_credit = m_OriginalEcritures_Comptable
                       .Where(e => e.Ec_deb_cred == "C" && !string.IsNullOrEmpty(e.Ec_lettrage))
                       .Sum(e => e.Ec_montant);

                m_let_debit_texte = m_let_debit.ToString("N", CultureInfo.CurrentCulture) + " DB";
                m_let_credit_texte = m_let_credit.ToString("N", CultureInfo.CurrentCulture) + " CR";

                // A positive total is shown as debit. Zero or negative is shown as credit without
                // its sign. For example, 150 matched debit and 200 matched credit give -50, which
                // displays as 50 formatted with " CR".
                m_let_total = m_let_debit - m_let_credit;

                if (m_let_total > 0)
                    m_let_total_texte = Math.Abs(m_let_total).ToString("N", CultureInfo.CurrentCulture) + " DB";
                else if (m_let_total <= 0)
                    m_let_total_texte = Math.Abs(m_let_total).ToString("N", CultureInfo.CurrentCulture) + " CR";
                else
                    m_let_total_texte = "";
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Calculer_montants_lettrage
        /// </summary>
        [Log(AttributeExclude = true)]
        public void Calculer_montants_lettrage(EcritureComptable ecriture)
        {
            try
            {
                // With no entry given, the totals are rebuilt from the whole original list instead
                // of adjusted.
                if (ecriture == null)
                {
                    Calculer_montants_lettrage();
                    return;
                }

                // This adjusts the running totals rather than re-summing them, so they must
                // already match the list, for example from the parameterless overload. A debit of
                // 80 that now has a match code adds 80 to m_let_debit. The same debit with its
                // code cleared removes 80. In any mode other than GENERAL or PERIODE the amounts
                // stay as they are, but the texts below are still rebuilt.
                if (m_mode_affichage == MODE_AFFICHAGE.GENERAL)
                {
                    if (ecriture.Ec_deb_cred == "D")
                        if (!string.IsNullOrEmpty(ecriture.Ec_lettrage))
                            m_let_debit += ecriture.Ec_montant;
                        else
                            m_let_debit -= ecriture.Ec_montant;
                    else if (ecriture.Ec_deb_cred == "C")
                        if (!string.IsNullOrEmpty(ecriture.Ec_lettrage))
                            m_let_credit += ecriture.Ec_montant;
                        else
                            m_let_credit -= ecriture.Ec_montant;
                }
                else if (m_mode_affichage == MODE_AFFICHAGE.PERIODE)
                {
                    // In PERIODE mode, as in GENERAL mode, an entry with a match code adds its
                    // amount and one without a code takes it off.
                    if (ecriture.Ec_deb_cred == "D")
                        m_let_debit += string.IsNullOrEmpty(ecriture.Ec_lettrage) ? -ecriture.Ec_montant : ecriture.Ec_montant;
                    else if (ecriture.Ec_deb_cred == "C")
                        m_let_credit += string.IsNullOrEmpty(ecriture.Ec_lettrage) ? -ecriture.Ec_montant : ecriture.Ec_montant;

                }

                // The texts are rebuilt on every call so they follow the adjusted amounts.
                m_let_debit_texte = m_let_debit.ToString("N", CultureInfo.CurrentCulture) + " DB";
                m_let_credit_texte = m_let_credit.ToString("N", CultureInfo.CurrentCulture) + " CR";

                m_let_total = m_let_debit - m_let_credit;

                if (m_let_total > 0)
                    m_let_total_texte = Math.Abs(m_let_total).ToString("N", CultureInfo.CurrentCulture) + " DB";
                else if (m_let_total <= 0)
                    m_let_total_texte = Math.Abs(m_let_total).ToString("N", CultureInfo.CurrentCulture) + " CR";
                else
                    m_let_total_texte = "";
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Calcul_montants_periode
        /// </summary>
        [Log(AttributeExclude = true)]
        public void Calcul_montants_periode()
        {
            // m_EndDate, m_exerciceComptable, m_dic_sum_exercice_prec and the original list must
            // be set before this call. If any is null, the cast or call fails and the error is
            // rethrown as a plain Exception.
            try
            {
                m_let_debit = m_OriginalEcritures_Comptable
                       .Where(e => e.Ec_deb_cred == "D" && !string.IsNullOrEmpty(e.Ec_lettrage))
                       .Sum(e => e.Ec_montant);

                m_let_credit = m_OriginalEcritures_Comptable
                       .Where(e => e.Ec_deb_cred == "C" && !string.IsNullOrEmpty(e.Ec_lettrage))
                       .Sum(e => e.Ec_montant);

                // Running totals are cleared before they are summed again, because the loop below
                // adds to m_debit_courant and m_credit_courant.
                m_debit_courant = m_credit_courant = m_deb_prec = m_cred_prec = m_total_diff = m_total_debit = m_total_debit = 0;

                // Fills the m_let_* amounts and their texts from the whole original list.
                Calculer_montants_lettrage();

                // Grand totals cover every entry on each side, whether or not it has a match code.
                m_total_debit = m_OriginalEcritures_Comptable
                               .Where(e => e.Ec_deb_cred == "D")
                               .Sum(e => e.Ec_montant);

                m_total_credit = m_OriginalEcritures_Comptable
                               .Where(e => e.Ec_deb_cred == "C")
                               .Sum(e => e.Ec_montant);

                m_total_diff = m_total_debit - m_total_credit;

                m_total_debit_texte = m_total_debit.ToString("N", CultureInfo.CurrentCulture) + " DB";
                m_total_credit_texte = m_total_credit.ToString("N", CultureInfo.CurrentCulture) + " CR";

                // Same sign rule as the matched total: above zero is debit, otherwise the absolute
                // value is shown as credit.
                if (m_total_diff > 0)
                    m_total_diff_texte = Math.Abs(m_total_diff).ToString("N", CultureInfo.CurrentCulture) + " DB";
                else if (m_total_diff <= 0)
                    m_total_diff_texte = Math.Abs(m_total_diff).ToString("N", CultureInfo.CurrentCulture) + " CR";

                // Starts at the chosen end date. The loop below raises it to the latest entry date
                // found.
                m_date_solde_fin = (DateTime)m_EndDate;

                m_deb = m_exerciceComptable.Ec_debut;
                m_fin = m_exerciceComptable.Ec_fin;

                // Looks up the prior-year credit and debit sums by key. FirstOrDefault yields 0
                // when the key is absent.
                m_cred_prec = m_dic_sum_exercice_prec
                          .Where(x => x.Key == "C")
                          .Select(x => x.Value)
                          .FirstOrDefault();

                m_deb_prec = m_dic_sum_exercice_prec
                          .Where(x => x.Key == "D")
                          .Select(x => x.Value)
                          .FirstOrDefault();

                m_tot_prec_cred = m_cred_prec.ToString("N", CultureInfo.CurrentCulture) + " CR";
                m_tot_prec_deb = m_deb_prec.ToString("N", CultureInfo.CurrentCulture) + " DB";

                // Equal prior sums fall to the else branch and show as 0 formatted with " CR".
                if (m_deb_prec > m_cred_prec)
                    m_tot_prec_sold = (m_deb_prec - m_cred_prec).ToString("N", CultureInfo.CurrentCulture) + " DB";
                else
                    m_tot_prec_sold = (m_cred_prec - m_deb_prec).ToString("N", CultureInfo.CurrentCulture) + " CR";

                // Each entry adds its amount to the current credit when its side, trimmed and
                // upper-cased, is "C". Any other side value goes to the current debit.
                foreach (EcritureComptable ecriture in m_OriginalEcritures_Comptable)
                {
                    if (Convert.ToDateTime(ecriture.Ec_date_ecr) > m_date_solde_fin)
                        m_date_solde_fin = Convert.ToDateTime(ecriture.Ec_date_ecr);

                    // Traced case by case, the nested tests below add every entry except those
                    // whose trimmed, upper-cased Ec_lt is "A". An empty code is added. "A" passes
                    // the outer test but fails the inner one. "X" or "J" fail the outer test and
                    // go to its else branch. Any other code is added whether its date is before
                    // m_StartDate (both tests pass) or not (else branch).
                    if (ecriture.Ec_deb_cred.ToString().ToUpper().Trim() == "C")
                    {
                        if (!String.IsNullOrEmpty(ecriture.Ec_lt))
                            if ((ecriture.Ec_lt.ToString().Trim().ToUpper() == "A") ||
                                ((ecriture.Ec_lt.ToString().Trim().ToUpper() != "X") &&
                                 (ecriture.Ec_lt.ToString().Trim().ToUpper() != "J") &&
                                 (Convert.ToDateTime(ecriture.Ec_date_ecr) < m_StartDate)))
                            {
                                if ((ecriture.Ec_lt.ToString().Trim().ToUpper() != "A") &&
                                    (ecriture.Ec_lt.ToString().Trim().ToUpper() != "X") &&
                                    (ecriture.Ec_lt.ToString().Trim().ToUpper() != "J") &&
                                    (Convert.ToDateTime(ecriture.Ec_date_ecr) < m_StartDate))
                                    m_credit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                            }
                            else
                                m_credit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                        else
                            m_credit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                    }
                    else
                    {
                        // Mirror of the credit branch for the debit side, with the same outcome:
                        // only entries coded "A" are left out.
                        if (!String.IsNullOrEmpty(ecriture.Ec_lt))
                            if ((ecriture.Ec_lt.ToString().Trim().ToUpper() == "A") ||
                                ((ecriture.Ec_lt.ToString().Trim().ToUpper() != "X") &&
                                 (ecriture.Ec_lt.ToString().Trim().ToUpper() != "J") &&
                                 (Convert.ToDateTime(ecriture.Ec_date_ecr) < m_StartDate)))
                            {
                                if ((ecriture.Ec_lt.ToString().Trim().ToUpper() != "A") &&
                                    (ecriture.Ec_lt.ToString().Trim().ToUpper() != "X") &&
                                    (ecriture.Ec_lt.ToString().Trim().ToUpper() != "J") &&
                                    (Convert.ToDateTime(ecriture.Ec_date_ecr) < m_StartDate))
                                    m_debit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                            }
                            else
                                m_debit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                        else
                            m_debit_courant += Convert.ToDecimal(ecriture.Ec_montant);
                    }
                }

                m_tot_cour_cred = m_credit_courant.ToString("N", CultureInfo.CurrentCulture);
                m_tot_cour_deb = m_debit_courant.ToString("N", CultureInfo.CurrentCulture);


                // As with the prior-year balance, a tie shows as zero credit.
                if (m_debit_courant > m_credit_courant)
                    m_tot_cour_sold = (m_debit_courant - m_credit_courant).ToString("N", CultureInfo.CurrentCulture) + " DB";
                else
                    m_tot_cour_sold = (m_credit_courant - m_debit_courant).ToString("N", CultureInfo.CurrentCulture) + " CR";
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// ServerDataFunc
        /// </summary>
        [Log(AttributeExclude = true)]
        public async Task<GridData<EcritureComptable>> ServerDataFunc(GridStateVirtualize<EcritureComptable> gridState, CancellationToken token)
        {
            try
            {
                // Works on a new list, so sorting and paging here never reorder
                // m_Ecritures_Comptable itself.
                var items = m_Ecritures_Comptable.ToList();

                // 1. Application du tri explicite
                if (gridState.SortDefinitions.Count > 0)
                {
                    // Only the first sort definition is applied. Any further ones are ignored.
                    var sortDefinition = gridState.SortDefinitions.First();

                    items = sortDefinition.Descending
                        ? items.OrderByDescending(sortDefinition.SortFunc).ToList()
                        : items.OrderBy(sortDefinition.SortFunc).ToList();
                }

                // 2. Application du filtre explicite
                if (gridState.FilterDefinitions.Any())
                {
                    // An entry is kept only if every filter function accepts it.
                    var filterFunctions = gridState.FilterDefinitions.Select(x => x.GenerateFilterFunction());
                    items = items.Where(x => filterFunctions.All(f => f(x))).ToList();
                }

                // 3. Calcul du nombre total d'éléments après filtrage
                int totalCount = items.Count;

                // 4. Application de la pagination
                items = items.Skip(gridState.StartIndex).Take(gridState.Count).ToList();

                // 5. Retourner les résultats à la grille
                return new GridData<EcritureComptable>
                {
                    Items = items,
                    TotalItems = totalCount
                };
            }
            catch (TaskCanceledException)
            {
                // On cancellation the grid gets an empty page with a total of zero. Other
                // exceptions are not caught here.
                return new GridData<EcritureComptable>
                {
                    Items = Array.Empty<EcritureComptable>(), // Retourne un tableau vide si l'opération est annulée
                    TotalItems = 0
                };
            }
        }
    }
}
