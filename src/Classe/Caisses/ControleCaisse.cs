/*
 * Builds the register-check report for one register (caisse), optionally narrowed to one
 * sub-register, from grouped sums of the mvt_caisse and reglement tables, and gathers basket
 * statistics for the same register. Raz must run first so modesRegl is loaded.
 * RecupererControleCaisse then fills tab_mvt and dt_regl, which RecupererTelecollectes reuses.
 * RecupererControleCaisse returns display lines for cash and cheque flows, a daily total and, for
 * a whole register, a balance against transfers, bank deposits and carry-overs.
 * RecupererTelecollectes lists the other payment modes, three per line, and RecupererInfosPaniers
 * fills the m_* statistic fields. Failures are shown in a dialog; the list-returning methods then
 * return null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;

using MudBlazor;

using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Divers;


namespace BraleZo.Siteweb.Classe.Caisses
{
    /// <summary>
    /// Holds the inputs set by the caller (caisse, sous_caisse, date_fin) and the results read back
    /// afterwards (tot_caisse, sortie, tab, m_* statistics). It also holds the query tables shared
    /// between methods, so one instance serves one register check.
    /// </summary>
    public class ControleCaisse
    {
        public int caisse;
        public bool index;
        public bool cloture;
        /// <summary>
        /// Running balance of the balance section: the daily total plus transfers in, minus bank
        /// deposits, carry-overs and the impayé movements. It is only written when that section
        /// runs.
        /// </summary>
        public decimal tot_caisse;  
        /// <summary>
        /// Set by the balance section: true when at least one V row exists or a Z row with mode E,
        /// 1, C or 2 was listed.
        /// </summary>
        public bool sortie;
        public bool quest = false;
        /// <summary>
        /// Copy of tot_caisse taken when the final TOTAL line is written.
        /// </summary>
        public decimal tot_caisse_47;

        public int qte_suivi = 0;
        public bool edit = false;

        /// <summary>
        /// A value above 0 adds a sub-register filter to the queries and suppresses the balance
        /// section; 0 or less covers the whole register.
        /// </summary>
        public int sous_caisse = -1;

        /// <summary>
        /// Filled by RecupererTelecollectes with one entry per payment mode key (string) and its
        /// summed amount (decimal); cleared at each call and readable by the caller.
        /// </summary>
        public Hashtable tab = new Hashtable();

        public int niveau_visu = 4;

        private DataTable tab_vente = new DataTable();
        /// <summary>
        /// Rows of mc_code, mc_mode_p and summed montant, one per code/mode pair, loaded by
        /// RecupererControleCaisse and read again by RecupererTelecollectes.
        /// </summary>
        private DataTable tab_mvt = new DataTable();
        /// <summary>
        /// Per-mode totals of reglement rows, loaded by RecupererControleCaisse; modes 1 and 2 feed
        /// the daily total and the rest feed RecupererTelecollectes.
        /// </summary>
        private DataTable dt_regl = new DataTable();

        /// <summary>
        /// Payment modes loaded by Raz; RecupererTelecollectes uses them to keep only known mode
        /// ids and to take their labels.
        /// </summary>
        private List<ModeReglement> modesRegl = new List<ModeReglement>();


        /// <summary>
        /// Separator put in the Montant column above each total line.
        /// </summary>
        private string trait = "============";
        /// <summary>
        /// Reset at the start of each RecupererControleCaisse call, so a second call on the same
        /// instance gives the same daily total.
        /// </summary>
        private decimal tot_caisse_jour=0;
        /// <summary>
        /// Closing date of the register (cais_fin), set by the caller with caisse.
        /// </summary>
        public DateTime date_fin;
        /// <summary>
        /// Sum of v_remise for the register, set by RecupererInfosPaniers (0 when no sale matches).
        /// </summary>
        public decimal m_remise;
        /// <summary>
        /// Counts of distinct v_date values, used as the number of transactions: fuel (v_famille 1)
        /// and, for a station, everything else.
        /// </summary>
        public int m_trans_bout, m_trans_carb;
        /// <summary>
        /// Average basket per transaction, amount divided by the transaction count and rounded to 2
        /// decimals, left at 0 when there is no transaction.
        /// </summary>
        public decimal m_pan_bout,m_pan_carb;
        /// <summary>
        /// Quantity sold divided by the non-fuel transaction count; it is left unchanged when that
        /// count is 0.
        /// </summary>
        public decimal m_indice_vente;
        /// <summary>
        /// Number of W movements for the register, counted by RecupererInfosPaniers.
        /// </summary>
        public int nb_ech_cheq;

        public ControleCaisse()
        {

        }


        /// <summary>
        /// Loads the payment modes into modesRegl; it must run before RecupererTelecollectes, which
        /// filters and labels modes from that list.
        /// </summary>
        public async Task Raz(IDataService dataService, IDialogService dialogService)
        {
            try
            {
                modesRegl = await ModeReglement.RecupererModeReglement(false, 0, dataService, dialogService);
            }
            catch (Exception ex)
            {
                // Errors are shown in a dialog and swallowed, which leaves the previous list in
                // modesRegl.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Builds the report lines in order: cash and cheque sales from reglement, then each
        /// mvt_caisse code/mode sum, then the daily total. For a whole register without the "no
        /// carry-over" setting it adds the balance section. Signs follow the money flow: supplier
        /// payments, salary advances and loto refunds are shown negated and subtracted; the other
        /// listed movements are added. For example, cash sales of 800 and an F row of 120 give a
        /// daily total of 680. Returns null after showing the error if anything fails.
        /// </summary>
        public async Task<List<LigneControleCaisse>?> RecupererControleCaisse(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                List<LigneControleCaisse> listcont = new List<LigneControleCaisse>();
                string s;
                tot_caisse_jour = 0;

               
                //------------------------------
                s = "select mc_code,mc_mode_p, sum(mc_montant) as 'montant' from mvt_caisse  where mc_caisse=@caisse and not (mc_code='Z' and mc_mode_p='X' and mc_ref is not null and mc_ref='99999') group by mc_code,mc_mode_p ";
                // Same query, with the sub-register filter added for a positive sous_caisse.
                if (sous_caisse > 0)
                {
                    s = "select mc_code,mc_mode_p, sum(mc_montant) as 'montant' from mvt_caisse  where mc_caisse=@caisse and mc_sous_caisse=@sc and not (mc_code='Z' and mc_mode_p='X' and mc_ref is not null and mc_ref='99999') group by mc_code,mc_mode_p ";
                }

                // Each row is one code/mode pair, so a code such as E can appear twice, once for
                // mode 1 and once for mode 2, and each gives its own line.
                tab_mvt = await dataService.QueryDataTableAsync(s, m_cancellationToken, new { caisse = caisse, sc = sous_caisse });
                LigneControleCaisse? ligne = null;


                //-------------------------------
                //si la caisse n'a pa été faite ; on calcule les totaux de l'époque
                s = " select sum(regl_montant) as 'montant',regl_mode from reglement  where regl_caisse=@caisse  group by regl_mode ";
                if (sous_caisse > 0)
                {
                    s = " select sum(regl_montant) as 'montant',regl_mode from reglement  where regl_caisse=@caisse and regl_sous_caisse=@sc  group by regl_mode ";
                }

                dt_regl = await dataService.QueryDataTableAsync(s, m_cancellationToken, new { caisse = caisse, sc = sous_caisse });
                // Only modes 1 and 2 produce lines and count toward the daily total here; any
                // other regl_mode is reported by RecupererTelecollectes.
                foreach (DataRow dr in dt_regl.Rows)
                {
                    if (dr["regl_mode"].ToString().Trim() == "1")
                    {
                        ligne = new LigneControleCaisse();
                        listcont.Add(ligne);
                        ligne.Libelle = "Ventes en espèces : ";
                        ligne.Montant = Convert.ToDecimal(dr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                        tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr["montant"]);
                    }
                    else
                    {
                        if (dr["regl_mode"].ToString().Trim().ToUpper() == "2")
                        {
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Ventes en chèques : ";
                            ligne.Montant = Convert.ToDecimal(dr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr["montant"]);
                        }
                    }
                }

                foreach (DataRow dr1 in tab_mvt.Rows)
                {
                    // Upper-cased and trimmed so that padded or lower-case codes still reach their
                    // case.
                    string s1 = dr1["mc_code"].ToString().ToUpper().Trim();
                    switch (s1)
                    {
                        case "F": //paiement fournisseurs
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Règlements fournisseurs en espèces : ";
                            // Outflow: the line shows the negated sum and the daily total drops by
                            // it, e.g. a sum of 120 shows -120.00 in the current culture's number
                            // format.
                            ligne.Montant = (-Convert.ToDecimal(dr1["montant"])).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse_jour = tot_caisse_jour - Convert.ToDecimal(dr1["montant"]);
                            break;

                        case "E": //paiement client a credit
                            if (dr1["mc_mode_p"].ToString().Trim() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Encaissements clients crédit en espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            else
                            {
                                if (dr1["mc_mode_p"].ToString().Trim() == "2")
                                {
                                    ligne = new LigneControleCaisse();
                                    listcont.Add(ligne);
                                    ligne.Libelle = "Encaissements clients crédit en chèques : ";
                                    ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                    tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                                }
                            }
                            break;

                        // The label depends on the company type, but the amount and its effect on
                        // the total are the same in both branches.
                        case "S": //paiement bon cadeau
                            if (dr1["mc_mode_p"].ToString().Trim() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                if (Societe.Societe_en_cours.Soc_type_societe == "station")
                                {
                                    ligne.Libelle = "Encaissements cartes station en espèces : ";
                                }
                                else
                                {
                                    ligne.Libelle = "Encaissements cartes cadeaux en espèces : ";
                                }
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            else
                            {
                                if (dr1["mc_mode_p"].ToString().Trim() == "2")
                                {
                                    ligne = new LigneControleCaisse();
                                    listcont.Add(ligne);
                                    if (Societe.Societe_en_cours.Soc_type_societe == "station")
                                    {
                                        ligne.Libelle = "Encaissements cartes station en chèques : ";
                                    }
                                    else
                                    {
                                        ligne.Libelle = "Encaissements cartes cadeaux en chèques: ";
                                    }
                                    ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                    tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                                }
                            }
                            break;

                        // Added with its stored sign, so net exits recorded as negative sums lower
                        // the total.
                        case "J": //entrée/sortie de divers
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Entrées/Sorties débiteurs/créditeurs divers : ";
                            ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            break;

                        case "B": //Remboursement cheque impayé 
                            if (dr1["mc_mode_p"].ToString().Trim() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Rembt chèque impayé en espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            else
                            {
                                if (dr1["mc_mode_p"].ToString().Trim() == "2")
                                {
                                    ligne = new LigneControleCaisse();
                                    listcont.Add(ligne);
                                    ligne.Libelle = "Rembt chèque impayé en chèque : ";
                                    ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                    tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                                }
                            }
                            break;

                        // Outflow like code F: shown negated and subtracted.
                        case "A": //Avances et paies sur salaires
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Avance ou Paye salariés en espèces : ";
                                ligne.Montant = (-Convert.ToDecimal(dr1["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour - Convert.ToDecimal(dr1["montant"]);
                            break;

                        // Outflow: shown negated and subtracted from the daily total.
                        case "L": //Remboursement gagnants loto
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Rembt gagnant LOTO en espèces : ";
                            ligne.Montant = (-Convert.ToDecimal(dr1["montant"])).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse_jour = tot_caisse_jour - Convert.ToDecimal(dr1["montant"]);
                            break;

                        // Added with its stored sign, as for code J.
                        case "P": //Prélevement associé
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Apport ou prélèvt. associé en espèces : ";
                            ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            break;

                        case "W": // cheque portefeuille
                            // W, K and X compare mc_mode_p without trimming, unlike the other
                            // cases, so only an exact "1" or "2" matches here.
                            if (dr1["mc_mode_p"].ToString()=="1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Echange cheq. portefeuille/Espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }

                            if (dr1["mc_mode_p"].ToString() == "2")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Echange cheq. portefeuille/Chèque : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            break;

                        case "K": // cheque cadeau
                            if (dr1["mc_mode_p"].ToString() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Encaisst cheque cadeau/Espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }

                            if (dr1["mc_mode_p"].ToString() == "2")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Encaisst cheque cadeau/Chèque : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            break;

                        case "X": // accompte
                            if (dr1["mc_mode_p"].ToString() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Encaisst Accompte/Espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }

                            if (dr1["mc_mode_p"].ToString() == "2")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Encaisst Accompte/Chèque : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            break;

                        // Cash and cheque variants are added to the daily total like the other
                        // incoming codes.
                        case "M": //paiement client comptant mixte
                            if (dr1["mc_mode_p"].ToString().Trim() == "1")
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Accomptes clients crédit en espèces : ";
                                ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                            }
                            else
                            {
                                if (dr1["mc_mode_p"].ToString().Trim() == "2")
                                {
                                    ligne = new LigneControleCaisse();
                                    listcont.Add(ligne);
                                    ligne.Libelle = "Accomptes clients crédit en chèques : ";
                                    ligne.Montant = Convert.ToDecimal(dr1["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                    tot_caisse_jour = tot_caisse_jour + Convert.ToDecimal(dr1["montant"]);
                                }
                            }
                            break;

                    }
                }//fin foreach (DataRow dr1 in tab_mvt.Rows)

                // Separator line with no label, then the daily total line.
                ligne = new LigneControleCaisse();
                listcont.Add(ligne);
                ligne.Montant = trait;

                ligne = new LigneControleCaisse();
                listcont.Add(ligne);
                ligne.Libelle = "TOTAL CAISSE DU JOUR : ";
                ligne.Montant = tot_caisse_jour.ToString("N", CultureInfo.CurrentCulture);

                //si report sans rupture alors le total se crée avec les reports de la caisse précédente,
                //sinon le résultat est celui des opérations du jour (ventes, cheq Portef, exceptions de caisse,
                //versement en banque, rupture caisse)
                //on ajoute à la fin les échg cheques portefeuilles caisse actuelle/entrée (bleu)
                ligne = new LigneControleCaisse();
                listcont.Add(ligne);
                // The balance section runs only when Param_sans_report is not "O" and no
                // sub-register is selected; otherwise the list ends with the empty line added just
                // above.
                if (Parametrage.m_parametrage.Param_sans_report.ToUpper() != "O" && sous_caisse <= 0)
                {
                    // The balance starts from the daily total, so the daily movements are counted
                    // once in both totals.
                    tot_caisse = tot_caisse_jour;
                    await Apports_cheques_portefeuille(listcont, dataService, dialogService, m_cancellationToken);

                    // T rows (transfers from the previous register) are added. Mode E or 1 is cash
                    // and C or 2 is cheques; other modes are ignored.
                    foreach (DataRow drr in tab_mvt.Select("mc_code='T'"))
                    {
                        string s2 = drr["mc_mode_p"].ToString().Trim().ToUpper();
                        switch (s2)
                        {
                            case "E":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Apport caisse prèc. en Espèces : ";
                                ligne.Montant = Convert.ToDecimal(drr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse + Convert.ToDecimal(drr["montant"]);
                                break;

                            case "1":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Apport caisse prèc. en Espèces : ";
                                ligne.Montant = Convert.ToDecimal(drr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse + Convert.ToDecimal(drr["montant"]);
                                break;
                            case "C":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Apport caisse prèc. en Chèques : ";
                                ligne.Montant = Convert.ToDecimal(drr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse + Convert.ToDecimal(drr["montant"]);
                                break;

                            case "2":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Apport caisse prèc. en Chèques : ";
                                ligne.Montant = Convert.ToDecimal(drr["montant"]).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse + Convert.ToDecimal(drr["montant"]);
                                break;
                        }//fin switch
                    }//fin foreach (DataRow drr in tab_mvt.Select("mc_code='T'"))


                    // versement becomes true for any V row, whatever its mode; trace_rep only for
                    // a Z row with a recognised mode. Both decide sortie and the reminder lines at
                    // the end.
                    bool versement = false;
                    bool trace_rep = false;
                    // Bank deposits are taken out of the balance and shown negated.
                    foreach (DataRow drr in tab_mvt.Select("mc_code='V'"))
                    {
                        versement = true;
                        string s3 = drr["mc_mode_p"].ToString().Trim().ToUpper();
                        switch (s3)
                        {
                            case "E":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Versements Banque Espèces : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "1":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Versements Banque Espèces : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "C":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Versements Banque Chèques : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "2":
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Versements Banque Chèques : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;
                        }//fin switch
                    }//fin foreach (DataRow drr in tab_mvt.Select("mc_code='V'"))


                    // Carry-overs to the next register are also taken out and shown negated; the
                    // filter in the first query keeps rows with mode X and ref 99999 out of
                    // tab_mvt.
                    foreach (DataRow drr in tab_mvt.Select("mc_code='Z'"))//Report caisse suivante
                    {
                        string s4 = drr["mc_mode_p"].ToString().Trim().ToUpper();
                        switch (s4)
                        {
                            case "E":
                                trace_rep = true;
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Report caisse suiv. en Espèces : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "1":
                                trace_rep = true;
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Report caisse suiv. en Espèces : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "C":
                                trace_rep = true;
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Report caisse suiv. en Chèques : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;

                            case "2":
                                trace_rep = true;
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "Report caisse suiv. en Chèques : ";
                                ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                                tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                                break;
                        }//fin switch
                    }//fin foreach (DataRow drr in tab_mvt.Select("mc_code='Z'"))


                    if (date_fin >= date_impaye)
                    {
                        foreach (DataRow drr in tab_mvt.Select("mc_code='I'"))
                        {
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "Chèques portefeuille -> Impayés : ";
                            ligne.Montant = (-Convert.ToDecimal(drr["montant"])).ToString("N", CultureInfo.CurrentCulture);
                            tot_caisse = tot_caisse - Convert.ToDecimal(drr["montant"]);
                        }//fin foreach (DataRow drr in tab_mvt.Select("mc_code='I'"))
                    }

                    await Reports_cheques_portefeuille(listcont, dataService, dialogService, m_cancellationToken);

                    // sortie records whether any money left the register, through a deposit or a
                    // carry-over.
                    if ((!versement) && (!trace_rep)) sortie = false;
                    else sortie = true;

                    ligne = new LigneControleCaisse();
                    listcont.Add(ligne);
                    ligne.Montant = trait;

                    ligne = new LigneControleCaisse();
                    listcont.Add(ligne);
                    ligne.Libelle = "TOTAL  : ";
                    ligne.Montant = tot_caisse.ToString("N", CultureInfo.CurrentCulture);
                    // The final balance is kept in tot_caisse_47 for the caller.
                    tot_caisse_47 = tot_caisse;

                    // Blank line between the total and the verdict line that follows.
                    ligne = new LigneControleCaisse();
                    listcont.Add(ligne);

                    ligne = new LigneControleCaisse();
                    listcont.Add(ligne);
                    // A positive or zero balance means money is missing; a negative one means too
                    // much money. For example, a daily total of 500 with a 100 transfer in, a 300
                    // deposit and a 250 carry-over gives 50 and "IL MANQUE 50.00". With a 350
                    // carry-over it gives -50 and "TROP D'ARGENT ... 50.00".
                    if (tot_caisse >= 0)
                    {
                        ligne.Libelle = "IL MANQUE " + tot_caisse.ToString("0.00") + " € dans la caisse (Apports > Reports)";
                        // When money is missing, the reminder first points to absent carry-overs,
                        // and only if carry-overs exist, to absent bank deposits.
                        if (!trace_rep)
                        {
                            ligne = new LigneControleCaisse();
                            listcont.Add(ligne);
                            ligne.Libelle = "NB : Vous n'avez pas enregistré de reports !!";
                        }
                        else
                        {
                            if (!versement)
                            {
                                ligne = new LigneControleCaisse();
                                listcont.Add(ligne);
                                ligne.Libelle = "NB : Vous n'avez pas enregistré de versements en banque.";
                            }
                        }
                    }
                    else
                    {
                        // The amount is negated so the message shows a positive figure.
                        ligne.Libelle = "IL Y A TROP D'ARGENT dans la caisse : " + (-tot_caisse).ToString("0.00") + " € (Apports < Reports)";
                    }
                }//fin si etat de caisse

                // The list is returned in display order; only the rows with a known mode and code
                // produce lines.
                return listcont;
            }
            catch (Exception ex)
            {
                // The caller receives null instead of a partial list and must check for it.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                return null;
            }
        }



        private async Task Apports_cheques_portefeuille(List<LigneControleCaisse> listcont, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            }
        }

        private static async Task Reports_cheques_portefeuille(List<LigneControleCaisse> listcont, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            }
        }


        public static DateTime date_impaye = new DateTime(2013, 3, 25);

        /// <summary>
        /// Lists the non-cash payment totals, packing up to three modes per line into Libelle,
        /// Montant and Divers. It reads tab_mvt and dt_regl, so RecupererControleCaisse must have
        /// run first, and modesRegl, so Raz must have run first. If a credit-sales line exists it
        /// takes the first slot. The modes then fill Montant and Divers of that line before new
        /// lines start.
        /// </summary>
        public async Task<List<LigneControleCaisse>?> RecupererTelecollectes(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                List<LigneControleCaisse> listtel = new List<LigneControleCaisse>();
                LigneControleCaisse? ligne = null;
                string s;
                //----------------
                s = "select sum(v_ht+v_tva) as 'montant' from vente where v_caisse=@caisse and v_modp is null and (v_fac is not null or v_bl is not null)  ";
                // Credit sales are sales with no payment mode but with an invoice or delivery
                // note.
                DataTable dt_credit = await dataService.QueryDataTableAsync(s, m_cancellationToken, new { caisse = caisse });
                int premier = 0;
                if (dt_credit.Rows.Count > 0)
                {
                    // SUM returns NULL when no sale matches, which reads as an empty string, so no
                    // credit line is added in that case.
                    if (dt_credit.Rows[0]["montant"].ToString().Trim() != "")
                    {
                        ligne = new LigneControleCaisse();
                        listtel.Add(ligne);

                        ligne.Libelle = "Ventes à crédit : " + Convert.ToDecimal(dt_credit.Rows[0]["montant"]).ToString("C2", CultureInfo.CurrentCulture);
                        // Starting at 1 makes the first payment mode go into the Montant column of
                        // the credit line.
                        premier = 1;
                    }
                }

                //----------------------
                tab.Clear();

                // Only the incoming codes that can carry a payment mode are merged; amounts of the
                // same mode from different codes add up in one entry.
                DataRow[] tabdr = tab_mvt.Select("mc_code='E' or mc_code='B'  or mc_code='W' or mc_code='K'  or mc_code='X'  or mc_code='S'  or mc_code='M'");
                for (int i = 0; i < tabdr.Length; i++)
                {
                    DataRow dr = tabdr[i];
                    // Mode V is always kept and is labelled VIREMENT below, without a lookup in
                    // modesRegl.
                    if (dr["mc_mode_p"].ToString().Trim() != "V")
                    {
                        // Cash (1) is always excluded; cheques (2) are kept only when
                        // vente_telcol_cheque is set, since they are otherwise reported in the
                        // daily section.
                        if ((dr["mc_mode_p"].ToString().Trim() != "1") && ((dr["mc_mode_p"].ToString().Trim() != "2") || (ParamsDivers.vente_telcol_cheque)))
                        {
                            // Modes not present in modesRegl are dropped, so an empty modesRegl
                            // keeps nothing but V from the movements.
                            if (modesRegl.Where(x => x.Mr_id.ToString() == dr["mc_mode_p"].ToString().Trim()).FirstOrDefault() != null)
                            {
                                if (!tab.ContainsKey(dr["mc_mode_p"].ToString().Trim()))
                                {
                                    tab.Add(dr["mc_mode_p"].ToString().Trim(), Convert.ToDecimal(dr["montant"]));
                                }
                                else
                                {
                                    tab[dr["mc_mode_p"].ToString().Trim()] = (decimal)tab[dr["mc_mode_p"].ToString().Trim()] + Convert.ToDecimal(dr["montant"]);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (!tab.ContainsKey(dr["mc_mode_p"].ToString().Trim()))
                        {
                            tab.Add(dr["mc_mode_p"].ToString().Trim(), Convert.ToDecimal(dr["montant"]));
                        }
                        else
                        {
                            tab[dr["mc_mode_p"].ToString().Trim()] = (decimal)tab[dr["mc_mode_p"].ToString().Trim()] + Convert.ToDecimal(dr["montant"]);
                        }
                    }
                }

                // Same exclusion rule applied to the reglement totals: mode 1 always excluded,
                // mode 2 excluded unless vente_telcol_cheque is set, null modes dropped.
                s = "regl_mode<>1 and regl_mode<>2 and regl_mode is not null";
                if (ParamsDivers.vente_telcol_cheque)
                {
                    s = "regl_mode<>1  and regl_mode is not null";
                }

                foreach (DataRow dr in dt_regl.Select(s))
                {
                    // A mode found both in movements and in reglements ends with a single summed
                    // entry.
                    if (!tab.ContainsKey(dr["regl_mode"].ToString().Trim()))
                    {
                        tab.Add(dr["regl_mode"].ToString().Trim(), Convert.ToDecimal(dr["montant"]));
                    }
                    else
                    {
                        tab[dr["regl_mode"].ToString().Trim()] = (decimal)tab[dr["regl_mode"].ToString().Trim()] + Convert.ToDecimal(dr["montant"]);
                    }
                }

                // Hashtable key order is not the insertion order, so the order of modes on the
                // lines can vary between runs.
                foreach (string st in tab.Keys)
                {
                    // premier selects the column: 0 starts a new line in Libelle, 1 and 2 fill
                    // Montant and Divers of the current line. With a credit line and four modes,
                    // modes 1 and 2 go to Montant and Divers of the credit line, and modes 3 and 4
                    // go to Libelle and Montant of a new line.
                    switch (premier)
                    {
                        case 0:
                            ligne = new LigneControleCaisse();
                            listtel.Add(ligne);
                            if (st == "V") ligne.Libelle = "VIREMENT : ";
                            else ligne.Libelle = modesRegl.Where(x => x.Mr_id.ToString() == st).First().Mr_libelle + " : ";
                            ligne.Libelle += Convert.ToDecimal(tab[st]).ToString("C2");
                            break;

                        case 1:
                            // Writes into the line created last, which is the credit line or the
                            // line started by case 0.
                            if (st == "V") ligne.Montant = "VIREMENT : ";
                            else ligne.Montant = modesRegl.Where(x => x.Mr_id.ToString() == st).First().Mr_libelle + " : ";
                            ligne.Montant += Convert.ToDecimal(tab[st]).ToString("C2");
                            break;

                        case 2:
                            if (st == "V") ligne.Divers = "VIREMENT : ";
                            else ligne.Divers = modesRegl.Where(x => x.Mr_id.ToString() == st).First().Mr_libelle + " : ";
                            ligne.Divers += Convert.ToDecimal(tab[st]).ToString("C2");
                            break;
                    }

                    // Wraps after the third column so the next mode starts a new line.
                    premier++;
                    if (premier >= 3) premier = 0;
                }

                // Amounts use the current culture's currency format with 2 decimals.
                return listtel;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                // Null on failure, as in RecupererControleCaisse.
                return null;
            }
        }


        /// <summary>
        /// Récupérer les paniers passés en caisse
        /// </summary>
        public async Task RecupererInfosPaniers(IDataService dataService, IDialogService dialogService)
        {
            // Each query is filtered by @caisse and, when sous_caisse is positive, by @sc; results
            // go to the m_* fields and nb_ech_cheq.
            try
            {
                string s = "";

                // When caisse is 0 or less, the remise query is not run and m_remise keeps its
                // value.
                if (caisse > 0)
                {
                    s = "select case when sum(v_remise) is null then 0 else sum(v_remise) end as remise from vente where v_caisse=@caisse";
                    if (sous_caisse > 0) s += " and v_sous_caisse=@sc";

                    // The CASE in the query turns a NULL sum into 0, so First() gets one value
                    // even when no sale matches.
                    m_remise = (await dataService.QueryAsync<decimal>(s, new { caisse = caisse, sc = sous_caisse })).First();
                }

                DataTable dt;
                decimal montant;
                // For a station, fuel (v_famille 1) and other sales are measured separately;
                // otherwise all sales count as non-fuel.
                if (Societe.Societe_en_cours.Soc_type_societe == "station")
                {
                    // Only completed sales count: those with a payment mode, a delivery note or an
                    // invoice. Each distinct v_date counts as one transaction.
                    s = " select count(distinct v_date) as nb,sum(v_ht+v_tva) as mt  from vente where v_caisse=@caisse and v_famille=1  and ( v_modp is not null or v_bl is not null or v_fac is not null) ";
                    if (sous_caisse > 0) s += " and v_sous_caisse=@sc";
                    dt = await dataService.QueryDataTableAsync(s, new { caisse = caisse, sc = sous_caisse });
                    montant = 0;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        m_trans_carb = Convert.ToInt32(dt.Rows[0]["nb"]);
                        // A NULL sum reads as an empty string and leaves montant at 0.
                        if (dt.Rows[0]["mt"].ToString().Trim() != "") montant = Convert.ToDecimal(dt.Rows[0]["mt"]);
                    }
                    m_pan_carb = 0;
                    // Average basket, e.g. 250 over 4 transactions gives 62.50; AwayFromZero
                    // rounds 100/3 to 33.33.
                    if (m_trans_carb > 0) m_pan_carb = Math.Round(montant / (decimal)m_trans_carb, 2, MidpointRounding.AwayFromZero);

                    s = " select count(distinct v_date) as nb,sum(v_ht+v_tva) as mt,sum(v_qte) as qte  from vente where v_caisse=@caisse and v_famille<>1 and ( v_modp is not null or v_bl is not null or v_fac is not null) ";
                    if (sous_caisse > 0) s += " and v_sous_caisse=@sc";
                    dt = await dataService.QueryDataTableAsync(s, new { caisse = caisse, sc = sous_caisse });
                    montant = 0;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        m_trans_bout = Convert.ToInt32(dt.Rows[0]["nb"]);
                        if (dt.Rows[0]["mt"].ToString().Trim() != "") montant = Convert.ToDecimal(dt.Rows[0]["mt"]);
                    }
                    decimal m_qte = 0;
                    if (dt.Rows[0]["qte"].ToString().Trim() != "") m_qte = Convert.ToDecimal(dt.Rows[0]["qte"]);
                    m_pan_bout = 0;
                    if (m_trans_bout > 0) m_pan_bout = Math.Round(montant / (decimal)m_trans_bout, 2, MidpointRounding.AwayFromZero);

                    // Articles per transaction, e.g. a quantity of 10 over 4 transactions gives
                    // 2.50.
                    if (m_trans_bout != 0)
                        m_indice_vente = Math.Round(m_qte / (decimal)m_trans_bout, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // Same measures as the station's non-fuel branch, over all families.
                    s = " select count(distinct v_date) as nb,sum(v_ht+v_tva) as mt,sum(v_qte) as qte  from vente where v_caisse=@caisse  and ( v_modp is not null or v_bl is not null or v_fac is not null) ";
                    if (sous_caisse > 0) s += " and v_sous_caisse=@sc";
                    dt = await dataService.QueryDataTableAsync(s, new { caisse = caisse, sc = sous_caisse });
                    montant = 0;
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        m_trans_bout = Convert.ToInt32(dt.Rows[0]["nb"]);
                        if (dt.Rows[0]["mt"].ToString().Trim() != "") montant = Convert.ToDecimal(dt.Rows[0]["mt"]);
                    }
                    decimal m_qte = 0;
                    if (dt.Rows[0]["qte"].ToString().Trim() != "") m_qte = Convert.ToDecimal(dt.Rows[0]["qte"]);
                    m_pan_bout = 0;
                    if (m_trans_bout > 0) m_pan_bout = Math.Round(montant / (decimal)m_trans_bout, 2, MidpointRounding.AwayFromZero);

                    if (m_trans_bout != 0)
                        m_indice_vente = Math.Round(m_qte / (decimal)m_trans_bout, 2, MidpointRounding.AwayFromZero);
                }
                // Counts W movements, the same code shown as cheque exchanges in the report.
                if (caisse > 0)
                {
                    s = " select count(1) as nb  from mvt_caisse where mc_code='W' and mc_caisse=@caisse";
                    if (sous_caisse > 0) s += " and mc_sous_caisse=@sc";
                }
                else s = " select count(1) as nb  from mvt_caisse where mc_code='W' and mc_date_mvt>=@deb and mc_date_mvt<=@fin";
                dt = await dataService.QueryDataTableAsync(s, new { caisse = caisse, sc = sous_caisse });
                if (dt != null && dt.Rows.Count > 0)
                {
                    nb_ech_cheq = Convert.ToInt32(dt.Rows[0]["nb"]);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so fields set before the failure keep their new
                // values and the rest keep their old ones.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            }
        }
    }
}
