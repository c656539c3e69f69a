/*
 * Reconciliation checks that compare ecriture_comptable entries, ecriture_client entries, vente
 * lines, facture_vente invoices and mvt_caisse totals, each returning only the rows that disagree.
 * Every check is a static method that takes an IDataService to run SQL and an IDialogService to
 * show failures, and the methods share no state, so they can be called in any order. Four of them
 * run one SQL statement through QueryAsync with a token that cancels after
 * Constantes.m_timeOut_requete seconds, then filter the mapped rows in memory.
 * EcrituresNonVEDifferentes and VentesDateFAcDifferentes instead load DataTables and compare row
 * by row. An exception is shown in a dialog, and the list built up to that point is returned
 * rather than rethrown.
 */
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;

namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// Static methods only, with no fields.
    /// </summary>
    public class DiffCliCentr
    {

        /// <summary>
        /// Checks every month in the data, with no date filter, by comparing debit and credit
        /// totals of ecriture_comptable entries whose ec_poste appears in client_credit against the
        /// totals of all ecriture_client entries. Both sides skip rows with a non-null ec_exo_cpt
        /// or an ec_lt of J or X.
        /// </summary>
        public static async Task<List<CompareGeneCliMois>> CompareGeneAuxiMois(IDataService dataService,IDialogService dialogService)
        {
            // Stays empty when the query returns null, and it is also what the catch returns, so
            // callers never receive null.
            var erreurs = new List<CompareGeneCliMois>();
            try
            {
                // verifier que les soldes des clients sont bons

                string st = "select  datepart(year,ec_date_ecr) as annee,datepart(month,ec_date_ecr) as mois, " +
                        "  sum( case  when ec_deb_cred = 'D' then ec_montant else 0 end) as geneD, " +
                        " sum( case  when ec_deb_cred = 'C' then ec_montant else 0 end) as geneC " +
                        "  ,  (select sum(case when b.ec_deb_cred = 'C' then b.ec_montant else 0 end) " +
                        "  from ecriture_client as b  where datepart(year, b.ec_date_ecr) = datepart(year, a.ec_date_ecr)" +
                        " and datepart(month, b.ec_date_ecr) = datepart(month, a.ec_date_ecr)  " +
                        " and((b.ec_lt <> 'J' and b.ec_lt <> 'X') or b.ec_lt is null) and b.ec_exo_cpt is null " +
                        " )  as clientsC " +
                        " ,  (select sum(case when b.ec_deb_cred = 'D' then b.ec_montant else 0 end) from ecriture_client " +
                        "  as b  where datepart(year, b.ec_date_ecr) = datepart(year, a.ec_date_ecr)" +
                        " and datepart(month, b.ec_date_ecr) = datepart(month, a.ec_date_ecr)  " +
                        " and((b.ec_lt <> 'J' and b.ec_lt <> 'X') or b.ec_lt is null) and b.ec_exo_cpt is null " +
                        " )  as ClientsD " +
                        " from ecriture_comptable as a " +
                        " where a.ec_poste in (select cc_poste from client_credit) " +
                        "  and  " +
                        "  a.ec_exo_cpt is null" +
                        "" +
                        " and((a.ec_lt <> 'J' and a.ec_lt <> 'X') or a.ec_lt is null) " +
                        "  group by datepart(year, ec_date_ecr) ,datepart(month, ec_date_ecr) " +
                        " union " +
                        " select  datepart(year, ec_date_ecr) as annee,datepart(month, ec_date_ecr) as mois" +
                        " ,(select sum(case when b.ec_deb_cred = 'D' then b.ec_montant else 0 end) from ecriture_comptable " +
                        "  as b  where datepart(year, b.ec_date_ecr) = datepart(year, a.ec_date_ecr)" +
                        " and datepart(month, b.ec_date_ecr) = datepart(month, a.ec_date_ecr) " +
                        " and((b.ec_lt <> 'J' and b.ec_lt <> 'X') or b.ec_lt is null) and b.ec_poste in (select cc_poste from client_credit) and b.ec_exo_cpt is null " +
                        " )  as geneD , (select sum(case when b.ec_deb_cred = 'C' then b.ec_montant else 0 end) from ecriture_comptable " +
                        "  as b   where datepart(year, b.ec_date_ecr) = datepart(year, a.ec_date_ecr)" +
                        " and datepart(month, b.ec_date_ecr) = datepart(month, a.ec_date_ecr)  " +
                        " and((b.ec_lt <> 'J' and b.ec_lt <> 'X') or b.ec_lt is null) and b.ec_poste in (select cc_poste from client_credit) and b.ec_exo_cpt is null " +
                        " )  as geneC " +
                        " , sum( case  when ec_deb_cred = 'C' then a.ec_montant else 0 end) as clientsC " +
                        " , sum( case  when ec_deb_cred = 'D' then a.ec_montant else 0 end) as clientsD " +
                        " from ecriture_client as a " +
                        " where   a.ec_exo_cpt is null" +
                        " and((a.ec_lt <> 'J' and a.ec_lt <> 'X') or a.ec_lt is null) " +
                        "  group by datepart(year, ec_date_ecr) ,datepart(month, ec_date_ecr) " +
                        " order by annee ,mois";


                // Each query gets its own token, which cancels it after
                // Constantes.m_timeOut_requete seconds.
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                // The first half of the UNION groups ecriture_comptable by year and month and
                // fetches the same month's ecriture_client sums through correlated subqueries. The
                // second half groups ecriture_client and fetches the ecriture_comptable sums.
                // Because the filters match, a month present in both tables yields identical rows,
                // which UNION collapses into one. A month present in only one table gets NULL for
                // the other side's sums. The "or ec_lt is null" clause is needed because a
                // comparison with NULL is never true in SQL, so rows without ec_lt would otherwise
                // be dropped.
                var lst = await dataService.QueryAsync<CompareGeneCliMois>(st, cancellationTokenSource.Token);
                if (lst != null)
                {
                    var myList = lst.ToList();

                    // A NULL debit total on either side means one table has no rows for that
                    // month, so the month is reported. Otherwise the month passes when both debit
                    // and credit totals match, or when the credit gap equals the debit gap. GeneD
                    // 100, ClientsD 90, GeneC 50, ClientsC 40 gives gaps of 10 and 10 and is not
                    // reported, whereas ClientsC 45 gives 5 against 10 and is.
                    erreurs = myList.Where(x => {
                        if ( x.ClientsD != null && x.GeneD != null)
                        {
                            if (x.GeneC == x.ClientsC && x.GeneD == x.ClientsD)
                            {
                                return false;
                            }
                            // If only a credit total is NULL, the lifted subtraction yields null,
                            // and != against the non-null debit gap is true, so the month is
                            // reported.
                            return (x.GeneC - x.ClientsC) != (x.GeneD - x.ClientsD);
                        }
                        else
                        {
                            return true;
                        } }).ToList();
                }




                return erreurs;
            }
            catch (Exception ex)
            {
                // Shows the full exception text in a dialog instead of rethrowing, so the caller
                // gets the same empty list as when no month differs.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return erreurs;
            }
        }



        /// <summary>
        /// For each day in [debut, fin) and each client_credit poste, compares that poste's credits
        /// in ecriture_comptable with the ecriture_client credits of clients attached to it. Both
        /// sides exclude the VE journal, rows with ec_exo_cpt set, and ec_lt values A, J and X. fin
        /// is exclusive: with midnight values, debut on the first of a month and fin on the first
        /// of the next cover exactly that month.
        /// </summary>
        public static async Task<List<CompareCredgeneAuxiVentes>> CompareCredGeneVentesJour(DateTime debut, DateTime fin, IDataService dataService, 
            IDialogService dialogService)
        {

            var erreurs = new List<CompareCredgeneAuxiVentes>();
            try
            {
                string st = "";


                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                // In the first half, montant_cli joins each client entry to client_credit so that
                // only clients whose cc_poste equals the row's poste count. montant_vente sums
                // mvt_caisse rows with mc_code 'E' on the same calendar day, compared as
                // dd/mm/yyyy text through CONVERT style 103 so the time of day is ignored.
                st = "select a. ec_date_ecr,a.ec_poste,sum(a.ec_montant) as montant_gene, " +
                "  (select sum(b.ec_montant) " +
                "  from ecriture_client as b " +
                "  join client_credit on cc_id = ec_client and cc_poste = a.ec_poste " +
                "  and " +
                "  ( " +
                "  (ec_lt <> 'A' " +
                "  and ec_lt <> 'J' " +
                "  and ec_lt <> 'X') or ec_lt is null " +
                "  )  " +
                "  and b.ec_deb_cred = 'C'  " +
                "  and ec_journal<>'VE'  " +
                "  and b.ec_exo_cpt is null " +
                "  and b.ec_date_ecr = a.ec_date_ecr) as montant_cli , " +
                " " +
                " (select sum(mc_montant) from mvt_caisse where mc_code = 'E' " +
                " and convert(varchar(10), mc_date_mvt,103)= convert(varchar(10), a.ec_date_ecr, 103) " +
                " ) as montant_vente " +
                " from ecriture_comptable as a " +
                " where a.ec_poste in (select  cc_poste from client_credit) and ec_deb_cred = 'C' and a.ec_exo_cpt is null  " +
                "  and  ((ec_lt <> 'A' and ec_lt <> 'J'  " +
                "  and ec_lt <> 'X') or ec_lt is null) " +
                " and ec_date_ecr>= @deb and ec_date_ecr<@fin " +
                " and ec_journal<>'VE'  " +
                " group by ec_date_ecr, ec_poste  " +
                "  " +
                "  " +
                "  union  " +
                "  select ec_date_ecr,0 as ec_poste,0 as montant_gene ,sum(ec_montant) as montant_cli,0 as montant_vente            " +
                "  from ecriture_client where ec_exo_cpt is null and ec_deb_cred = 'C' and   " +
                "  ((ec_lt <> 'A' and ec_lt <> 'J'  " +
                "  and ec_lt <> 'X') or ec_lt is null)  " +
                "  and ec_journal<>'VE'  " +
                "  and ec_date_ecr not in  " +
                "  (select ec_date_ecr from ecriture_comptable where  " +
                "   ec_poste in (select  cc_poste from client_credit) and ec_deb_cred = 'C' and ec_exo_cpt is null  " +
                "  and  ((ec_lt <> 'A' and ec_lt <> 'J'  " +
                "  and ec_lt <> 'X') or ec_lt is null) and ec_journal<>'VE' " +
                " ) " +
                "and ec_date_ecr>= @deb " +
                " and ec_date_ecr<@fin" +
                 " and ec_journal<>'VE' " +
                "group by ec_date_ecr  " +
                "  " +
                "  order by ec_date_ecr asc";



                // The second half of the statement adds days that have client credits but no
                // matching ecriture_comptable date, giving them poste 0 and montant_gene 0.
                var lst = await dataService.QueryAsync<CompareCredgeneAuxiVentes>(st, cancellationTokenSource.Token, new { deb = debut, fin = fin });
                if (lst != null)
                {
                    var myList = lst.ToList();

                    // Only montant_gene and montant_cli are compared; montant_vente is returned
                    // but never tested. A poste-0 row is kept whenever its client total is not 0.
                    // For example, a day with 250 of client credits and no ecriture_comptable
                    // credit gives 0 against 250 and is reported.
                    erreurs = myList.Where(x => (x.Montant_gene != x.Montant_cli)).ToList();
                }


                return erreurs;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return erreurs;
            }
        }


        /// <summary>
        /// Within the VE journal, nets ecriture_comptable entries on client_credit postes per day
        /// and ec_ref, adding debits and subtracting credits. The net is compared with the sales
        /// total of the caisse whose id, converted to text, equals ec_ref. Debits of 120 and
        /// credits of 20 for one day and reference give montant_gene 100.
        /// </summary>
        public static async Task<List<CompareVenteGeneJour>> CompareVenteGeneJour(
            DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService)
        {

            var erreurs = new List<CompareVenteGeneJour>();
            try
            {
                string st = "";

                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // montant_vente sums v_ht+v_tva over the vente lines of that caisse that carry a
                // v_bl or v_fac number. It is correlated on ec_ref only, not on ec_date_ecr, and
                // has no date bounds of its own.
                st = " select ec_date_ecr,ec_ref, sum(case when ec_deb_cred='D' then ec_montant else -ec_montant end) as montant_gene " +
                    " , " +
                    " (select sum(v_ht+v_tva) from vente join caisse on cais_id=v_caisse and  convert(varchar, v_caisse)=ec_ref " +
                    "  and (v_bl is not null or v_fac is not null)   " +
                    "  ) as montant_vente " +
                    " from ecriture_comptable where ec_poste in (select cc_poste from client_credit)  " +
                    " and ec_exo_cpt is null  " +
                    " and ec_journal='VE' " +
                " and((ec_lt<>'A' and ec_lt<>'J' and ec_lt<>'X') or ec_lt is null)  " +

                " and ec_date_ecr>= @deb " +
                        " and ec_date_ecr<@fin  " +

                    " group by ec_date_ecr,ec_ref  " +
                    " order by ec_date_ecr,ec_ref ";




                var lst = await dataService.QueryAsync<CompareVenteGeneJour>(st, cancellationTokenSource.Token, new
                {
                    deb = debut,
                    fin = fin
                });
                if (lst != null)
                {
                    var myList = lst.ToList();

                    // Keeps the rows where the sales total and the net amount differ, in either
                    // direction.
                    erreurs = myList.Where(x => (x.Montant_vente != x.Montant_gene)).ToList();
                }


                return erreurs;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return erreurs;
            }
        }



            /// <summary>
            /// Checks each VE-journal debit of ecriture_client dated in [debut, fin) against the
            /// total of the vente lines whose v_fac, as text, equals its ec_ref. It then adds
            /// facture_vente invoices dated in the range that no VE debit references. Both halves
            /// attach the client's name through client_credit and personne.
            /// </summary>
            public static async Task<List<CompareAuxiFac>> CompareAuxiFac(
            DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService)
        {

            var erreurs = new List<CompareAuxiFac>();
            try
            {
                string st = "";


                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));




                // The first half is not grouped, so each client debit is its own row even when
                // several share one ec_ref. In the second half montant_cli is 0. The CASE turns a
                // NULL ec_ref into '0' because a single NULL in a NOT IN list makes the test
                // unknown for every invoice, which would leave that half empty.
                st = "select ec_client,ec_date_ecr as date,ec_ref , ec_montant as montant_cli " +
                     " ,  (select sum(v_ht+v_tva) from vente " +
                     "  where  CONVERT(varchar,v_fac)=ec_ref) as montant_fac  " +
                     "   , pers_nom+' '+pers_prenom as cli" +
                     "  from ecriture_client   " +
                           " join client_credit on cc_id=ec_client join personne on pers_id=cc_pers where ec_deb_cred='D' and ec_exo_cpt is null " +
                           " and ec_journal='VE'  " +
                           " and ((ec_lt<>'J' and ec_lt<>'X' and ec_lt<>'A') or ec_lt is null) " +
                           " and ec_date_ecr>= @deb " +
                            " and ec_date_ecr<@fin " +
                           " union  " +
                           " select fv_cli as ec_client, fv_date as date,convert(varchar,fv_fac_num) as ec_ref,0 as montant_cli, sum(v_ht+v_tva) as montant_fac  " +
                           "  , pers_nom+' '+pers_prenom as cli" +
                           " from facture_vente join vente on fv_fac_num=v_fac and " +
                           " convert(varchar,v_fac)  not in " +
                           " (select case when ec_ref is null then '0' else  ec_ref end from ecriture_client where ec_journal='VE' and ec_deb_cred='D' " +
                           " ) " +
                           " and fv_date>= @deb " +
                        " and fv_date<@fin " +
                           " join client_credit on cc_id=fv_cli join personne on pers_id=cc_pers " +
                           " group by  fv_cli , fv_date ,fv_fac_num,pers_nom,pers_prenom  " +
                           " order by date ";
                 



                var lst = await dataService.QueryAsync<CompareAuxiFac>(st, cancellationTokenSource.Token, new
                {
                    deb = debut,
                    fin = fin
                })

                    ;
                if (lst != null)
                {
                    var myList = lst.ToList();

                    // For example, a debit of 500 for invoice 1234 whose lines sum to 480 is
                    // reported. An invoice with lines worth 300 and no debit arrives as 0 against
                    // 300 and is reported too.
                    erreurs = myList.Where(x => (x.Montant_cli != x.Montant_fac)).ToList();
                }


                return erreurs;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return erreurs;
            }
        }



        /// <summary>
        /// Pairs, entry by entry, non-VE ecriture_comptable rows on the poste
        /// Parametrage.Poste_client_centralisateur with non-VE ecriture_client rows dated in
        /// [debut, fin). Both queries drop ec_lt J and X but keep A.
        /// </summary>
        public static async Task<List<EcrituresNonVEDifferentes>> EcrituresNonVEDifferentes(
            DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService)
        {

            var erreurs = new List<EcrituresNonVEDifferentes>();
            try
            {
                string st = "";


                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                // select * loads every column, so ec_libelle and ec_journal are available when
                // building result rows.
                st = "select * from ecriture_comptable as cpt where ec_exo_cpt is null and ec_poste=@centr " +
                            " and cpt.ec_journal<>'VE' " +
                            " and ((cpt.ec_lt<>'J' and cpt.ec_lt<>'X') or cpt.ec_lt is null)   " +
                            " and cpt.ec_date_ecr>= @deb " +
                            " and cpt.ec_date_ecr<@fin " +
                            "";
                var dt1 = await dataService.QueryDataTableAsync(st, cancellationTokenSource.Token, new
                {
                    centr=Parametrage.Poste_client_centralisateur,
                    deb = debut,
                    fin = fin
                });



                st = "select * from ecriture_client as cpt where ec_exo_cpt is null and  cpt.ec_journal<>'VE' " +
                            " and (( cpt.ec_lt<>'J' and cpt.ec_lt<>'X') or cpt.ec_lt is null)   " +
                            " and cpt.ec_date_ecr>= @deb " +
                            " and cpt.ec_date_ecr<@fin " +
                            "";
                // A new source gives the second query its own full timeout rather than whatever
                // time the first one left.
                cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                var dt2 = await dataService.QueryDataTableAsync(st, cancellationTokenSource.Token, new
                {
                    centr = Parametrage.Poste_client_centralisateur,
                    deb = debut,
                    fin = fin
                });






                string str;
                // The first loop reports ecriture_comptable rows that have no equal
                // ecriture_client row, and the second loop does the reverse. A pair that differs
                // only in amount, say 100 against 101, therefore yields one entry from each side.
                foreach (DataRow r1 in dt1.Rows)
                {
                    // Builds a DataTable.Select filter on debit/credit flag, reference, amount and
                    // date. Single quotes in ec_ref are doubled to stay inside the literal, and a
                    // NULL ec_ref becomes an "is null" test. The amount's decimal comma from the
                    // current culture is swapped for the dot the filter syntax expects, so 125,50
                    // becomes 125.50. The date is written in the current culture's short date
                    // format.
                    str = "ec_deb_cred='" + r1["ec_deb_cred"].ToString() + "' and " + (r1["ec_ref"] == DBNull.Value ? "ec_ref is null" : "ec_ref='" + r1["ec_ref"].ToString().Replace("'", "''") + "'") +
                        " and ec_montant=" + r1["ec_montant"].ToString().Replace(",", ".") + " and ec_date_ecr='" +
                        Convert.ToDateTime(r1["ec_date_ecr"]).ToShortDateString() + "'";
                    // The test is existence only: two identical rows on one side are both matched
                    // by a single equal row on the other, and neither is reported.
                    if (dt2.Select(str).Length == 0)
                    {
                        // A DBNull ec_ref turns into an empty string through ToString.
                        var ed = new EcrituresNonVEDifferentes
                        {
                            Ec_date_ecr = Convert.ToDateTime(r1["ec_date_ecr"]),
                            Ec_journal = r1["ec_journal"].ToString(),
                            Ec_montant = Convert.ToDecimal(r1["ec_montant"]),
                            Ec_ref = r1["ec_ref"].ToString(),
                            Ec_deb_cred = r1["ec_deb_cred"].ToString(),
                            Ec_libelle = r1["ec_libelle"].ToString(),

                        };
                        erreurs.Add(ed);
                    }

                }


                // Same filter construction, with the two tables swapped.
                foreach (DataRow r2 in dt2.Rows)
                {
                    str = "ec_deb_cred='" + r2["ec_deb_cred"].ToString() + "' and " + (r2["ec_ref"] == DBNull.Value ? "ec_ref is null" : "ec_ref='" + r2["ec_ref"].ToString().Replace("'", "''") + "'") +
                       " and ec_montant=" + r2["ec_montant"].ToString().Replace(",", ".") + " and ec_date_ecr='" +
                       Convert.ToDateTime(r2["ec_date_ecr"]).ToShortDateString() + "'";
                    if (dt1.Select(str).Length == 0)
                    {
                        var ed = new EcrituresNonVEDifferentes
                        {
                            Ec_date_ecr = Convert.ToDateTime(r2["ec_date_ecr"]),
                            Ec_journal = r2["ec_journal"].ToString(),
                            Ec_montant = Convert.ToDecimal(r2["ec_montant"]),
                            Ec_ref = r2["ec_ref"].ToString(),
                            Ec_deb_cred = r2["ec_deb_cred"].ToString(),
                            Ec_libelle=r2["ec_libelle"].ToString(),

                        };
                        erreurs.Add(ed);
                    }

                }







                return erreurs;
            }
            catch (Exception ex)
            {
                // Entries found before a failure are still returned after the dialog.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return erreurs;
            }
        }













        /// <summary>
        /// Reports sale lines whose sale month or year differs from that of their invoice. Pass one
        /// goes from facture_vente invoices dated in [debut, fin) to their lines. Pass two goes
        /// from invoiced lines whose sale falls in the range to their invoices. No cancellation
        /// token is passed to these queries.
        /// </summary>
        public static async Task<List<VentesDateFAcDifferentes>> VentesDateFAcDifferentes(
            DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService)
        {
            // Set to the invoice number being processed so the error dialog can name it; pass two
            // leaves it at the last pass-one value.
            string st_err = "";

            var erreurs = new List<VentesDateFAcDifferentes>();
            try
            {
                // collecte des factures
                string st = "";


                st = "select * from facture_vente where fv_date>=@deb and fv_date<@fin";
                var dt1 = await dataService.QueryDataTableAsync(st, new
                {
                    deb = debut,
                    fin = fin
                });
                if (dt1 != null)
                {
                    foreach (DataRow r1 in dt1.Rows)
                    {
                        st_err = "ventes et factures avec dates differentes ;  num fac=" + r1["fv_fac_num"].ToString();
                        var date_fac = Convert.ToDateTime(r1["fv_date"]).Date;
                        st = "select * from vente join caisse on cais_id=v_caisse and v_fac=@fac";

                        // Without Parametrage.Caisse, the lines are read alone and dated by
                        // v_date. With it, they are joined to caisse so the sale date can be taken
                        // from cais_fin.
                        if (!Parametrage.Caisse)
                        {
                            st = "select * from vente where v_fac=@fac";
                        }
                       
                        var dt_fac = await dataService.QueryDataTableAsync(st, new
                        {
                            deb = debut,
                            fin = fin,
                            fac = r1["fv_fac_num"]
                        });
                        if (dt_fac != null)
                        {
                            foreach (DataRow r1_fac in dt_fac.Rows)
                            {
                                var date_vente = Convert.ToDateTime(r1_fac["v_date"]).Date;
                                if (Parametrage.Caisse)
                                {
                                    date_vente = Convert.ToDateTime(r1_fac["cais_fin"]).Date;
                                }

                                // Only month and year are compared. A sale on the 31st of one
                                // month invoiced on the 1st of the next is reported, while a sale
                                // on the 3rd invoiced on the 28th of the same month is not.
                                if (date_vente.Month != date_fac.Month || date_vente.Year != date_fac.Year)
                                {

                                    // One result per differing line, not per invoice.
                                    var vd = new VentesDateFAcDifferentes
                                    {
                                        Art = r1_fac["v_art"].ToString(),
                                        Libelle = r1_fac["v_libelle"].ToString(),
                                        Ht = Convert.ToDecimal(r1_fac["v_ht"]),
                                        Tva = Convert.ToDecimal(r1_fac["v_tva"]),
                                        Fac = r1["fv_fac_num"].ToString(),
                                        DateFac = date_fac,
                                        DateCaisse = date_vente
                                    };


                                    erreurs.Add(vd);

                                    //si ventes ds divers mois la meme facture 
                                    st = "select distinct v_date from vente where v_fac=@fac";
                                    // Looks up every distinct v_date on the same invoice to list
                                    // the other months it spans; this uses v_date even in caisse
                                    // mode.
                                    var dt_fac2 = await dataService.QueryDataTableAsync(st, new
                                    {
                                        fac=r1["fv_fac_num"]
                                    }); 
                                    if (dt_fac2 != null)
                                    {
                                        foreach (DataRow r_fac2 in dt_fac2.Rows)
                                        {
                                            var date_vente2 = Convert.ToDateTime(r_fac2["v_date"]);
                                            if (date_vente2.Month != date_vente.Month || date_vente2.Year != date_vente.Year)
                                            {
                                                // x refers to the same object as vd, which is
                                                // already in erreurs, so appending changes the
                                                // stored result. Autres_mois starts null and string
                                                // concatenation treats null as empty, so a first
                                                // February date gives ";2/" followed by the year.
                                                // Each further distinct date adds another entry,
                                                // even in a month already listed.
                                                var x = vd;
                                                x.Autres_mois += ";" + date_vente2.Month + "/" + date_vente2.Year;
                                            }
                                        }

                                    }


                                }



                            }
                        }





                    }




                    //on controle un autre cas possible : client credit et ventes en caisse facturees quand rachat


                    if (Parametrage.Caisse)
                    {

                        // Pass two starts from invoiced lines whose caisse closed in the range, or
                        // whose v_date is in it without caisse mode, so invoices dated outside the
                        // range are checked as well. It runs only when the pass-one invoice query
                        // returned a table.
                        st = "select * from vente join caisse on v_fac is not null and " +
                            " cais_id=v_caisse and cais_fin>=@deb and cais_fin<@fin";
                    }
                    else
                    {
                        st = "select * from vente where v_fac is not null and " +
                           " v_date>=@deb and v_date<@fin";
                    }  

                    

                    var dt1_ven = await dataService.QueryDataTableAsync(st, new
                    {
                        deb = debut,
                        fin = fin
                    });
                    if (dt1_ven != null)
                    {
                        foreach (DataRow r1_ven in dt1_ven.Rows)
                        {
                            var date_vente = Convert.ToDateTime(r1_ven["v_date"]).Date;
                            if (Parametrage.Caisse)
                            {
                                  date_vente = Convert.ToDateTime(r1_ven["cais_fin"]).Date;
                            }

                            st = "select * from facture_vente where fv_fac_num=@fac";
                            // Fetches the line's invoice by number, converted to int for the
                            // parameter.
                            var dt_fac = await dataService.QueryDataTableAsync(st, new
                            {
                                fac = Convert.ToInt32(r1_ven["v_fac"])
                            });
                            if (dt_fac != null)
                            {
                                foreach (DataRow r_fac in dt_fac.Rows)
                                {
                                    var date_fac = Convert.ToDateTime(r_fac["fv_date"]).Date;

                                    // Same month-and-year test as in pass one.
                                    if (date_vente.Month != date_fac.Month || date_vente.Year != date_fac.Year)
                                    {

                                        var vd=new VentesDateFAcDifferentes
                                        {
                                            Art = r1_ven["v_art"].ToString(),
                                            Libelle = r1_ven["v_libelle"].ToString(),
                                            Ht = Convert.ToDecimal(r1_ven["v_ht"]),
                                            Tva = Convert.ToDecimal(r1_ven["v_tva"]),
                                            Fac = r_fac["fv_fac_num"].ToString(),
                                            DateFac = date_fac,
                                            DateCaisse = date_vente
                                        };
                                        erreurs.Add(vd);

                                        //si ventes ds divers mois la meme facture 
                                        st = "select distinct v_date from vente where v_fac=@fac";
                                        // Same listing of other months as in pass one.
                                        var dt_fac2 = await dataService.QueryDataTableAsync(st, new
                                        {
                                            fac = r_fac["fv_fac_num"]
                                        });

                                        foreach (DataRow r_fac2 in dt_fac2.Rows)
                                        {
                                            var date_vente2 = Convert.ToDateTime(r_fac2["v_date"]);
                                            if (date_vente2.Month != date_vente.Month || date_vente2.Year != date_vente.Year)
                                            {
                                                var x = vd;
                                                x.Autres_mois += ";" + date_vente2.Month + "/" + date_vente2.Year;
                                            }
                                        }

                                    }



                                }
                            }





                        }




                    }




                }












                return erreurs;
            }
            catch (Exception ex)
            {
                // Prefixes the exception text with st_err so the dialog names the invoice being
                // processed.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", st_err+"<\br>"+ex.ToString(), false, true, false);
                return erreurs;
            }
        }

    }

    /// <summary>
    /// Row of CompareGeneAuxiMois. The totals are nullable because a SUM subquery over no rows
    /// returns NULL for a month present in only one table.
    /// </summary>
    public class CompareGeneCliMois
    {
        public int Annee { get; set; }
        public int Mois { get; set; }
        public decimal? ClientsD { get; set; }
        public decimal? GeneD { get; set; }
        public decimal? ClientsC { get; set; }
        public decimal? GeneC { get; set; }


    }
    /// <summary>
    /// Row of CompareCredGeneVentesJour; Ec_poste is 0 for days that have client credits but no
    /// ecriture_comptable credit.
    /// </summary>
    public class CompareCredgeneAuxiVentes
    {
        public DateTime Ec_date_ecr { get; set; }
        public int Ec_poste { get; set; }
        public decimal Montant_gene { get; set; }
        public decimal Montant_cli { get; set; }

        public decimal Montant_vente { get; set; }
    }
    /// <summary>
    /// Row of CompareVenteGeneJour, keyed by day and Ec_ref, which holds a caisse id as text.
    /// </summary>
    public class CompareVenteGeneJour
    {
        public DateTime Ec_date_ecr { get; set; }
        public string? Ec_ref { get; set; }
        public decimal Montant_gene { get; set; }
       public decimal Montant_vente { get; set; }

    }

    /// <summary>
    /// Row of CompareAuxiFac. Property names follow the SQL column aliases, ec_ref holds the
    /// invoice number as text, and Montant_cli is 0 for invoices without a client debit.
    /// </summary>
    public class CompareAuxiFac
    {
        public DateTime Date { get; set; }
        public decimal Montant_cli { get; set; }
        public decimal Montant_fac { get; set; }
        public string? ec_ref { get; set; }
        public string? ec_client { get; set; }
        
    }



    /// <summary>
    /// Unmatched ledger entry copied from a DataRow by EcrituresNonVEDifferentes.
    /// </summary>
    public class EcrituresNonVEDifferentes
    {
        public string? Ec_ref { get; set; }
        public string? Ec_libelle { get; set; }
        public decimal Ec_montant { get; set; }
        public int Ec_cli { get; set; }
        public DateTime Ec_date_ecr { get; set; }
        public string? Ec_deb_cred { get; set; }

        public string? Ec_journal { get; set; }
    }

    /// <summary>
    /// Sale line reported by VentesDateFAcDifferentes. DateCaisse is cais_fin in caisse mode and
    /// v_date otherwise, and Autres_mois stays null unless other sale months on the same invoice
    /// were appended.
    /// </summary>
    public class VentesDateFAcDifferentes
    {
        public string? Art { get; set; }
        public string? Libelle { get; set; }
        public decimal Ht { get; set; }
        public decimal Tva { get; set; }
        public string Fac { get; set; }
        public DateTime DateCaisse { get; set; }
        public DateTime DateFac { get; set; }
        public string Autres_mois { get; set; }
    }

    public class IntervalleDates
    {
        public DateTime Debut { get; set; }
        public DateTime Fin { get; set; }
    }
}
